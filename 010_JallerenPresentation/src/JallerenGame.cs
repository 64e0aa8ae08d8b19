using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Jalleren.Cards;
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Rules;
using Jalleren.Core.World;
using Jalleren.Content;
using Jalleren.Content.Formats.Characters;
using Jalleren.Content.Formats.Maps;
using Jalleren.Content.Formats.World;
using Jalleren.Persistence;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using Jalleren.Simulation;
using Jalleren.Simulation.Mods;
using Jalleren.Simulation.Overland;

namespace Jalleren.Presentation;

/// <summary>
/// The whole of the game as the player meets it: the opening, the startup screens, the loaded data,
/// the title screens, and the two loops - the section of the game in the towns and roads, whose every
/// operation is a card; and each battle, which is told its card, fought, and out of which the game goes
/// back to a card.
/// </summary>
public sealed class JallerenGame
{
    private readonly GameUi _ui;
    private readonly GameFiles _files;
    private WorldData _worldData;

    /// <summary>The original's world, loaded the first time a game needs it.</summary>
    private WorldData World
        => _worldData ??= WorldData.Load(_files);
    private readonly IHost _host;
    private BattleScreens _battles;
    private IReadOnlyList<string> _loadScreenTexts;

    /// <summary>Switched off by the startup screens: the cinematics are not played.</summary>
    private bool _noAnimations;

    private GameState _session;
    private bool _played;
    private CardDispatcher _cards = new(Array.Empty<Assembly>());

    public Func<uint> Seed { get; set; } = () => unchecked((uint)Environment.TickCount);
    public Func<ushort> PartyTicks { get; set; } = () => DosClock.TickWordOfDay(DateTime.Now.TimeOfDay);

    /// <summary>Where the game keeps and reads its saved games. Defaults to the SAVES folder in the
    /// game's folder, in whatever case it is found there.</summary>
    public string SaveDirectory { get; set; } = "";

    /// <summary>Which of the original's behaviours the game keeps.</summary>
    public OriginalBehaviour Behaviour { get; set; } = OriginalBehaviour.Faithful;

    /// <summary>Whether the startup screens are shown before the game.</summary>
    public bool ShowStartUp { get; set; } = true;

    /// <summary>The command line the game was started with.</summary>
    public IReadOnlyList<string> CommandLine { get; set; } = Array.Empty<string>();

    /// <summary>Whether the opening is played at all - it can be left out, for trying the screens and
    /// the game.</summary>
    public bool PlayOpening { get; set; } = true;

    // What the game knows across the loop and the battles: the overland's memory, the situation
    // cards' variables, the battle generation's memory between one battle and the next, and the held
    // keys of the tactical combat.
    private OverlandMemory _mapMemory = new();
    private CardVariables _cardVariables = CardVariables.ProgramStart();
    private GenerationProcessMemory _generationMemory = new();
    private CursorKeyState _cursorKeys = new();

    public JallerenGame(IHost host, GameFiles files)
    {
        _host = host;
        var assets = new GameAssets(files);
        _ui = new GameUi(host, assets);
        _files = files;
        SaveDirectory = DefaultSaveDirectory(files.Root);
    }

    public GameUi Ui => _ui;

    public GameState Playing { get; private set; }

    public bool Fighting => _battles?.Fighting ?? false;

    /// <summary>
    /// The SAVES folder in the game's folder, whichever case it is there in, falling back to
    /// "SAVES" when no such folder is there.
    /// </summary>
    public static string DefaultSaveDirectory(string gameFolder)
    {
        // A game folder that does not exist still gets a path, so the property is never left
        // empty.
        if (!Directory.Exists(gameFolder))
            return Path.Combine(gameFolder, "SAVES");
        // When several folders match in different cases, the first one enumerated is used.
        return Directory.EnumerateDirectories(gameFolder)
            .FirstOrDefault(d => string.Equals(Path.GetFileName(d), "SAVES", StringComparison.OrdinalIgnoreCase))
            ?? Path.Combine(gameFolder, "SAVES");
    }

