namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// What a level's trigger box does when stepped into: the word at offset 6 of its 14-byte record.
/// The numbers are those the fortress generator writes and keeps: 0 a door object with its partner
/// and roll (secret door), 1 a placeholder with a trap patch record (hidden trap), 2 and 4 the
/// armed placeholders with a spell or a missile record, 5 an object with a result card (pit),
/// 6 the tombs' group triggers (open walls), 7 and 8 the zones with furniture and wall removal
/// records; 3 is no trigger.
/// </summary>
public enum TriggerHandler
{
    SecretDoor = 0,
    HiddenTrap = 1,
    SpellTrap = 2,
    MissileTrap = 4,
    Pit = 5,
    OpenWalls = 6,
    FurnitureAlarm = 7,
    WallAlarm = 8,
}
