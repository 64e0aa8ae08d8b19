using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Jalleren.Content;
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Characters;
using Attribute = Jalleren.Core.Characters.Attribute;
using Jalleren.Core.Events;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Cards;

/// <summary>What every card script runs against: the game state, the world data and the card
/// screen, with the rules the cards ask about.</summary>
public sealed class CardContext
{
    public const int MapCard = 12;
    public const int ClosedCard = 98;

    /// <summary>Where play begins: the overland map.</summary>
    public const int OverlandMapCard = 12;

    public const string NeedMissileWeapon = "You need a missile weapon";

    /// <summary>
    /// -1 means no current location; NearestCityToParty then falls back to the map position.
    /// </summary>
    public void LeaveForTheMap() { State.CurrentLocation = -1; Next = OverlandMapCard; }

    /// <summary>The battle under setup, read through the game state's battle orders.</summary>
    public BattleWords CardBattle => new(State.BattleOrders);

    /// <summary>Joins a character from the roster into the party.</summary>
    public int CharacterJoins(int character) => PartyRules.AddFromRoster(State, character);

    public CardContext(GameState state, WorldData world, ICardScreen screen)
    {
        State = state;
        World = world;
        Screen = screen;
        _rulesConnected = ConnectRules(state, world, screen);
        Variables = new CardVariables();
        Screens = new ScreensUnavailable(screen);
        CardItems = new int[4];
        CardSaints = new int[4];
        for (int i = 0; i < 4; i++) { CardItems[i] = -1; CardSaints[i] = -1; }   // empty slots hold -1
        OptionHandlers = new Func<OptionHint>[20];
        MenuBoxStates = new OptionState[20];
        SaintEffects = NoSaintEffects.Instance;
        SavedMusic = new StrongBox<int>();
        PersonalNames = NoPersonalNames.Instance;
    }

    public GameState State { get; }
    public WorldData World { get; }

    public ICardScreen Screen { get; }

    /// <summary>Card-to-card memory.</summary>
    public CardVariables Variables { get; init; }

    /// <summary>The game's screen verbs — barter, camp, the item store; a context without them
    /// gets the unavailable stand-in.</summary>
    public IGameScreens Screens { get; set; }

    /// <summary>The page this card ended on.</summary>
    public int Next { get; set; }

    /// <summary>Passes the hours, running a day's passage once they pass a day's end.</summary>
    public void PassHours(int hours = 0) => TimePassage.Advance(State, hours, Screen.PassTime);

    /// <summary>The game's own random scaler — a number below the argument.</summary>
    public int Random(int below) => State.Random.Below(below);

    /// <summary>True once the game state has been connected to the world data and the screen.</summary>
    public bool RulesConnected => _rulesConnected;

    private readonly bool _rulesConnected;

    private static bool ConnectRules(GameState state, WorldData world, ICardScreen screen)
    {
        // Only placeholder data and the default message log are replaced, so a state already wired
        // keeps its own. The result is always true.
        if (state.Data is NoGameData)
            state.Data = world;
        if (state.Messages is GameMessageLog)
            state.Messages = new ScreenMessages(screen);
        return true;
    }

    private sealed class ScreenMessages(ICardScreen screen) : Core.IGameMessages
    {
        public void Show(string text, int ticks) => screen.ShowMessage(text, ticks);

        /// <summary>
        /// The good flag is not passed on to the screen.
        /// </summary>
        public void Report(int member, string text, bool good) => screen.Tell(text, member);
    }

    // The OPTIONS globals: a fresh card clears the tables, while a chained card inherits them.
    public int[] CardItems { get; }
    public int[] CardSaints { get; }

    /// <summary>
    /// A chained card copies the previous card's values rather than sharing its arrays, so setting
    /// slots here leaves the previous card's tables alone.
    /// </summary>
    public void TakeEngineGlobals(CardContext? before)
    {
        if (before is null)
        {
            Array.Fill(CardItems, -1);
            Array.Fill(CardSaints, -1);
            return;
        }
        before.CardItems.CopyTo(CardItems, 0);
        before.CardSaints.CopyTo(CardSaints, 0);
        MenuMember = before.MenuMember;
        MenuSlot = before.MenuSlot;
        PopupListsAll = before.PopupListsAll;
        OptionsBlock = before.OptionsBlock;
    }
    /// <summary>Fills the four item slots; slots beyond the arguments hold -1.</summary>
    public void SetCardItems(params int[] items) => Fill(CardItems, items);
    public void SetCardSaints(params int[] saints) => Fill(CardSaints, saints);

    private static void Fill(int[] slots, int[] values)
    {
        // Values past the fourth are dropped: SetCardItems(7, 9) leaves 7, 9, -1, -1.
        for (int i = 0; i < slots.Length; i++)
            slots[i] = i < values.Length ? values[i] : -1;
    }

    /// <summary>Whether any able member holds any of the card's items.</summary>
    public OptionState ItemsUsable() => Usable(CardItems, (i, item) => Inventory.Has(State, i, item) != 0);
    /// <summary>As <see cref="ItemsUsable"/>, for the card's saints: a member must know one.</summary>
    public OptionState SaintsUsable() => Usable(CardSaints, (i, saint) => Saints.Knows(State, i, saint));

    private OptionState Usable(int[] list, Func<int, int, bool> has)
    {
        // At Basic the entries are enabled whether or not anyone holds them.
        if (State.Difficulty == Difficulty.Basic)
            return OptionState.Enabled;
        // Only Able members count, and -1 slots are skipped. Any Has answer other than 0 counts
        // here, unlike PopupStates, which treats 2 apart.
        for (int i = 0; i < State.Party.Members.Count; i++)
            if (State.Party.Members[i].Status == CharacterStatus.Able
                && list.Any(x => x != -1 && has(i, x)))
                return OptionState.Enabled;
        return OptionState.Shown;
    }

    /// <summary>The character the popup was entered for.</summary>
    public int MenuMember { get; set; }