    /// <summary>The saved games in the save folder.</summary>
    private SaveFolder Saves
    {
        get
        {
            var folder = new SaveFolder(SaveDirectory) { Mods = SaveMods };
            var used = SaveUsed;
            // The callback reads SaveDirectory when it fires, not when the folder was made.
            // SaveUsed is captured once per access of this property.
            folder.Used = used is null ? null : (name, loading) => used(SaveDirectory, name, loading);
            return folder;
        }
    }

    /// <summary>Told of every saved game read or written: the folder, the name and whether it was a load.</summary>
    public Action<string, string, bool> SaveUsed { get; set; }

    /// <summary>
    /// A saved game read by name, checked first where the behaviour asks for it.
    /// </summary>
    private Jalleren.Persistence.LoadedGame LoadSavedGame(
        string name, GameState running, Action beforeNotice = null)
    {
        // The damaged check runs before the value check. Either failure returns null and loads
        // nothing.
        if (Behaviour.FixDamagedSavedGame && Saves.IsDamaged(name))
        {
            Log?.Invoke(
                $"{name}: the saved game is damaged (its file ends before its contents do); not loaded");
            // Lets the caller paint a backdrop first, for example when no screen is up yet at
            // startup.
            beforeNotice?.Invoke();
            new MessageBox(_ui).Notice(DamagedSavedGame);
            return null;
        }
        if (Behaviour.FixImpossibleSavedGame)
        {
            // The world's location count is the bound the file's values are checked against.
            string impossible = Saves.ImpossibleValue(name, World.LocationRecords.Locations.Count);
            if (impossible is not null)
            {
                Log?.Invoke(
                    $"{name}: the saved game holds {impossible}, which no game has (edited by hand?); not loaded");
                beforeNotice?.Invoke();
                new MessageBox(_ui).Notice(ImpossibleSavedGame);
                return null;
            }
        }
        var loaded = Saves.Load(name, World, running);
        var messages = new MessageBox(_ui);
        messages.Show(HotKeys.DifficultyText(loaded.State.Difficulty), 1000);
        SavedRegion difficultyBox = messages.Open("Loading Game", 1);
        // The clock's randomization is the game's, not the file's.
        loaded.State.ClockSeed = Seed;
        // The preferences travel with the file.
        Options.Music = loaded.Music;
        Options.SoundEffects = loaded.SoundEffects;
        messages.Close(difficultyBox);
        LoadShieldPictures(loaded);
        if (loaded.Mods.Problem is { } problem)
            Log?.Invoke($"{name}: {problem}");
        if (loaded.Mods.MissingMods is { Count: > 0 } missing)
            Log?.Invoke($"{name} was saved with mods not loaded now ({string.Join(", ", missing)}): the game goes on without them");
        if (loaded.Mods.MissingMods is { Count: > 0 } missingMods)
        {
            List<string> warning = new() {
                missingMods.Count == 1
                    ? "This game was saved with the mod"
                    : "This game was saved with the mods" };
            // With four or more missing mods only the first two are named and the rest counted:
            // five mods show two names and "and 3 more". Three or fewer are all named.
            warning.AddRange(missingMods.Count > 3    // Lists the first two and counts the rest:
                ? missingMods.Take(2).Select(m => m.ToString()).Append($"and {missingMods.Count - 2} more")
                : missingMods.Select(m => m.ToString()));
            warning.Add("which is not loaded now. It goes on");
            warning.Add("without it. Press a key.");
            if (missingMods.Count > 1)
            {
                warning[^2] = "which are not loaded now. It goes on";
                warning[^1] = "without them. Press a key.";
            }
            messages.Notice(warning);
        }
        return loaded;
    }

    /// <summary>
    /// A game's own load: ask first, bring the card's time in line with the clock when coming from a
    /// battle, and hand the chosen game - or the running one, when none was chosen - to the loop.
    /// </summary>
    private void LoadInGame(GameState state, bool inBattle = false)
    {
        _ui.CardWindowFont = 3;
        // Declining returns normally, so the game carries on where it was.
        if (!new MessageBox(_ui).Ask("Loading is irreversable. Proceed?"))
            return;
        if (inBattle)
            TimePassage.Reseed(state);
        // Without the fix, the party is marked dead and its events are cleared before the screen
        // opens. Leaving it without choosing hands that altered state back to the loop.
        if (!state.Behaviour.FixLoadScreenEscape)
        {
            foreach (var member in state.Party.Members)
                member.Status = CharacterStatus.Dead;
            state.Events.Clear();
        }
        var chosen = new LoadGameScreen(_ui, Saves, LoadScreenTexts)
        {
            Playing = OriginalSaves.FileNameOf(state),
        }.Run(false, name => LoadSavedGame(name, state))?.State;
        // Confirming always unwinds the running game through this exception, even when no game was
        // chosen. PlayEach then starts Play afresh on the chosen state, or on the running one.
        throw new LoadGameRequestedException(chosen ?? state);
    }

