namespace Jalleren.Core.Battles;

/// <summary>
/// The state of a melee exchange or push; the battle file keeps it as a byte (variables offset
/// 5554). <see cref="Attacks.Attack"/> hands back 1 for a blow of at most 1 damage, 2 for a heavier
/// one and 6 for a parried blow, and the battle stores that reaction as the exchange; the other
/// numbers follow the order here.
/// </summary>
public enum Exchange
{
    None = 0,
    Lighter = 1,
    HeavyHit = 2,
    PushedBack = 3,
    PusherFollowing = 4,
    AfterPush = 5,
    Parried = 6,
    PusherWaiting = 7,
    Placed = 8,
    LoadingAfterFire = 9,
    Idle = 10,
}
