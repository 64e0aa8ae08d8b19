namespace Jalleren.Core.Items;

/// <summary>Static item-table data: one row of the item table.</summary>
public sealed record ItemDefinition(
    int Code,
    string Name,
    string ShortName,
    int Type,
    uint Flags,
    int Weight,
    int Quality,
    int Value,
    int Rarity = 0,
    int TradeFlags = 0)
{
    /// <summary>Bit 7 of TradeFlags.</summary>
    public bool CannotBeTraded => (TradeFlags & 0x80) != 0;
}
