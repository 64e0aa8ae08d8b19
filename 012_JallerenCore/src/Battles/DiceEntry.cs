namespace Jalleren.Core.Battles;

/// <summary>One die (armour, weapon, and the enemy prototypes' damage and potion dice).
/// <paramref name="Sides"/> of 0 or 1 is a fixed addition.
/// </summary>
public readonly record struct DiceEntry(sbyte Sides, sbyte Add, sbyte Quality);
