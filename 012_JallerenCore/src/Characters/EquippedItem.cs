namespace Jalleren.Core.Characters;

/// <summary>
/// A weapon or a shield held in a hand, <c>chrequip</c>: the item's id and its quality.
/// </summary>
public readonly record struct EquippedItem(int Type, int Quality)
{
    /// <summary>Nothing held.</summary>
    public static EquippedItem None => new(-1, 25);

    /// <summary><c>chrempty</c>.</summary>
    public bool IsEmpty => Type < 0;
}
