namespace Jalleren.Core.Items;

/// <summary>The lines of one open item cache: each a code, a quality and a count.</summary>
public sealed class StoreTable : List<StoredItem>
{
}
