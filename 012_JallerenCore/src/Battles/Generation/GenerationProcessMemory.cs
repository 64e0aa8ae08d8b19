namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The mission-wide statics the generator carries between its parties:
/// the alarm trigger, the group tables, the floor image and the turn
/// offset.
/// </summary>
public sealed class GenerationProcessMemory
{
    public const int PartyTablesSize = 40;

    public bool FortressReducedGroups { get; set; }

    /// <summary>
    /// FloorImage and the party arrays below start null and nothing in this class allocates them,
    /// so readers must handle null.
    /// </summary>
    public byte[]? FloorImage { get; set; }

    /// <summary>
    /// The first slot defaults to -1 rather than zero, so a fresh memory never equals an all-zero
    /// trigger.
    /// </summary>
    public (int, int, int, int) AlarmTrigger { get; set; } = (-1, 0, 0, 0);

    public (int Members, int Co)[]? PartySizes { get; set; }

    public (int A, int B)[]? PartySlotSizes { get; set; }

    public byte[]? PartyTables { get; set; }

    public MapPoint OrderSpot { get; set; }

    public int ActionBeforeRecords { get; set; } = 6765;

    public int TurnRotation { get; set; }

    public EffectModifiers[]? Modifiers { get; set; }
}