    private WorldMap _map;
    private TablePersonalNames _personalNames;
    private (int, int) _battleViewCentre;
    private CardContext _lastCards;
    private MapPoint[][] _seenPositions;

    public int? QuickstartCard { get; set; }
    public string StartWithSave { get; set; }

    /// <summary>
    /// The startup screens, the opening, and the title screens until the player quits.
    /// </summary>
    public void Run()
    {
        try
        {
            StartUp startUp = null;
            if (ShowStartUp)
            {
                startUp = new StartUp(_ui, _files, CommandLine);
                var configured = startUp.Run();
                if (configured is null)
                    return;
                _noAnimations = configured.NoAnimations;
                Started = configured;
                if (PlayOpening && !_noAnimations)
                    if (!startUp.CheckOpeningSamples(configured))
                        return;
            }
            if (PlayOpening && !_noAnimations)
                Cinematics.Opening();
            _ui.UseStartupColors();
            if (startUp is not null && !startUp.LoadGameData())
                return;
            // If the named save cannot be loaded, the title screens follow as usual.
            if (StartWithSave is { } saved)             // The save the player asked for by name.
            {
                var loaded = LoadSavedGame(saved, StartUpSession(), () => LoadGameScreen.PaintBackdrop(_ui));
                if (loaded is not null)
                {
                    PlayFrom(loaded.State);
                    return;
                }
            }
            while (true)
            {
                // After a game is finished the program starts again, without bringing up the
                // startup screens.
                if (_played && !RestartProgram())
                    return;
                OnStartScreen = true;
                StartChoice choice;
                // The flag is cleared even when the start screen throws.
                try
                {
                    choice = new StartScreen(_ui).Run();
                }
                finally
                {
                    OnStartScreen = false;
                }
                switch (choice)
                {
                    case StartChoice.Quit:
                        return;
                    case StartChoice.Quickstart:
                    {
                        var state = NewGame.Quickstart(World, Seed(), Seed, PartyTicks());
                        // A set QuickstartCard replaces the card the quickstart would begin at.
                        state.CurrentCard = QuickstartCard ?? state.CurrentCard;
                        state.BattleFile = ProgramBattleFile();
                        PlayFrom(state);
                        break;
                    }
                    case StartChoice.LoadGame:
                    {
                        var loaded = new LoadGameScreen(_ui, Saves, LoadScreenTexts)
                            .Run(true, name => LoadSavedGame(name, StartUpSession()));
                        if (loaded is not null)
                            PlayFrom(loaded.State);
                        break;
                    }
                    case StartChoice.CreateCharacters:
                    {
                        var state = new CharacterCreationScreen(_ui, World, Seed, PartyTicks)
                        {
                            MadeUpName = name => _cardVariables.Named[0] = name,
                        }.Run();
                        if (state is not null)
                        {
                            state.BattleFile = ProgramBattleFile();
                            PlayFrom(state);
                        }
                        break;
                    }
                }
            }
        }
        catch (QuitGameException)
        {
        }
        // A program exit can come from anywhere the game runs - the opening, a title screen.
        catch (ProgramExitException exit)
        {
            ProgramExit = exit;
            // The exit screen may itself quit; that ends the program the same way.
            try { new StartUp(_ui, _files, CommandLine).Exit(exit.Printed); }
            catch (QuitGameException) { }
        }
    }

    public ProgramExitException ProgramExit { get; private set; }

    /// <summary>The startup screens' configuration.</summary>
    public StartUpResult Started { get; private set; }

    public bool OnStartScreen { get; private set; }

