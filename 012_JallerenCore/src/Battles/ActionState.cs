namespace Jalleren.Core.Battles;

/// <summary>
/// Where a combatant is in its current action; the battle file keeps it as a byte (variables
/// offset 5567). No code reads the numbers, so they follow the order here.
/// </summary>
public enum ActionState
{
    Idle,
    Ready,
    Swinging,
    Aiming,
    Reloading,
    Casting,
    Chanting,
    KnockBack,
    Finished,
}
