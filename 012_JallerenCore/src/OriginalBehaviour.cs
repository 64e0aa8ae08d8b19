namespace Jalleren.Core;

/// <summary>
/// Which of the original program's faults the rules keep and which they mend. Each flag, when set,
/// mends one fault; <see cref="Faithful"/> keeps them all, as the original behaved.
/// </summary>
public sealed record OriginalBehaviour
{
    /// <summary>Every fault kept: the original's behaviour.</summary>
    public static OriginalBehaviour Faithful { get; } = new();

    /// <summary>
    /// The faults that damage or lose saved data mended (loading, writing and keeping records and
    /// battle levels); every other fault kept.
    /// </summary>
    public static OriginalBehaviour DataSafe { get; } = new()
    {
        FixDamagedSavedGame = true,
        FixImpossibleSavedGame = true,
        FixLoadTwoSlotsOneRecord = true,
        FixLoadScreenEscape = true,
        FixSaveWriterSkipsEmptySlots = true,
        FixLeavingMemberRecordTail = true,
        FixGhostPartySlot = true,
        FixFloorsOfResumedBattle = true,
        FixStairsWallMarkLost = true,
    };

    /// <summary>Attribute sums over 255 are kept whole rather than cut to a byte.</summary>
    public bool FixAttributeSums { get; init; }

    /// <summary>A battle seed of -2 is taken from the place as meant.</summary>
    public bool FixBattleSeed { get; init; }

    /// <summary>The best weapon skill's number names the best skill, not the last one tested.</summary>
    public bool FixBestWeaponSkillNumber { get; init; }

    /// <summary>Calling off brewing scans the whole event table, not only the slots past the formula count.</summary>
    public bool FixCallOffScansEveryEvent { get; init; }

    /// <summary>The altar boy's hour is set rather than left stale.</summary>
    public bool FixChurchAltarBoyStaleHour { get; init; }

    /// <summary>The cloud-line test stops at the last cloud, not one slot past it.</summary>
    public bool FixCloudLineOneTooMany { get; init; }

    /// <summary>Combat tests use the combatants' own floors, not the floor shown.</summary>
    public bool FixCombatAcrossLevels { get; init; }

    /// <summary>A damaged saved game is refused before it is loaded.</summary>
    public bool FixDamagedSavedGame { get; init; }

    /// <summary>Dissolving a lock uses up the dissolving member's slot.</summary>
    public bool FixDissolveKeyMember { get; init; }

    /// <summary>Only emptied enemy groups are removed when the groups are compacted.</summary>
    public bool FixEnemyGroupCompaction { get; init; }

    /// <summary>Escape without a selection leaves the pause byte alone.</summary>
    public bool FixEscapeWithoutSelectionPauseByte { get; init; }

    /// <summary>A member who left through the exit no longer strands the others.</summary>
    public bool FixExitedMemberStrandsTheRest { get; init; }

    /// <summary>The fame charge is taken from the fame, not the fame from the charge.</summary>
    public bool FixFameCost { get; init; }

    /// <summary>A resumed battle puts the party back on the floors it was kept on.</summary>
    public bool FixFloorsOfResumedBattle { get; init; }

    /// <summary>Followers are moved on their own floor, not the floor shown.</summary>
    public bool FixFollowersOnShownLevel { get; init; }

    /// <summary>A spare slot stays spare and on the roster.</summary>
    public bool FixGhostPartySlot { get; init; }

    /// <summary>The unrest test looks up event 19 at the place, with the arguments in order.</summary>
    public bool FixHostileUnrestTest { get; init; }

    /// <summary>A saved game holding impossible values is refused.</summary>
    public bool FixImpossibleSavedGame { get; init; }

    /// <summary>The best quality by flags tests each stack's own item.</summary>
    public bool FixItemQualityByFlags { get; init; }

    /// <summary>Keeping items keeps the count asked for, not one less.</summary>
    public bool FixKeepItemsOffByOne { get; init; }

    /// <summary>The leader's keys work on the leader's own floor.</summary>
    public bool FixLeaderKeysOnOtherLevel { get; init; }

    /// <summary>The leader's stairs record is taken from the leader's floor.</summary>
    public bool FixLeaderStairsRecordOfShownLevel { get; init; }

    /// <summary>Leaving order mode without a selection is handled.</summary>
    public bool FixLeaveOrderModeWithoutSelection { get; init; }