    /// <summary>
    /// Each mod set's own card scripts and messages, once installed.
    /// </summary>
    public ModSet Mods
    {
        get => _mods;
        set
        {
            _mods = value;
            // The value must not be null. Its messages go into the shared assets, and its cards
            // replace the dispatcher.
            foreach (var file in value.Texts)
                _ui.Assets.AddMessages(file);
            _cards = new CardDispatcher(value.Cards);
        }
    }
    private ModSet _mods = ModSet.None();
    public Action<string> Log { get; set; }     // the host's error log

    /// <summary>
    /// Null when the mods bring no cards of their own, so saves then carry no mod information.
    /// </summary>
    private SaveMods SaveMods => !_mods.Cards.HasModCards ? null : new()
    {
        Active = _mods.Marks,
        SavedCardOf = AsSavedAs, HasCard = _mods.Cards.Contains,
    };

    private int? AsSavedAs(int n)
        => _mods.Cards.ModCards.TryGetValue(n, out var card) ? card.SavesAs : null;

    /// <summary>
    /// The card a mod's card is saved as, when mods bring cards of their own.
    /// </summary>
    public Func<int, int?> SavedCardOf
        => SaveMods?.SavedCardOf;

    /// <summary>The load screen's texts, read from DARKLAND.EXE.</summary>
    private IReadOnlyList<string> LoadScreenTexts
        => _loadScreenTexts ??= Jalleren.Content.Formats.Saves.LoadScreenTexts.Decode(_ui.Assets.Files.Read("DARKLAND.EXE"));

    public GameOptions Options => _ui.Options;

    private Cinematics Cinematics => new(_ui) { Animations = !_noAnimations };

    /// <summary>The session saved games are loaded over from the title screens.</summary>
    private GameState StartUpSession()
    {
        // One session is reused by every title-screen load until a restart clears it or a played
        // game takes its place.
        if (_session is null)
        {
            _session = NewGame.StartUp(World, Seed());
            _session.BattleFile = ProgramBattleFile();
        }
        return _session;
    }

    private void SaveGame(GameState state, BattleScreens battles,
        TacticalBattle battle = null)
    {
        if (battle is not null)
        {
            new SaveGameDialog(_ui, Saves).Run(state, battle);
            return;
        }
        // Outside a battle the game itself is saved.
        if (!battles.Fighting)
            new SaveGameDialog(_ui, Saves).Run(state, battle: null);
    }

    /// <summary>
    /// Takes the battle generation's alarm trigger and the held cursor keys from a saved battle file.
    /// </summary>
    public static void TakeBattleReload(
        BattleFile held, GenerationProcessMemory memory, CursorKeyState keys)
    {
        byte[] variables = held.Variables;
        // Every read below lies before byte 5850: the keys at 5482 to 5487 and the trigger at 5844
        // to 5849. A shorter file leaves both the memory and the keys as they were.
        if (variables.Length < 5850)
            return;
        memory.AlarmTrigger = (
            BitConverter.ToInt16(variables, 5844), BitConverter.ToInt16(variables, 5846),
            variables[5848], variables[5849]);
        keys.Read(variables.AsSpan(5482, 6));
    }

    /// <summary>
    /// A fresh battle file from the game folder's TERRAIN.FIL and CFILE.DAT, read once for the
    /// program's life.
    /// </summary>
    private BattleFile ProgramBattleFile()
    {
        // The work files are read from disk once. A missing file gives a null array.
        _workFiles ??= (ReadWorkFile("TERRAIN.FIL"), ReadWorkFile("CFILE.DAT"));
        // Each game gets its own copies, so changes during play never reach the cached bytes.
        return new()
        {
            Terrain = (byte[])_workFiles.Value.Terrain?.Clone(),
            Loot = (byte[])_workFiles.Value.Loot?.Clone(),
        };
    }

    private byte[] ReadWorkFile(string name)
        => !_files.Exists(name) ? null : _files.Read(name);

    private (byte[] Terrain, byte[] Loot)? _workFiles;