    /// <summary>OPTIONS' list entries.</summary>
    public Func<OptionHint>[] OptionHandlers { get; }

    /// <summary>The pick that opened the box.</summary>
    public int MenuSlot { get; set; }

    /// <summary>The entry's own slot, falling back to the opening pick when cleared.</summary>
    public int MenuEntrySlot { get => _menuEntrySlot ?? MenuSlot; internal set => _menuEntrySlot = value; }
    private int? _menuEntrySlot;

    internal void ClearMenuEntrySlot() => _menuEntrySlot = null;

    /// <summary>Any unused menu box.</summary>
    public OptionHint EmptyBoxHandler() => OptionHint.ChanceOf(0, -2);

    public bool MenuPopup { get; set; }

    public bool RatingTheChoice { get; internal set; }

    public PopupBox MenuBox { get; set; }
    public OptionState[] MenuBoxStates { get; }

    /// <summary>The box's states per member and slot.</summary>
    public OptionState[] PopupStates(bool saints)
    {
        // Row-major with four slots per member: member 2's third slot is index 2 * 4 + 2 = 10.
        var states = new OptionState[20];
        int[] list = saints ? CardSaints : CardItems;
        bool leaderPreview = State.Difficulty == Difficulty.Basic;
        var party = State.Party.Members;
        // Five rows of four fill the 20 states, so members past the fifth get no entries.
        for (int row = 0; row < party.Count && row < 5; row++)
        {
            var status = party[row].Status;
            if (status is CharacterStatus.Empty or CharacterStatus.Away)
                continue;
            for (int col = 0; col < 4; col++)
            {
                int item = list[col];
                if (item == -1) continue;
                int has = saints ? (Saints.Knows(State, row, item) ? 1 : 0) : Inventory.Has(State, row, item);
                bool leaderOnlyPreview = leaderPreview && State.Party.LeaderIndex == row;
                if (has == 0 && !leaderOnlyPreview && !PopupListsAll)
                    continue;
                // At Basic, the leader sees each entry they lack as Shown. Outside Expert, an
                // item Has answers 2 for is Shown rather than Enabled; at Expert it falls through
                // to Hidden. Known saints and items Has answers 1 for are Enabled, and
                // PopupListsAll enables every listed entry. Skipped rows and empty slots keep the
                // enum's default value.
                states[row * 4 + col] = leaderOnlyPreview && has == 0 && !PopupListsAll ? OptionState.Shown
                    : !saints && State.Difficulty != Difficulty.Expert && has == 2 && !PopupListsAll ? OptionState.Shown
                    : saints || has == 1 || PopupListsAll ? OptionState.Enabled : OptionState.Hidden;
            }
        }
        return states;
    }

    /// <summary>List every saint or item in the box.</summary>
    public bool PopupListsAll { get; set; }

    /// <summary>Prays to the saint and hands back the verdict.</summary>
    public int InvokeSaint(int who, int saint)
    {
        // Without a prayer handler the verdict is 0, and the party query still reruns.
        int verdict = SaintPrayer?.Invoke(who, saint) ?? 0;
        PartyQueries.CardRunQuery(State);
        return verdict;
    }

    public Func<int, int, int>? SaintPrayer { get; set; }

    public ISaintEffects SaintEffects { get; set; }

    /// <summary>The odds box's middle line: the band low to high as quality words, as percentages
    /// at Basic, and nothing at Expert.</summary>
    public string ChanceText(int low, int high)
    {
        if (State.Difficulty == Difficulty.Expert)
            return "";
        high = Math.Min(high, 100);
        // Only the high end is capped: low 35 and high 150 read "poor to excellent", or "35% to
        // 100%" at Basic.
        return "Chance of success is " + ChanceWord(low) + " to " + ChanceWord(high);

        // The odds read as a quality word per band of twenty.
        string ChanceWord(int v) => State.Difficulty != Difficulty.Basic ? Word(v / 20) : $"{v}%";

        // Bands 0 to 6 take a word, and 7, -1 and -2 give an empty word. Any other band clamps, so
        // 160 and up reads "superb" and -60 and below reads "very poor". Division truncates toward
        // zero, so -19 falls in band 0.
        string Word(int k) => k switch { >= 0 and <= 6 => QualityWords[k], 7 => "", -2 or -1 => "", _ => QualityWords[Math.Clamp(k, 0, 6)] };
    }

    public static readonly string[] QualityWords = ["very poor", "poor", "fair", "good", "very good", "excellent", "superb"];

    /// <summary>Fills one name slot by kind; where a table has nothing, the slot keeps its text.</summary>
    public void NameToSlot(int kind, int index, int slot = 0)
    {
        string[] bellNames = TextVariables.BellNames;
        Variables.Named[slot] = kind switch
        {
            0 => World.ItemName(index),                                                 // ITEM
            1 => index is >= 0 && index < World.Items.Saints.Count ? World.Items.Saints[index].FullName : "",  // SAINT
            2 => FormulaOrSaintName(index - FormulaTableBase) ?? Variables.Named[slot], // alchemical name
            3 or 4 => bellNames[TimeOfDay.Band(index)],                                 // current bell
            5 => bellNames[TimeOfDay.Band(index) + 1 > 7 ? 0 : TimeOfDay.Band(index) + 1], // next bell
            6 => Table(NameTable.Dragons),
            7 => Table(NameTable.Dwarfs),
            8 => Table(NameTable.Titles),
            _ => Variables.Named[slot],
        };

        string Table(NameTable table) => PersonalNames.Count(table) > 0
            ? PersonalNames.Name(table, index)
            : Variables.Named[slot];                // an empty table: the slot keeps its text
    }

    // Formulae first, then saints.
    private string? FormulaOrSaintName(int n)
    {
        var formulae = World.Items.Formulae;
        var saints = World.Items.Saints;
        if (n >= 0 && n < formulae.Count) return formulae[n].FullName;
        n -= formulae.Count;
        return n >= 0 && n < saints.Count ? saints[n].FullName : null;
    }

