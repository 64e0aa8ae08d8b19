namespace Jalleren.Core.Items;

/// <summary>Dynamic item state: one in-world instance, item code plus per-item state.</summary>
public sealed record StoredItem(int Code, int Quality, int Count);
