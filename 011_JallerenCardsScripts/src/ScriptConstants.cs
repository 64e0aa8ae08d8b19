namespace Jalleren.Cards.Scripts;

/// <summary>
/// The battle modes the cards write into <see cref="CardContext.BattleMode"/> before a battle
/// code: the same calls written with literals set 0 to attack outright and 1 where the party can
/// turn back (a retreat, the dwarves' ambush, an escape).
/// </summary>
public static class BattleMode
{
    public const int Normal = 0;
    public const int Retreat = 1;
}

/// <summary>
/// The combat flag bits the cards OR into <see cref="CardContext.CombatFlags"/>; the cards that
/// write the number set 8.
/// </summary>
public static class CombatFlags
{
    public const int NoMessage = 8;
}

/// <summary>
/// The card number a battle set-up returns: -2 starts the battle (the battle codes run from -2 to
/// -6), and as an event's owner -2 is the party, as in the fact events written with literals.
/// </summary>
public static class CardEventClear
{
    public const int DoNothing = -2;
}

/// <summary>
/// The numbers of <see cref="CardContext.HereQuery"/> and <see cref="CardContext.PartyGet"/>
/// the inns and docks ask for: standing (0), the city's size that scales prices (2), the
/// location's flag byte (32) and seed (33); the party's fame (4) and whether all are mounted (5).
/// </summary>
public static class QueryStat
{
    public const int Standing = 0;
    public const int InnCost = 2;
    public const int Hostile = 32;
    public const int Seed = 33;
    // Query 39: whether the party keeps an item cache here (Location.CacheHandle), which the store changes.
    public const int StablesReputation = 39;
    public const int HostileCount = 4;
    public const int AnyMounted = 5;
}

/// <summary>
/// Who a party call is for: -2 is every member, -1 the leader (and the named shops' number).
/// </summary>
public static class PartyStat
{
    public const int All = -1;
    public const int Any = -2;
}

/// <summary>The "leave as it is" argument: -1 picks the leader, or keeps the battle seed.</summary>
public static class Leader
{
    public const int Unchanged = -1;
}

/// <summary>
/// The item flag bits the cards test with <see cref="CardContext.CountItemsWithFlags"/>: a relic
/// is 0x1000, the bit CathedralByDay and CathedralAtNight test for their relic options.
/// </summary>
public static class LootItemFlag
{
    public const uint DryTaint = 0x1000;
}

/// <summary>
/// The civic group bits <see cref="CardContext.SideOf"/> reads: the merchants are 1, the bit
/// CityPolitics.SetUpCity gives location value 3 (the merchant), as 4 to 9 give the guilds'.
/// </summary>
public static class Sides
{
    public const int Catholic = 1;
}