    private const int FormulaTableBase = 95;       // kind 2's index + 95

    /// <summary>Advances whole days.</summary>
    public void PassDays(int days) => TimePassage.AdvanceDays(State, days);

    /// <summary>Passes the hours until <paramref name="hour"/> comes round, like <see cref="PassHours"/>.</summary>
    public void WaitUntilHour(int hour) => PassHours(TimeOfDay.HoursUntil(State.Date.Hour, hour));

    public bool IsDaylight => State.Date.IsDaylight;

    /// <summary>The scaled random number below <paramref name="below"/>.</summary>
    public int RandomScaled(int below) => State.Random.Scaled(below);

    public EventLog Events => State.Events;
    public int LastEvent => State.Events.Last;
    public int EventHere(int kind, int hours) => State.Events.CreateHere(kind, hours);
    // A typed timed event at the current location.
    public int EventHere(int kind, int type, int hours) => State.Events.CreateHere(kind, type, hours);
    public void ExtendEventHere(int kind, int hours) => State.Events.ExtendHere(kind, hours);
    public bool EventAtHere(int kind) => State.Events.At(kind, Here);
    public bool EventTypeAtHere(int kind, int type) => State.Events.TypeAt(kind, type, Here);
    public int EventValueHere(int kind) => State.Events.ValueAt(kind, Here);
    public int EventLocation(int slot) => State.Events[slot]?.Location ?? 0;
    public int EventType(int slot) => State.Events[slot]?.Type ?? 0;
    public int EventDetail(int slot) => State.Events[slot]?.Data3 ?? 0;
    public int EventOwner(int slot) => State.Events[slot]?.Owner ?? 0;
    public int EventValue(int slot) => State.Events[slot]?.Value ?? 0;

    public int OptionsBlock { get; set; }

    /// <summary>The battle-setup parameters, kept in the game state's battle orders.</summary>
    public int BattleMode { get => State.BattleOrders.Mode; set => State.BattleOrders.Mode = value; }
    public int BattleEnemy { get => State.BattleOrders.Enemy; set => State.BattleOrders.Enemy = value; }
    public int BattleSeed { get => State.BattleOrders.Seed; set => State.BattleOrders.Seed = value; }
    public int CombatFlags { get => State.BattleOrders.Flags; set => State.BattleOrders.Flags = value; }

    /// <summary>The battle's result.</summary>
    public int BattleResult { get => State.BattleOrders.Result; set => State.BattleOrders.Result = value; }

    /// <summary>The saved card.</summary>
    public int ReturnCard => State.SavedCard;

    /// <summary>Keeps the card the party went to bed from, as the saved card to come back to.</summary>
    public void SavePreBed(int card) => State.SavedCard = card;

    /// <summary>The card before this one, or the map when there is none.</summary>
    public int CardBefore => State.PreviousCard == 0 ? OverlandMapCard : State.PreviousCard;

    /// <summary>Hours from the clock to a wall-clock hour.</summary>
    public int HoursUntil(int hour) => TimeOfDay.HoursUntil(State.Date.Hour, hour);

    public int LastCastleFlags { get => State.LastCastleFlags; set => State.LastCastleFlags = value; }

    /// <summary>The place being stood in.</summary>
    public Location HerePlace => State.Here;

    /// <summary>Plays a film table; a bare context ignores it.</summary>
    public Func<IReadOnlyList<FilmStep>, bool>? PlayFilm { get; set; }

    /// <summary>Plays one table, reporting whether the host began it.</summary>
    public bool Film(IReadOnlyList<FilmStep> steps) => PlayFilm?.Invoke(steps) ?? false;

    /// <summary>Clamps with the reaction bands' argument order.</summary>
    public static int ClampRange(int low, int high, int value) => value > high ? high : value < low ? low : value;

    /// <summary>Which tune is playing, -1 between.</summary>
    public Func<int>? MusicPlaying { get; set; }
    public int CurrentMusic => MusicPlaying?.Invoke() ?? -1;

    /// <summary>The engine's saved-music slot.</summary>
    public StrongBox<int> SavedMusic { get; set; }

    /// <summary>Removes <paramref name="slot"/> from the party.</summary>
    public void RemoveMember(int slot) => PartyRules.RemoveFromParty(State, slot);

    public int HirelingCount => State.HirelingCount;

    /// <summary>The host's party roster screen.</summary>
    public Action<int>? PartyRosterScreen { get; set; }

    public void ShowPartyRoster(int callerWord)
    {
        PartyRosterScreen?.Invoke(callerWord);
        // The screen reloads even without a roster host.
        Screen.Reload();
    }

    /// <summary>True once a battle's target party has been annihilated.</summary>
    public bool BattleTargetSlain { get; set; }

    public int EncounterApproach { get => State.MapLeaveMode; set => State.MapLeaveMode = value; }

    public int CityMark
    {
        get => State.MapPosition.X;
        // Only X changes; Y is carried over by the with copy.
        set => State.MapPosition = State.MapPosition with { X = value };
    }

