namespace Jalleren.Core.Battles;

/// <summary>
/// An order at a place (door, chest, stairs, exit, pile); the battle file keeps it as a byte
/// (variables offset 5749). <see cref="None"/> is 0, since a fresh combatant has no place order;
/// the rest follow the order in which the battle tests them.
/// </summary>
public enum PlaceAction
{
    None,
    UseDoor,
    PickDoorLock,
    PickChestLock,
    DisarmChestTrap,
    DissolveLock,
    OpenChest,
    Stairs,
    Leave,
    TakeLoot,
    Halt,
}
