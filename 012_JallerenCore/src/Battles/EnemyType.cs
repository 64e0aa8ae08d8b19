namespace Jalleren.Core.Battles;

/// <summary>
/// A species: a record of the type table.
/// </summary>
public sealed class EnemyType
{
    public const int Size = 24;

    public int Index { get; init; }

    /// <summary>The prototype record.
    /// </summary>
    public short Template { get; init; }

    /// <summary>Bit 6: uses missile weapons. Bit 7: casts spells.
    /// </summary>
    public byte Flags { get; init; }

    /// <summary>
    /// Bit 6 is mask 0x40 and bit 7 is 0x80. Both flags can be set together.
    /// </summary>
    public bool UsesMissiles => (Flags & 0x40) != 0;
    public bool CastsSpells => (Flags & 0x80) != 0;

    public string Name { get; init; } = "";
}