    public int CountItems(int who, int code) => Inventory.Count(State, who, code);
    public int CountItemsWithFlags(int who, uint mask) => Inventory.CountWithFlags(State, who, mask);
    public int BestQualityWithFlags(int who, uint mask) => Inventory.BestQualityWithFlags(State, who, mask);
    public int PartyItemTotal(int code) => Inventory.PartyTotal(State, code);
    public int HasItem(int who, int code) => Inventory.Has(State, who, code);
    public void AddItem(int who, int code) => Inventory.Add(State, who, code);
    public void AddItems(int who, int code, int count) => Inventory.AddMany(State, who, code, count);
    public void AddItemWithQuality(int who, int code, int quality) => Inventory.AddWithQuality(State, who, code, quality);
    public int AddItemStack(int who, ItemStack stack) => Inventory.AddStack(State, who, stack);
    public int TakeItem(int who, int code) => Inventory.Take(State, who, code);
    public int TakeItemAt(int who, int index) => Inventory.TakeAt(State, who, index);
    public int RemoveItemStack(int who, int code) => Inventory.RemoveStack(State, who, code);
    public void LoseItems(int who) => Inventory.Lose(State, who);
    public void KeepItems(int who, int percent) => Inventory.KeepEach(State, who, percent);
    public int RemoveItemsWithFlags(int who, uint mask) => Inventory.RemoveWithFlags(State, who, mask);
    public int TakeItemWithFlags(int who, uint mask) => Inventory.TakeOneWithFlags(State, who, mask);
    public int FirstItemWithFlags(int who, uint mask) => Inventory.FirstWithFlags(State, who, mask);
    public int EquippedItem(int who, int slot) => Inventory.Equipped(State, who, (EquipmentSlot)slot);
    public int ItemQuality(int who, int code) => Inventory.BestQuality(State, who, code);
    public int ItemQualityByFlags(int who, uint flags) => Inventory.BestQualityByFlags(State, who, flags);
    public int RandomItemWithFlags(uint flags) => Inventory.RandomItemWithFlags(State, flags);

    /// <summary>A percentage roll against <paramref name="chance"/>.</summary>
    public bool Succeeds(int chance) => Random(100) <= chance;

    /// <summary>Erases the member's wound and cure events and empties the slot.</summary>
    public void DeleteMember(int who)
    {
        // The events go before the slot check, so a slot outside 0 to 4 still loses its matching
        // records. Find hands back one slot, so one record of each kind is freed per call.
        foreach (int kind in new[] { 67, 71 })
        {
            int e = Events.Find(kind, who,
                -1, -1, -1, -1);       // a wound/cure record can stand at any location
            if (e != -1) Events.Free(e);
        }
        var party = State.Party;
        if (who is < 0 or >= 5) return;
        bool held = who < party.Members.Count;
        // Only a slot inside the member list is marked Spare, forgotten and reported to
        // RosterLeave.
        if (held)
        {
            party.Members[who].Status = CharacterStatus.Empty;
            State.Roster.Forget(party.Members[who]);
        }
        // The leader is reassigned even for a slot past the list. With no Able member, the index
        // stays as it was.
        if (party.LeaderIndex == who)       // leader gone: first able member leads
        {
            int nextLeader = party.Members.FindIndex(member => member.Status == CharacterStatus.Able);
            if (nextLeader >= 0) party.LeaderIndex = nextLeader;
        }
        if (held) RosterLeave?.Invoke(who);
        // Trimming comes last, after the new leader index has been chosen.
        party.TrimToSize();
    }

    /// <summary>Plays one of the table-driven songs through the music player.</summary>
    public void PlaySong(int song) => PlayMusic(song);

    /// <summary>Short sound cues, not the music.</summary>
    public Action<int>? SoundPlayer { get; set; }
    public void PlaySound(int sound) => SoundPlayer?.Invoke(sound);

    /// <summary>The script memory kept per game state.</summary>
    public CardScriptMemory Memory => MemoryOf.GetValue(State, _ => new CardScriptMemory(State.BattleOrders));

    /// <summary>The host's text-entry dialog; without one the pre-filled text is kept.</summary>
    public Func<string, string, int, string>? TextInput { get; set; }
    public string AskText(string prompt, string initial, int maxLength)
        => TextInput?.Invoke(prompt, initial, maxLength) ?? initial;

    /// <summary>Reads a signed whole number at the start of the text, folded to 16 bits.</summary>
    public static int ParseNumber(string text)
    {
        // Only leading spaces and tabs are skipped, and reading stops at the first non-digit. So "
        // -12ab" gives -12, while "", "+" or "x" give 0.
        string s = text.TrimStart([' ', '\t']);
        int i = 0;
        bool negative = false;
        if (i < s.Length && s[i] is '-' or '+') { negative = s[i] == '-'; i++; }
        int value = 0;
        while (i < s.Length && char.IsAsciiDigit(s[i])) { value = value * 10 + (s[i] - '0'); i++; }
        // The cast folds to 16 bits: "70000" reads 4464 and "40000" reads -25536.
        return unchecked((short)(negative ? -value : value));
    }

    public int GuildCode { get; set; }
    public int GuildFact { get; set; }

    /// <summary>The personal-name tables; absent tables count 0.</summary>
    public IPersonalNames PersonalNames { get; set; }

    public byte[]? MessageFileBytes { get; set; }

    /// <summary>Picks a random name of the given kind into a name slot, from a generator seeded
    /// by the party seed, and reseeds from the clock afterwards.</summary>
    public void RandomName(int seed, int kind = 0, int slot = 0)
    {
        var rng = State.Random;
        // The sum is cut to 16 bits before seeding, so party seed 65530 plus 10 seeds as 4. The
        // same sum always gives the same name from the same tables.
        rng.Seed(unchecked((uint)(ushort)(State.Party.Seed + seed)));
        // This draw only moves the generator on. Dropping it would shift every name a seed
        // produces.
        rng.Scaled(1000);                    // one draw, never used
        // C# evaluates concatenation left to right, so the first name is drawn before the surname;
        // swapping them changes which names a seed gives. Kinds past 5 pick no name and keep the
        // slot's text, or give "" for a slot outside the table.
        var name = kind switch
        {
            0 => Pick(NameTable.MenFirstNames, 108) + " " + Pick(NameTable.Surnames, 146),
            1 => Pick(NameTable.WomenFirstNames, 88) + " " + Pick(NameTable.Surnames, 146),
            2 => Pick(NameTable.MenFirstNames, 108) + " " + Pick(NameTable.MerchantFamilies, 16),
            3 => Pick(NameTable.WomenFirstNames, 88) + " " + Pick(NameTable.MerchantFamilies, 16),
            4 => Pick(NameTable.MenFirstNames, 108),
            5 => Pick(NameTable.WomenFirstNames, 88),
            _ => slot >= 0 && slot < Variables.Named.Length ? Variables.Named[slot] : "",
        };
        if (slot >= 0 && slot < Variables.Named.Length) Variables.Named[slot] = name;
        // Reseeding from the clock keeps later rolls off the fixed name sequence. With no clock,
        // the generator goes on from the name seed.
        if (State.ClockSeed is { } clock) rng.Seed(clock());
        string Pick(NameTable table, int count) => PersonalNames.Name(table, rng.Scaled(count));
    }