    /// <summary>A leaving member's stored record keeps its own pack and lore.</summary>
    public bool FixLeavingMemberRecordTail { get; init; }

    /// <summary>Leaving the load screen without a choice leaves the party as it was.</summary>
    public bool FixLoadScreenEscape { get; init; }

    /// <summary>A save with two slots on one record loads instead of ending the program.</summary>
    public bool FixLoadTwoSlotsOneRecord { get; init; }

    /// <summary>The loot exit test reads bytes as meant, not words.</summary>
    public bool FixLootExitTestReadsWords { get; init; }

    /// <summary>Answering no to the map's quit prompt does not leave freed buffers behind.</summary>
    public bool FixMapQuitFreedBuffers { get; init; }

    /// <summary>A new event added to starts at zero, so its value is not doubled.</summary>
    public bool FixNewEventAddDoubles { get; init; }

    /// <summary>The party screen stops the battle's colour cycles while open.</summary>
    public bool FixPartyInfoBattleCycles { get; init; }

    /// <summary>An item given to the party is not added twice to a member whose stack joins.</summary>
    public bool FixPartyItemsAddedTwice { get; init; }

    /// <summary>A dropped pile lands on the combatant's own floor.</summary>
    public bool FixPileOfOtherLevel { get; init; }

    /// <summary>Place actions use the member's own floor.</summary>
    public bool FixPlaceActionsOnOwnLevel { get; init; }

    /// <summary>The recorded list is shifted when a new entry is recorded.</summary>
    public bool FixRecordedListShift { get; init; }

    /// <summary>The roster draws the selected figure at close.</summary>
    public bool FixRosterFigurePreview { get; init; }

    /// <summary>A roster row with no figure draws nothing instead of ending the program.</summary>
    public bool FixRosterMissingFigure { get; init; }

    /// <summary>A saint learned by member -1 is learned by the leader.</summary>
    public bool FixSaintLearnedByLeader { get; init; }

    /// <summary>A saint's standing change in open country goes to the nearest city.</summary>
    public bool FixSaintStandingInOpenCountry { get; init; }

    /// <summary>A party prayer also changes the equipped weapon's skill.</summary>
    public bool FixSaintWeaponSkillsForParty { get; init; }

    /// <summary>The save writer writes every party record, so none is skipped.</summary>
    public bool FixSaveWriterSkipsEmptySlots { get; init; }

    /// <summary>A set attribute maximum is clamped to 0 to 99.</summary>
    public bool FixSetAttributeMaximumLimit { get; init; }

    /// <summary>Setting the bowyer and the unlisted shop writes each to its own column.</summary>
    public bool FixShopSetSwap { get; init; }

    /// <summary>Shop stock uses the city's size for every row.</summary>
    public bool FixShopStockSize { get; init; }

    /// <summary>Arriving by stairs without a place is handled.</summary>
    public bool FixStairsArrivalWithoutPlace { get; init; }

    /// <summary>The stairs key without a selection is handled.</summary>
    public bool FixStairsKeyWithoutSelection { get; init; }

    /// <summary>The stairs record is taken from the member's own floor.</summary>
    public bool FixStairsRecordOfShownLevel { get; init; }

    /// <summary>A stairs mark on a wall marks the level changed, so it is kept.</summary>
    public bool FixStairsWallMarkLost { get; init; }

    /// <summary>A stale dissolve slot is found again rather than used.</summary>
    public bool FixStaleDissolveSlot { get; init; }

    /// <summary>A stale stairs-back record is checked against the member's own floor.</summary>
    public bool FixStaleStairsBackRecord { get; init; }

    /// <summary>Triggers fire only on their own floor.</summary>
    public bool FixTriggersOfOtherLevels { get; init; }

    /// <summary>Calling off a brew returns only the ingredients the formula has.</summary>
    public bool FixUnbrewEmptyIngredientSlots { get; init; }

    /// <summary>A failed formula search at the university is recorded under formulas.</summary>
    public bool FixUniversityFormulasTried { get; init; }

    /// <summary>Walking is tested on the walker's own floor.</summary>
    public bool FixWalkingOnOwnLevel { get; init; }

    /// <summary>A boost for the whole party reaches every member.</summary>
    public bool FixWholePartyBoosts { get; init; }

    /// <summary>A member woken on another floor is placed on that floor.</summary>
    public bool FixWokenOnOtherLevel { get; init; }
}
