namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// The entries of the battle's orders menu, each an index into <see cref="BattleMenus.Orders"/>
/// (18 on/off bytes). No code reads the numbers, so they follow the order here.
/// </summary>
public enum OrdersItem
{
    Walk,
    Halt,
    Resume,
    Group,
    SingleFile,
    Flee,
    UseDoor,
    UseStairs,
    OpenChest,
    PickLock,
    DissolveLock,
    DisarmTrap,
    LootBodies,
    Exit,
    Surrender,
    EnemyInfo,
    Finished,
    Cancel,
}

/// <summary>
/// The rows of the attack menu, each an index into <see cref="BattleMenus.Attack"/> (6 bytes):
/// row 0 throws and row 5 fires (BuildOrderMenu), the four between are the melee stances in the
/// order of their action bits, of which only the parry is asked for by name.
/// </summary>
public enum AttackItem
{
    Parry = 4,
}

/// <summary>The shape of the order cursor over the field; <see cref="None"/> when there is none.</summary>
public enum OrderCursor
{
    None,
    Target,
    TargetFree,
    TargetBlocked,
    Ground,
    GroundBlocked,
    Throw,
    ThrowBlocked,
    Free,
    Group,
    Confirm,
}