    /// <summary>The nearest of the first 92 locations to a point, passing over a marked city
    /// standing on that very point.</summary>
    public int NearestCityPassingOverOneHere(int x, int y)
    {
        int nearest = -1;
        int nearestDistance = 9999;
        // Strict < keeps the lower index on ties. A location 9999 or more away is never chosen,
        // and -1 comes back when none qualify.
        for (int i = 0; i < 92 && i < State.Locations.Count; i++)
        {
            var location = State.Locations[i];
            // A location is passed over only when all four hold: same point, LocalValues[2]
            // nonzero and Icon 0.
            if (location.X == x && location.Y == y && location.LocalValues[2] != 0 && location.Icon == 0)
                continue;
            int distance = LocationRules.Distance(location.X, location.Y, x, y);
            if (distance < nearestDistance)
            {
                nearestDistance = distance;
                nearest = i;
            }
        }
        return nearest;
    }

    public string LocationName(int loc) => loc >= 0 && loc < State.Locations.Count ? State.Locations[loc].Name : "";

    public string SaintName(int saint) => saint >= 0 && saint < World.Items.Saints.Count ? World.Items.Saints[saint].FullName : "";

    public int[] Support => Variables.Support;

    /// <summary>Opens a shop with its categories given as low and high words.</summary>
    public void OpenShop(int shop, string? name = null, int low = 0, int high = 0)
    {
        // Each word is cut to 16 bits, with high above low: low 5 and high 3 give 0x30005 =
        // 196613, and low -1 becomes 0xFFFF. A null name falls back to ShopNames, or to "" past
        // its end.
        Screens.Barter(shop, name ?? (shop >= 0 && shop < ShopNames.Length ? ShopNames[shop] : ""), (ushort)low | ((long)(ushort)high << 16));
        // Runs after the screen returns, as after Barter, Camp, OpenItemStore and InvokeSaint.
        PartyQueries.CardRunQuery(State);
    }

    public int PreviousCard => State.PreviousCard;

    public int SavedCard { get => State.SavedCard; set => State.SavedCard = value; }

    /// <summary>A 16-bit data word kept per game state; unset words read 0.</summary>
    public int DataWord(int address) => DataWordsOf.GetValue(State, _ => new Dictionary<int, int>()).GetValueOrDefault(address);

    /// <summary>
    /// Values fold to 16 bits, so 40000 is stored and read back as -25536.
    /// </summary>
    public void SetDataWord(int address, int value) => DataWordsOf.GetValue(State, _ => new Dictionary<int, int>())[address] = (short)value;

    public int Leader => State.Party.LeaderIndex;

    public int PartySize => State.Party.Members.Count;

    public CharacterStatus Status(int who) => State.Party.Slot(who).Status;

    public void SetStatus(int who, CharacterStatus status) => State.Party.Slot(who).Status = status;

    /// <summary>Marks the member able; a spare slot is also taken off the roster unless the
    /// behaviour setting fixes ghost party slots.</summary>
    public void SetStatusAbleStale(int who)
    {
        var member = State.Party.Slot(who);
        if (member.Status != CharacterStatus.Empty)
        {
            member.Status = CharacterStatus.Able;
            return;
        }
        // With the fix on, a spare slot stays Spare and stays on the roster.
        if (State.Behaviour.FixGhostPartySlot)
            return;
        member.Status = CharacterStatus.Able;
        State.Roster.MarkOffRoster(member);
    }

    public OptionHint MemberPopupHint(string message = "Success is assured.")
    { Variables.Chosen[0] = MenuMember; return OptionHint.Say(message, MenuMember); }

    /// <summary>The member's odds for the entry's saint as one box, marking the member chosen.</summary>
    public OptionHint SaintPopupHint()
    {
        // The member is marked chosen before the box is built, and the box is tagged -2 rather
        // than with the member.
        Variables.Chosen[0] = MenuMember;
        int saint = CardSaints[MenuEntrySlot];
        int low = SaintChanceLow(MenuMember, saint);
        return OptionHint.Say(ChanceText(low, SaintChanceHigh(MenuMember, saint)), -2);
    }

    public OptionHint SaintPopupChanceHint()
    {
        // Unlike the other two legs, this one leaves Chosen alone.
        int saint = CardSaints[MenuEntrySlot];
        int low = SaintChanceLow(MenuMember, saint);
        return OptionHint.Say(ChanceText(low, SaintChanceHigh(MenuMember, saint)), MenuMember);
    }

    /// <summary>The leg that marks the member chosen.</summary>
    public OptionHint SaintPopupMemberHint()
    {
        Variables.Chosen[0] = MenuMember;
        int saint = CardSaints[MenuEntrySlot];
        int low = SaintChanceLow(MenuMember, saint);
        return OptionHint.Say(
            ChanceText(low, SaintChanceHigh(MenuMember, saint)),
            MenuMember);
    }

    public string MemberName(int who) => State.Party.Slot(who).Name;
    public string MemberShortName(int who) => State.Party.Slot(who).ShortName;
    public int MemberAge(int who) => State.Party.Slot(who).Age;
    public bool IsFemale(int who) => State.Party.Slot(who).IsFemale;