    /// <summary>
    /// Starts the program again after a game: the configuration read again, and every memory the
    /// finished game left behind set back as the program began.
    /// </summary>
    private bool RestartProgram()
    {
        _played = false;
        if (ShowStartUp)
        {
            var configured = new StartUp(_ui, _files, CommandLine).ReadConfiguration();
            if (configured is null)
                return false;
            Started = configured;
            _noAnimations = configured.NoAnimations;
        }
        _ui.ProgramStart();
        CharacterCreationScreen.ProgramStart();
        var water = _session?.BattleFile;
        // The next game starts from the finished game's work files, not from the ones on disk.
        if (water is not null)                  // The work files carry over from the finished game
            _workFiles = ((byte[])water.Terrain?.Clone(), (byte[])water.Loot?.Clone());
        // Clearing the session makes StartUpSession build a fresh one for the next title-screen
        // load.
        _session = null;
        // The map is built from the first game's locations, so it has to be dropped here for the
        // next game to build its own.
        _map = null;
        _mapMemory = new();
        _battleViewCentre = default;
        _cardVariables = CardVariables.ProgramStart();
        _lastCards = null;
        _generationMemory = new();
        _seenPositions = null;
        _cursorKeys = new();
        return true;
    }

    /// <summary>
    /// Runs the game from a state until the player has nothing more to do; a game loaded on the way
    /// is played from the card it stands at.
    /// </summary>
    void PlayFrom(GameState state)
    {
        try
        {
            PlayEach(state);
        }
        finally
        {
            Playing = null;
        }
    }

    private void PlayEach(GameState state)
    {
        while (true)
        {
            try
            {
                // Set on every pass, so a game loaded during play also gets the chosen behaviour
                // and becomes the current session.
                _session = state;
                _played = true;
                state.Behaviour = Behaviour;
                Playing = state;
                Play(state);
                break;
            }
            catch (GameOverException)
            {
                break;      // back to the title screens
            }
            catch (LoadGameRequestedException again)
            {
                state = again.State;    // the loaded game is played from the card it stands at
            }
            finally
            {
                // The current session ends with the game.
                _ui.GameKey = null;
                _ui.MenuBar = null;
            }
        }
    }

