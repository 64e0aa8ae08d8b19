/*
 * Decides card membership by exact lookup of a class name in a fixed, hard-coded set of names;
 * nothing is added or removed at run time, so changing which cards qualify means editing the list
 * below.
 */
namespace Jalleren.Cards;

/// <summary>
/// Static and stateless apart from the readonly set, which is built once when the type is first
/// used.
/// </summary>
internal static class OptionsBlockCards {
	/// <summary>
	/// Ordinal comparison is case-sensitive and culture-independent, so "bearcave" misses
	/// "BearCave", and suffixed names like "DwarfKingsRedCap_MineB03" must match character for
	/// character, suffix included.
	/// </summary>
	private static readonly HashSet<string> Cards = new HashSet<string>(StringComparer.Ordinal) {
		"AlchemyMishap",
		"AmbushOnThePilgrimPath",
		"ApocalypseDragon",
		"AssassinsAmbush",
		"AstrologersManor",
		"BanditAmbushOnTheRoad",
		"BanditsNearTheCamp",
		"BearCave",
		"BishopsRoadTithe",
		"CryptUnderTheRuinedChurch",
		"DwarfInTheCliff",
		"DwarfKingsRedCap_MineB03",
		"DwarfWantsPotions_MineB00",
		"DwarfsPitTraps",
		"DwarfsPoisonMist",
		"FamineHorseman",
		"FortressDungeonCell",
		"FortressGuardpost",
		"FriarSellingPardons",
		"GiantSpiderNest",
		"HermitByTheFire",
		"HighSabbatField",
		"HuntsmanAtTheCamp",
		"HussiteBand",
		"HutOfTheBlondeWoman",
		"ImprisonedMonk",
		"InnocentsAtTheWitchesFeast",
		"LancersOfWar",
		"MediciBank",
		"MercenaryBanditAmbush",
		"MerchantCaravanOnTheRoad",
		"MerchantHouseOffices",
		"NoblemansRoadToll",
		"PaganAltarOnTheHill",
		"PeatBog",
		"PileOfBurnedBooks",
		"RefugeesFromThePlague",
		"RivalDragonSlayer",
		"RiverPiratesAtNight",
		"RobberKnightsMen",
		"SabbatAltarPreparation",
		"SabbatFairFromTheHill",
		"SabbatFeastKitchen",
		"SabbatField",
		"SabbatMockBaptism",
		"SabbatSummoning",
		"SabbatWitchFeast",
		"SchratsInTheForest",
		"SentryWolfAtTheWatchfire",
		"SpiderWarehousePoster",
		"TatzelwurmPack",
		"TemplarDoorGuard",
		"TemplarGraveyard",
		"TemplarJailers",
		"TemplarsBurningAFriar",
		"TidalFloodInTheMarshes",
		"University_Unive00",
		"WitchPriestOrdination",
		"WitchesOfTheBlight",
		"WolvesAtTheWatchfireChain",
		"DragonBlightedLand",
	};

	/// <summary>True for the cards that can host an options block.</summary>
	public static bool Binds(string cardClass) => Cards.Contains(cardClass);
}