    public int Skill(int who, int skill) => MemberRules.Skill(State, who, skill);
    /// <summary>The enum overloads let scripts name a skill or attribute instead of its number.</summary>
    public int Skill(int who, Skill skill) => Skill(who, (int)skill);

    public void SetSkill(int who, int skill, int value) => MemberRules.SetSkill(State, who, skill, value);
    public void AddSkill(int who, int skill, int change) => MemberRules.AddSkill(State, who, skill, change);
    public void AddSkill(int who, Skill skill, int change) => AddSkill(who, (int)skill, change);
    public int Attribute(int who, int attribute) => MemberRules.Attribute(State, who, attribute);
    public int Attribute(int who, Attribute attribute) => Attribute(who, (int)attribute);
    public void SetAttribute(int who, int attribute, int value) => MemberRules.SetAttribute(State, who, attribute, value);
    public void SetAttribute(int who, Attribute attribute, int value) => SetAttribute(who, (int)attribute, value);
    public void AddAttribute(int who, int attribute, int change) => MemberRules.AddAttribute(State, who, attribute, change);
    public void AddAttribute(int who, Attribute attribute, int change) => AddAttribute(who, (int)attribute, change);
    public int AttributeMaximum(int who, int attribute) => MemberRules.AttributeMaximum(State, who, attribute);
    public int AttributeMaximum(int who, Attribute attribute) => AttributeMaximum(who, (int)attribute);
    public void SetAttributeMaximum(int who, int attribute, int value) => MemberRules.SetAttributeMaximum(State, who, attribute, value);
    public void AddAttributeMaximum(int who, int attribute, int change) => MemberRules.AddAttributeMaximum(State, who, attribute, change);
    public void AddAttributeMaximum(int who, Attribute attribute, int change) => AddAttributeMaximum(who, (int)attribute, change);
    public void HealAttribute(int who, int attribute, int percent) => MemberRules.HealAttribute(State, who, attribute, percent);
    public int BestWeaponSkill(int who) => MemberRules.BestWeaponSkill(State, who);
    public int Encumbrance(int who) => MemberRules.Encumbrance(State, who);

    /// <summary>Agility after encumbrance.</summary>
    public int EffectiveAgility(int who) => MemberRules.EffectiveAgility(State, State.Party.Resolve(who));
    public void RaiseAttributeTemporarily(int who, int attribute, int points, int hours)
        => MemberRules.RaiseAttributeTemporarily(State, who, attribute, points, hours);
    public void RaiseSkillTemporarily(int who, int skill, int points, int hours)
        => MemberRules.RaiseSkillTemporarily(State, who, skill, points, hours);
    public void BoostEquippedWeaponSkills(int who, int points) => MemberRules.BoostEquippedWeaponSkills(State, who, points);

    public void Injure(int who, int minStrength, int minEndurance, int multiplier)
        => MemberRules.Injure(State, who, minStrength, minEndurance, multiplier);

    public void PracticeSkill(int who, int skill, int mode, int percent = 10, int level = -1)
        => Practice.PracticeSkill(State, who, skill, mode, percent, level);
    public void PracticeSkill(int who, Skill skill, int mode, int percent = 10, int level = -1)
        => PracticeSkill(who, (int)skill, mode, percent, level);
    public int ImproveRoll(int value, int low, int high) => Practice.ImproveRoll(State, value, low, high);

    public int GiveReward(int size) => Practice.GiveReward(State, size);
    public int ChargeFame(int size) => Practice.ChargeFame(State, size);

    /// <summary>The party's last scan results.</summary>
    public int BestMember => State.Party.Last.Member;
    public int BestValue => State.Party.Last.Value;
    public int BestSkillFound => State.Party.Last.Skill;

    public int BestAttributeValue => State.Party.Last.AttributeValue;

    public int AttributeMember => State.Party.Last.AttributeMember;
    public int PartyMinSkill(int skill) => PartyQueries.MinSkill(State, skill);
    public int PartyMinSkill(int a, int b) => PartyQueries.MinSkill(State, a, b);
    public int PartyMinSkillSum(int a, int b) => PartyQueries.MinSkillSum(State, a, b);
    public int PartyMaxSkill(int skill) => PartyQueries.MaxSkill(State, skill);
    public int PartyMaxSkill(Skill skill) => PartyMaxSkill((int)skill);
    public int PartyMaxSkill(int a, int b) => PartyQueries.MaxSkill(State, a, b);
    public int PartyMaxSkillSum(int a, int b) => PartyQueries.MaxSkillSum(State, a, b);
    public int PartyAverageSkill(int skill) => PartyQueries.AverageSkill(State, skill);
    public int PartyAverageSkill(Skill skill) => PartyAverageSkill((int)skill);
    public int PartyMaxSkillOfWomen(int skill) => PartyQueries.MaxSkillOfWomen(State, skill);
    public int PartyBestHandWeaponSkill() => PartyQueries.BestHandWeaponSkill(State);
    public int PartyBestMissileSkill() => PartyQueries.BestMissileSkill(State);
    public int PartyMinAttribute(int attribute) => PartyQueries.MinAttribute(State, attribute);
    public int PartyMinAttributeSum(int a, int b) => PartyQueries.MinAttributeSum(State, a, b);
    public int PartyMaxAttribute(int attribute) => PartyQueries.MaxAttribute(State, attribute);
    public int PartyMaxAttribute(Attribute attribute) => PartyMaxAttribute((int)attribute);
    public int PartyMaxAttributeAtSkillOne() => PartyQueries.MaxAttributeAtSkillOne(State);
    public int PartyMaxAttributeSum(int a, int b) => PartyQueries.MaxAttributeSum(State, a, b);
    public int PartyAverageAttribute(int attribute) => PartyQueries.AverageAttribute(State, attribute);
    public int PartyAverageAttribute(Attribute attribute) => PartyAverageAttribute((int)attribute);
    public int PartyMaxAttributeOfWomen(int attribute) => PartyQueries.MaxAttributeOfWomen(State, attribute);
    public int PartyMaxAttributePlusSkill(int attribute, int skill)
        => PartyQueries.MaxAttributePlusSkill(State, attribute, skill);
    public int PartyAverageEffectiveAgility() => PartyQueries.AverageEffectiveAgility(State);
    public int PartyMinEffectiveAgility() => PartyQueries.MinEffectiveAgility(State);
    public int PartyMaxEffectiveAgility() => PartyQueries.MaxEffectiveAgility(State);
    public int PartyMaxMountedAgility() => PartyQueries.MaxMountedAgility(State);
    public int PartyMinMountedAgility() => PartyQueries.MinMountedAgility(State);
    public int AbleWomen() => PartyQueries.AbleWomen(State);
    public int PresentCount() => PartyQueries.PresentCount(State);
    public bool PartyAllWell() => PartyQueries.AllWell(State);

