namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card numbers by name, for the cards whose scripts name their own number or a jump target
/// rather than writing it; the numbers are the cards' places in <see cref="CardTable"/>.
/// </summary>
public enum CardCode
{
    StreetsAndBuildings = 9,
    TheRoad = 12,
    CityWallsInscription = 14,
    NightInTheGuildLeadersHouse = 108,
    OfficialNotices = 109,
    AffairsElsewhere = 110,
    ConvincingTheCleric = 111,
    ConsiderTheRebelPlan = 112,
    BeforeTheCityWalls = 115,
    DwarfDoorOfNumerals = 199,
    MinesDwarvenHallsDressed = 227,
    MinesDwarvenHallsRough = 231,
    MinesDwarvenHallsShaft = 234,
}

/// <summary>
/// The card numbers of the scripts that read their number, and their neighbours' numbers, by
/// class name (from the message-file names in <see cref="CardTable"/>).
/// </summary>
public static class Cards
{
    public const int RiddleDoor_MineT03 = 92;
    public const int RiddleDoor_MineT04 = 113;
    public const int MerchantsOfTheCity = 192;
    public const int SwayingAMerchantLeader = 193;
    public const int ForeignTraders = 194;
    public const int KnightOnTheRoad = 195;
    public const int UnfinishedCityGate_CityG07 = 196;
    public const int RiddleDoor_MineT05 = 197;
    public const int RiddleDoor_MineT02 = 200;
    public const int RiddleDoor_MineT06 = 201;
    public const int RiddleDoor_MineT07 = 202;
    public const int RiddleDoor_MineT08 = 203;
    public const int RiddleDoor_MineT09 = 204;
    public const int RiddleDoor_MineT10 = 205;
    public const int RiddleDoor_MineT11 = 206;
    public const int RiddleDoor_MineT12 = 207;
    public const int RiddleDoor_MineT13 = 208;
    public const int RiddleDoor_MineT14 = 209;
}
