using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.Time;
using Jalleren.Core.World;

namespace Jalleren.Core;

/// <summary>
/// The whole state of a game in play: the party and its roster, the date, the places and where
/// the party is, the card words, the standings, the event table, the battle state, the item
/// stores, and the options the rules read. Every field a saved game holds is a member here, so
/// the rules, the screens and the save code all work on this one object.
/// </summary>
public sealed class GameState
{
    /// <summary>
    /// Starts a state drawing from the given random source, with an empty party, the default
    /// data and message log, and the original's behaviour.
    /// </summary>
    public GameState(IRandomSource random)
    {
        Random = random;
        Events = new EventLog(this);
    }

    /// <summary>The random source every rule draws from.</summary>
    public IRandomSource Random { get; }

    /// <summary>
    /// The wall clock the original seeded some draws from; null where no clock is wired.
    /// </summary>
    public Func<uint>? ClockSeed { get; set; }

    /// <summary>The party: its members, money, fame and seed.</summary>
    public Party Party { get; set; } = new();

    /// <summary>Which loaded character stands in which party slot.</summary>
    public CharacterRoster Roster { get; } = new();

    /// <summary>The hirelings with the party (the count of event 67).</summary>
    public int HirelingCount { get; set; }

    /// <summary>The marching order's six bytes, as the save header holds them.</summary>
    public byte[] MarchingOrder { get; } = new byte[6];

    /// <summary>The game's date and hour.</summary>
    public GameDate Date { get; set; }

    /// <summary>Every place of the world; the first <see cref="Location.CityCount"/> are cities.</summary>
    public List<Location> Locations { get; } = [];

    /// <summary>The index of the place the party is at, or -1 in open country.</summary>
    public int CurrentLocation { get; set; } = -1;

    /// <summary>The place the party is at, or null in open country.</summary>
    public Location? Here =>
        CurrentLocation >= 0 && CurrentLocation < Locations.Count ? Locations[CurrentLocation] : null;

    /// <summary>Whether the party is in a city; <see cref="Here"/> is then set.</summary>
    public bool InCity => Here is { IsCity: true };

    /// <summary>The party's position on the world map.</summary>
    public MapPosition MapPosition { get; set; }

    /// <summary>The record of the current city, as loaded and changed by the rules.</summary>
    public CityRecord City { get; set; } = new(0, new byte[CityRecord.Size]);

    /// <summary>How the party last left the map.</summary>
    public int MapLeaveMode { get; set; }

    /// <summary>The terrain under the party on the map.</summary>
    public int PartyTerrain { get; set; }

    /// <summary>The card to return to, as the save header's first card word holds it.</summary>
    public int SavedCard { get; set; }

    /// <summary>The second saved card word.</summary>
    public int SavedCard2 { get; set; }

    /// <summary>The card shown before the current one.</summary>
    public int PreviousCard { get; set; }

    /// <summary>The card being shown.</summary>
    public int CurrentCard { get; set; }

    /// <summary>The option lines' states shared across cards, one byte per line.</summary>
    public byte[] OptionFlags { get; } = new byte[10];

    /// <summary>The party's standing with the Fugger bank.</summary>
    public int FuggerStanding { get; set; }

    /// <summary>The party's standing with the Hanseatic League.</summary>
    public int HanseStanding { get; set; }

    /// <summary>The party's standing with the Medici.</summary>
    public int MediciStanding { get; set; }

    /// <summary>The table of timed events.</summary>
    public EventLog Events { get; }

    /// <summary>The orders the next battle is fought under, and its result.</summary>
    public BattleOrders BattleOrders { get; } = new();

    /// <summary>The battle file of a battle in progress or kept for the hero place; null when none.</summary>
    public BattleFile? BattleFile { get; set; }

    /// <summary>What persists from one battle to the next: the last place and the cleared levels.</summary>
    public BattlefieldMemory Battlefield { get; } = new();

    /// <summary>Whether a battle saved in progress is to be resumed.</summary>
    public bool ResumeBattle { get; set; }

    /// <summary>The flags of the last castle battle.</summary>
    public int LastCastleFlags { get; set; }

    /// <summary>The game's data files: the cities and the item table.</summary>
    public IGameData Data { get; set; } = NoGameData.Instance;

    /// <summary>The item table's row for a code.</summary>
    public ItemDefinition Item(int code) => Data.ItemDefinitions[code];

    /// <summary>Where the rules' messages go.</summary>
    public IGameMessages Messages { get; set; } = new GameMessageLog();

    /// <summary>Which of the original's faults are kept and which are mended.</summary>
    public OriginalBehaviour Behaviour { get; set; } = OriginalBehaviour.Faithful;

    /// <summary>The difficulty chosen in the menu or with Alt-D.</summary>
    public Difficulty Difficulty { get; set; } = Difficulty.Standard;

    /// <summary>Whether skill changes are reported as messages.</summary>
    public bool ReportSkillChanges { get; set; }

    /// <summary>Whether the changes a saint makes are reported.</summary>
    public bool ShowSaintlyChanges { get; set; }

    /// <summary>The inns' item caches.</summary>
    public ItemStores ItemStores { get; set; } = new();

    /// <summary>The lines of the cache that is open.</summary>
    public StoreTable StoreTable { get; } = new();

    /// <summary>The saved game this state was loaded from or written to, as the save code keeps it.</summary>
    public object? OriginalSave { get; set; }
}