    public int PartyGet(int what) => PartyQueries.Get(State, what);
    public void PartySet(int what, int value) => PartyQueries.Set(State, what, value);

    public int PartyLoreLevel() => PartyQueries.LoreLevel(State);
    public bool KnowsSaint(int who, int saint) => Saints.Knows(State, who, saint);
    public void LearnSaint(int who, int saint) => Saints.Learn(State, who, saint);

    /// <summary>A saint's chance band; saints outside 0-135 answer 0.</summary>
    public int SaintChanceLow(int who, int saint) =>
        saint is >= 0 and <= 135 ? Saints.ChanceLow(State, State.Party.Resolve(who), saint) : 0;
    public int SaintChanceHigh(int who, int saint) =>
        saint is >= 0 and <= 135 ? Saints.ChanceHigh(State, State.Party.Resolve(who), saint) : 0;

    /// <summary>Adds a new member to the party; returns the occupied slot.</summary>
    public int AddMember(string name, string shortName, string image, int hours, int term)
        => PartyRules.AddMember(State, name, shortName, image, hours, term);

    public void EndTerms(int term) => PartyRules.EndTerms(State, term);

    public int ReportAway() => PartyRules.ReportAway(State);

    /// <summary>Drops every away member from the party; returns how many.</summary>
    public int DropAway()
    {
        int lost = 0;
        // All five slots are checked whatever the party size. Each away member goes through
        // DeleteMember, so their events and the leader index are settled too.
        for (int i = 0; i < 5; i++)
            if (Status(i) == CharacterStatus.Away)
            {
                SetStatus(i, CharacterStatus.Empty);
                DeleteMember(i);
                lost++;
            }
        return lost;
    }

    /// <summary>The first away member found leaves for good, the other away members come back;
    /// the walk runs forward or backward by a coin flip. Returns how many were away.</summary>
    public int OneOfTheAwayLeaves()
    {
        int leaver = -1, left = 0;
        // When Random(2) is 0 the walk runs from slot 4 down to 0; otherwise it runs from 0 up.
        int first = Random(2) == 0 ? 4 : 0;
        for (int i = 0; i < 5; i++)
        {
            int slot = first == 0 ? i : 4 - i;
            if (Status(slot) != CharacterStatus.Away) continue;
            // Only the first away member found leaves; the rest come back Able. With away members
            // in slots 1 and 3 and a downward walk, slot 3 leaves, slot 1 returns, and the result
            // is 2.
            if (left == 0) { SetStatus(slot, CharacterStatus.Empty); DeleteMember(slot); leaver = slot; }
            else SetStatus(slot, CharacterStatus.Able);
            left++;
        }
        // Last.Member is set only when someone was away.
        if (left != 0) State.Party.Last.Member = leaver;
        return left;
    }

    public int RejoinAway() => PartyRules.RejoinAway(State);

    /// <summary>Runs a battle through the host, or answers 0 without one, then settles the party,
    /// reseeds, reloads the city and the events and rebuilds the timers.</summary>
    public int RunBattle(int side, int seed, params int[] parameters)
    {
        // Events are shut down for the battle and reloaded once the city has been read again.
        Events.Shutdown();
        PlaySound(1);
        // -1 lets a coin flip pick side 0 or 1.
        if (side == -1) side = Random(2);
        int battleSeed = PartyRules.BattleSeed(State, seed);
        // Without a battle host the result is 0, and the aftermath below still runs.
        int result = Battle?.Invoke(side, battleSeed, parameters) ?? 0;

        // Fallen members go through DeleteMember, so their events and the leader are settled the
        // same way as any removal.
        PartyRules.AfterBattle(State, DeleteMember);

        // Nobody left standing ends play.
        if (!State.Party.Members.Any(m => m.IsPresent))
            AllDead?.Invoke();

        // These steps run even after AllDead, in this order: reseed, city, events, then timers.
        TimePassage.Reseed(State);
        CityFile.ReloadAfterBattle(State);
        Events.Reload();
        // Zero hours rebuilds the timers without passing any time.
        TimePassage.Advance(State, 0, null);
        // The screen reloads last, after the state it shows.
        Screen.ReloadAfterBattle();
        return result;
    }

    /// <summary>Called when nobody in the party is left standing after a battle.</summary>
    public Action? AllDead { get; set; }

    /// <summary>The battle host.</summary>
    public Func<int, int, int[], int>? Battle { get; set; }


    public Action<int>? Music { get; set; }

    public void PlayMusic(int piece) => Music?.Invoke(piece);
    public void Barter(int shop, long categories, string? name = null)
    {
        Screens.Barter(shop, name ?? (shop >= 0 && shop < ShopNames.Length ? ShopNames[shop] : ""), categories);
        PartyQueries.CardRunQuery(State);
    }
    public void Camp(int mode)
    {
        Screens.Camp(mode);
        PartyQueries.CardRunQuery(State);
    }
    public void OpenItemStore(int location)
    {
        Screens.ItemStore();
        PartyQueries.CardRunQuery(State);
    }
    /// <summary>Writes one location's standing.</summary>
    public void SetReputation(int location, int value) => LocationRules.SetReputation(State, location, value);

