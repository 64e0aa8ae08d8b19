namespace Jalleren.Core.Battles;

/// <summary>
/// A combatant's tactical state bits, one word in the battle file (variables offset 5723). The
/// numbers come from the masks the battle writes: the place checks test 1, 2, 4 and 32 (stairs,
/// doorway, chest, exit zone); 0x0200, 0x0400, 0x1000 and 0x4000 are the bits cleared beside
/// <see cref="ShotSkipped"/>, <see cref="NoTarget"/>, <see cref="Following"/> and
/// <see cref="CombatBox"/>, and placed followers get 0x2000 | 0x4000. The other bits follow the order here.
/// </summary>
[Flags]
public enum TacticalFlags : ushort
{
    OnStairs = 0x0001,
    InDoorway = 0x0002,
    AtChest = 0x0004,
    IndicatedTarget = 0x0008,
    EnteredRegion = 0x0010,
    InExitZone = 0x0020,
    PlaceChanged = 0x0040,
    DeathSounded = 0x0080,
    CorpseDone = 0x0100,
    ShotSkipped = 0x0200,
    NoTarget = 0x0400,
    LeftField = 0x0800,
    /// <summary>Following a walk or flee order rather than fighting; the battle saves and restores bit 0x1000 under this name.</summary>
    Following = 0x1000,
    FollowingOrders = Following,
    FleeAttempted = Following,
    InFight = 0x2000,
    CombatBox = 0x4000,
    /// <summary>Both combat bits, which leaving combat mode clears together.</summary>
    CombatMode = InFight | CombatBox,
}