    /// <summary>
    /// One game's loop: the screens, hot keys and battles set up for the state, then card after card
    /// until the game is over.
    /// </summary>
    private void Play(GameState state)
    {
        CardContext context = null;
        var panel = new PartyPanel(_ui);
        // The screen reads the context through a lambda because the context is only made on the
        // next line.
        var screen = new CardScreen(_ui, () => context, panel);
        context = new CardContext(state, World, screen) { Variables = _cardVariables };
        // Takes the engine globals from the previous game's context before this one replaces it.
        context.TakeEngineGlobals(_lastCards);
        _lastCards = context;
        context.PersonalNames = _personalNames ??= new TablePersonalNames(
            PersonalNamesDecoder.Decode(_ui.Assets.Files.Read("DARKLAND.EXE")));
        SaintPrayerScreen.Attach(context, _ui, panel);
        var battles = new BattleScreens(_ui, () => state, (items, money) => context.Screens.Loot(items, money))
        {
            GenerationMemory = _generationMemory,
            CharacterSheet = member => context.Screens.CharacterSheet(member),
            PartyInfo = () => context.Screens.PartyInfo(),
        };
        battles.Save = battle => SaveGame(state, battles, battle);
        _battles = battles;
        battles.ViewCentre = _battleViewCentre;
        if (state.BattleFile is { } held)
            TakeBattleReload(held, _generationMemory, _cursorKeys);
        battles.SeenPositions = _seenPositions;
        battles.CursorKeys = _cursorKeys;
        battles.Load = () =>
        {
            // The view and seen positions are kept in fields so the next Play, run on the loaded
            // game, starts the battle view from them.
            _battleViewCentre = battles.CurrentViewCentre;
            _seenPositions = battles.SeenPositions;
            LoadInGame(state, true);
        };
        // The card must pass at least nine values, read in threes.
        context.Battle = (side, seed, p) => battles.Battle(new BattleRequest(
            side, seed,
            new[] { (p[0], p[1], p[2]), (p[3], p[4], p[5]), (p[6], p[7], p[8]) },
            0, false, 0, false));
        context.PlayFilm = steps => Cinematics.Film(steps);
        context.AllDead = () =>
        {
            Cinematics.Death();
            throw new GameOverException();
        };
        context.Music = tune => _ui.PlayMusic(tune);
        context.SoundPlayer = number => _ui.Audio.PlayMusic(number);
        context.MusicPlaying = _ui.MusicPlaying;
        context.SavedMusic = _ui.SavedMusic;
        var screens = new GameScreens(_ui, panel, state, new ScreensUnavailable(screen));
        var gameScreens = new GameScreens2(_ui, panel, state, World, screens);
        screens.Sheet = gameScreens.CharacterSheet;
        gameScreens.CannotView = battles.CannotViewMember;
        screens.CannotView = battles.LootSkipsMember;
        context.Screens = gameScreens;
        var hotKeys = new HotKeys(_ui, state, Options)
        {
            Save = () => SaveGame(state, battles),
            Load = () =>
            {
                _battleViewCentre = battles.CurrentViewCentre;
                _seenPositions = battles.SeenPositions;
                LoadInGame(state);
            },
            PartyInfo = () => context.Screens.PartyInfo(),
            CharacterSheet = member => context.Screens.CharacterSheet(member),
            ChoosePartyOrder = () => new MarchingOrderScreen(_ui, panel, battles.SelectOrdinal).Run(state),
        };
        gameScreens.HotKeys = hotKeys;
        context.PartyRosterScreen = gameScreens.PartyRoster;
        _ui.Redraw = null;
        _ui.GameKey = hotKeys.Handle;
        _ui.MenuBar = MenuBar.ForGame(_ui, state, Options, hotKeys);
        gameScreens.MenuBarKey = hotKeys.Handle;
        gameScreens.ShowSaint = (member, saint) =>
            new SaintPrayerScreen(_ui, panel) { InBattle = () => battles.Fighting }
                .Pray(state, member, saint, PrayerMode.Normal, SaintEffects.Instance);
        // Only the game being played ends here. The handler comes off in the finally block, so a
        // finished game's handler never fires for a later one.
        Action<GameState> perished = gone =>
        {
            if (ReferenceEquals(gone, state))
            {
                Cinematics.DeathAfterShutdown();
                throw new GameOverException();
            }
        };
        TimePassage.PartyPerished += perished;
        try
        {
            while (true)
            {
                int card = state.CurrentCard;
                // These two card numbers end this game's loop.
                if (card is -99 or 98)
                    return;
                // This card hands over to the overland map, and the card it names may be a battle.
                if (card == 12)
                {
                    _ui.CardShown(card);
                    int next = Travel(state, panel, context.Screens.CharacterSheet, gameScreens.CampInTheWild);
                    if (CardDispatcher.IsBattle(next))
                        CardDispatcher.FinishPass(state, FightTheBattle(state, context, battles, next));
                    else
                        CardDispatcher.FinishPass(state, next);
                }
                else if (state.ResumeBattle)
                {
                    CardDispatcher.FinishPass(state, FightTheBattle(state, context, battles, 0));
                }
                else if (CardDispatcher.IsBattle(card))
                {
                    // A battle card's result becomes the current card directly, not through
                    // FinishPass.
                    state.CurrentCard = FightTheBattle(state, context, battles, card);
                }
                else
                {
                    _ui.CardShown(card);
                    int next = _cards.RunCard(context);
                    if (CardDispatcher.IsBattle(next))
                        CardDispatcher.FinishPass(state, FightTheBattle(state, context, battles, next));
                }
            }
        }
        finally
        {
            TimePassage.PartyPerished -= perished;
        }
    }

    /// <summary>A game whose slots lack their records stops as the original did, over a missing
    /// shield picture.</summary>
    private void LoadShieldPictures(Jalleren.Persistence.LoadedGame loaded)
    {
        // Throws a program exit, which Run catches to show the exit screen.
        if (!Behaviour.FixLoadTwoSlotsOneRecord && loaded.SlotsWithoutRecord.Count > 0)
            throw ProgramExitException.FileNotFound("pics\\shield.pic");
    }