    /// <summary>The battle record the setup cards fill.</summary>
    public BattleOrders BattleSetup => State.BattleOrders;

    /// <summary>The last battle's result.</summary>
    public int LastBattleResult { get => State.BattleOrders.Result; set => State.BattleOrders.Result = value; }

    /// <summary>Called when a held member leaves the party.</summary>
    public Action<int>? RosterLeave { get; set; }

    /// <summary>The mode the party left the map in.</summary>
    public int MapLeaveMode { get => State.MapLeaveMode; set => State.MapLeaveMode = value; }

    public int StandingSeen { get => Extras.StandingSeen; set => Extras.StandingSeen = value; }

    /// <summary>
    /// These tables hang off the GameState. Every CardContext over one state shares the memory, the
    /// data words and the extras, and they go when the state is collected.
    /// </summary>
    private CardExtras Extras => ExtrasOf.GetValue(State, _ => new CardExtras());
    private static readonly ConditionalWeakTable<GameState, CardScriptMemory> MemoryOf = new();
    private static readonly ConditionalWeakTable<GameState, Dictionary<int, int>> DataWordsOf = new();
    private static readonly ConditionalWeakTable<GameState, CardExtras> ExtrasOf = new();
    public static readonly string[] PatronNames = ["goods merchant", "blacksmith", "artificier", "cathedral",
        "foreign trader", "pharmacist", "Medici", "Hanse", "Fugger", "village", "City Lord", "castle"];

    /// <summary>The shop names by shop number.</summary>
    public static readonly string[] ShopNames = ["Blacksmith", "Goods Merchant", "Swordsmith",
        "Armorer", "Gunsmith", "Bowyer", "Artificier", "Jeweler", "Clothmaker", "Physician",
        "Hospital", "Nobility"];
    private sealed class CardExtras
    {
        public int StandingSeen { get; set; }
        public int LastBattleResult { get; set; }
    }

    public int Here => State.CurrentLocation;

    /// <summary>The record of the open city.</summary>
    public CityRecord City => State.City;

    /// <summary>Opens a city record, keeping the current one when none is read.</summary>
    public void LoadCity(int city) => State.City = CityFile.Read(State.Data, city, State.City) ?? State.City;

    public int LocationQuery(int loc, int what) => LocationRules.Query(State, loc, what);
    public int HereQuery(int what) => LocationRules.Query(State, Here, what);
    public void LocationSet(int loc, int what, int value) => LocationRules.Set(State, loc, what, value);

    public int Reputation(int loc) => LocationRules.Reputation(State, loc);
    public int ReputationHere => LocationRules.Reputation(State, Here);

    public int AdjustReputation(int loc, int a, int b) => LocationRules.AdjustReputation(State, loc, a, b);
    /// <summary>Moves a location's standing by one amount rather than a range.</summary>
    public int AdjustReputation(int loc, int change) => AdjustReputation(loc, change, change);

    public bool Hostile() => LocationRules.Hostile(State);

    public int PriceEvents() => LocationRules.PriceEvents(State);

    public int LocalPrice(int value, int low) => LocationRules.LocalPrice(State, value, low);
    public int ServicePrice(int reputation, int value) => LocationRules.ServicePrice(State, reputation, value);

    public int NearestCity(int x, int y) => LocationRules.NearestCity(State, x, y);
    public int NearestLocationOfType(int x, int y, int icon) => LocationRules.NearestOfType(State, x, y, icon);
    public int FarLocationOfType(int x, int y, int icon) => LocationRules.FarOfType(State, x, y, icon);

    public int NearestCityToParty() => Here != -1 ? Here : NearestCity(State.MapPosition.X, State.MapPosition.Y);

    public int SideOf(int bit) => CityPolitics.SideOf(State, bit);
    public void SetSide(int bit, int side) => CityPolitics.SetSide(State, bit, side);
    public int SideStrength(int side) => CityPolitics.Strength(State, side);
    public int SidePercent(int side) => CityPolitics.Percent(State, side);
    /// <summary>The outcome of a city conflict.</summary>
    public void ConflictOutcome(int partySide, int winner, int leadingSide)
        => CityPolitics.ConflictOutcome(State, partySide, winner, leadingSide);

    /// <summary>Sets up the city's politics.</summary>
    public void SetUpCityPolitics(int loc) => CityPolitics.SetUpCity(State, loc);

    public void ResolveQuest(int tag, int loc) => Quests.Resolve(State, tag, loc);

    public int StartQuest3(int owner, int target, int type, int value, int level, int detail = 0)
        => Quests.StartQuest3(State, owner, target, type, value, level, detail, Variables.Location);
    public void StartQuest7() => Quests.StartQuest7(State);
    public int StartQuest10(int region)
    {
        // The out value becomes Variables.Location, which StartQuest3 passes on.
        int site = Quests.StartQuest10(State, region, out int zero);
        Variables.Location = zero;
        return site;
    }
    public void FinishQuest10(int target) => Quests.FinishQuest10(State, target);
    public void StartDragonQuest() => Quests.StartDragon(State);
    public void StartMineQuest() => Quests.StartMine(State);
    public void StartSabbatQuest() => Quests.StartSabbat(State);
    public int DragonDetail() => Quests.DragonDetail(State);
    public int DragonSort() => Quests.DragonSort(State);
    public int DragonLair() => Quests.DragonLair(State);
    public void DragonSlain() => Quests.DragonSlain(State);
    public int MineSort() => Quests.MineSort(State);
    public int MineDetail() => Quests.MineDetail(State);
    public int SabbatSite() => Quests.SabbatSite(State);
    public int SabbatDayOfMonth() => Quests.SabbatDayOfMonth(State);
    public int SabbatMonth() => Quests.SabbatMonth(State);
    public int FeastDayNearThisMonth() => Quests.FeastDayNearThisMonth(State);
}