    /// <summary>The overland journey: the party placed on the map, then the map screen until it
    /// names the next card.</summary>
    int Travel(GameState state, PartyPanel panel, Action<int> sheet, Action<int> camp)
    {
        _map ??= new(WorldMapData.Decode(_ui.Assets.Files.Read("DARKLAND.MAP")), state.Locations);
        // Entering from a city puts the party at that city's exit point; otherwise it is placed at
        // its current place.
        if (state.InCity && World.Cities.Find(state.CurrentLocation) is { } entering)
            state.MapPosition = new(entering.Data.ExitX, entering.Data.ExitY);
        else if (state.Here is { } here)
            state.MapPosition = here.Position;
        // This event being under way sends the party to its card before the map opens.
        if (state.Events.Started(MemberLeftEvent))
            return MemberLeftCard;
        // Drawn only when the event is not running, and the event is created for 16000 hours.
        if (!state.Events.Started(CopyProtectionEvent))
        {
            CopyProtection.Draw(state.Random);
            state.Events.CreateHere(CopyProtectionEvent, CopyProtectionHours);
        }
        return new OverlandScreen(_ui, panel, _map)
        {
            CharacterSheet = sheet,
            Camp = camp,
            Memory = _mapMemory,
        }.Travel(state);
    }

    /// <summary>The battles the loop runs, once a game has been played.</summary>
    public BattleScreens Battles => _battles;

    /// <summary>
    /// The battle: fought with the state's orders, the party set right afterwards, and the card the
    /// battle ended with returned.
    /// </summary>
    int FightTheBattle(GameState state, CardContext context,
        BattleScreens battles, int code)
    {
        // Shuts the events down for the fight. They are reloaded after it.
        state.Events.Shutdown();        // The battle is not an event's
        _ui.Audio.PlayMusic(1);         // The battle music
        var order = state.BattleOrders;
        // The codes add their own bits to the battle's flags: -3 adds 4, -5 adds 8, -4 adds both
        // (12), and -6 adds 128. Any other code adds nothing.
        order.Flags |= code switch {
            -3 => 4,
            -5 => 8,
            -6 => 128,
            -4 => 12,
            _ => 0,
        };
        order.Flags |= 1;
        try
        {
            order.Result = battles.Battle(new(
                order.Enemy, order.Seed,
                new[]
                {
                    (-1, order.EnemyTypes[0], 0),
                    (-1, order.EnemyTypes[1], 0),
                    (-1, order.EnemyTypes[2], 0),
                },
                order.Mode, Persistent: true, CombatFlags: order.Flags, Resume: state.ResumeBattle));
        }
        finally
        {
            state.ResumeBattle = false;     // A load's resume is one request - the next fight's its own.
            // Keeps bits 4 and 9 to 15 and clears everything this method set, including bit 0 and
            // the bits from the code. For example, 0x0210 with 0x0C and 1 added gives 0x021D,
            // which goes back to 0x0210.
            order.Flags &= 0xFE10;          // The flags last one battle
        }
        // A member who is gone is taken away; every other member who is neither dead nor away
        // is with the party again.
        var members = state.Party.Members;
        // Walks the members from the end, because DeleteMember shifts the later members down and a
        // forward walk would skip one.
        for (int m = members.Count - 1; m >= 0; m--)
            if (members[m].Status == CharacterStatus.Empty)
                context.DeleteMember(m);
            else if (members[m].Status is not (CharacterStatus.Dead or CharacterStatus.Away))
                members[m].Status = CharacterStatus.Able;
        // All members dead, or a result of 5, plays the death cinematic and returns 98 instead of
        // the battle's card.
        if (state.Party.Members.All(m => m.Status == CharacterStatus.Dead)
            || order.Result == 5)       // a battle lost entirely
        {
            Cinematics.Death();
            return 98;  // the Game Over picture, then back to the title screens
        }
        // These steps run only when the party survives the fight.
        state.Party.EnsureAbleLeader();
        TimePassage.Reseed(state);
        CityFile.ReloadAfterBattle(state);
        state.Events.Reload();
        TimePassage.Advance(state, 0);
        return battles.LastResultCard;
    }

    private const int MemberLeftEvent = 71;
    private const int MemberLeftCard = 241;
    private const int CopyProtectionEvent = 99;
    private const int CopyProtectionHours = 16000;

    /// <summary>The text shown for a damaged saved game.</summary>
    public static readonly IReadOnlyList<string> DamagedSavedGame = new[]
    {
        "This saved game is damaged and cannot be loaded.",
        "Press a key.",
    };

    public static readonly IReadOnlyList<string> ImpossibleSavedGame = new[]
    {
        "This saved game holds values no game can have",
        "and cannot be loaded.",
        "Press a key.",
    };
}
