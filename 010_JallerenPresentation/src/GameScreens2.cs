using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Content.Formats.World;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation;

/// <summary>
/// The purpose-built non-combat <see cref="IGameScreens"/> surface: the character sheet, the Party Info screen, the Party Roster,
/// camp and alchemy, each served by its own screen class. Barter, Item Store, loot and battle fall through to the other screens,
/// one level deeper. Every screen keeps the canvas around it and restores it on the way back.
/// </summary>
public sealed class GameScreens2 : IGameScreens
{
    private readonly GameUi _ui;
    private readonly GameState _state;
    private readonly IGameScreens _others;
    private readonly PartyInfoScreen _partyInfo;
    private readonly AlchemyScreen _alchemy;
    private readonly CharacterSheetScreen _sheet;
    private readonly CampScreen _camp;
    private readonly PartyPanel _panel;
    private readonly WorldData _world;

    public GameScreens2(GameUi ui, PartyPanel panel, GameState state, WorldData world, IGameScreens others)
    {
        _ui = ui;
        _state = state;
        _others = others;
        // Loaded once and shared by the alchemy, character sheet and camp screens.
        IReadOnlyList<Formula> formulas = FormulaBook.Load(ui.Assets.Files, world);
        _partyInfo = new PartyInfoScreen(ui, panel);
        _alchemy = new AlchemyScreen(ui, panel, formulas);
        _sheet = new CharacterSheetScreen(ui, panel, formulas,
            world.Items.Saints.Select((JallerenSaintName s) => s.FullName).ToList(), _alchemy);
        _camp = new CampScreen(ui, panel, formulas, _alchemy, _sheet);
        // Sheet and camp flip the Save and Load items through this; it does nothing while HotKeys
        // is null.
        _sheet.SaveAndLoad = SetSaveAndLoad;
        _camp.SaveAndLoad = SetSaveAndLoad;
        _panel = panel;
        _world = world;
    }

    /// <summary>Runs the menu-bar loop where the player's <c>MenuBarKey</c> hits one of the character sheet's action keys.</summary>
    public Func<int, bool>? MenuBarKey
    {
        get => _sheet.MenuBarKey;
        // Only the eight listed key words reach the player's handler, and only inside the menu-bar
        // loop; any other key yields false without calling it.
        set => _sheet.MenuBarKey = value is null ? null : key =>
            key is 0x1000 or 0x1900 or 0x1F00 or 0x2000 or 0x2100 or 0x2600 or 0x2E00 or 0x3200
            && _ui.InMenuBarLoop(() => value(key));
    }

    public Action<int, int>? ShowSaint { get => _sheet.ShowSaint; set => _sheet.ShowSaint = value; }

    /// <summary>The visibility gate asked on the character sheet, by member index; <c>null</c> lets every party member see.</summary>
    public Func<int, bool>? CannotView { get => _sheet.CannotView; set => _sheet.CannotView = value; }

    public void CharacterSheet(int member) => Keeping(() => _sheet.Show(_state, _state.Party.Resolve(member)));

    public void PartyInfo() => Keeping(() => WithoutBattleCycles(() => _partyInfo.Show(_state)));

    /// <summary>Plays a screen with the running cycles stopped, when the behaviour asks for it, and starts them again afterwards.</summary>
    private void WithoutBattleCycles(Action screen)
    {
        // Left alone when the behaviour does not ask for it or the cycles are already stopped, so
        // this never starts cycles that were not running.
        if (!_state.Behaviour.FixPartyInfoBattleCycles || !_ui.Cycles.Running) { screen(); return; }

        _ui.RunCycles(run: false);
        _ui.PaletteSet();
        // The finally starts the cycles again even when the screen throws.
        try { screen(); }
        finally { _ui.RunCycles(run: true); }
    }

    public HotKeys? HotKeys { get; set; }

    public void PartyRoster(int callerWord) => Keeping(
        () => new PartyRosterScreen(_ui, _panel, _world) { HotKeys = HotKeys }.Run(_state, callerWord));

    public void Camp(int mode) => Keeping(() => _camp.Stay(_state, mode));

    public void CampInTheWild(int dailyRisk) => Keeping(() => _camp.CampInTheWild(_state, dailyRisk));

    public void Alchemy(int member, int place) => Keeping(() => _alchemy.Use(_state, _state.Party.Resolve(member), place));

    public void Barter(int shop, string name, long categories)
    {
        // Save and Load read 2 while barter runs and 1 once it returns.
        SetSaveAndLoad(2);
        Up(() => _others.Barter(shop, name, categories));
        SetSaveAndLoad(1);
    }

    /// <summary>Sets the hot keys' Save and Load items to the given flag.</summary>
    private void SetSaveAndLoad(int flag)
    {
        if (HotKeys is not { } keys) return;
        keys.SaveGameItem = flag;
        keys.LoadGameItem = flag;
    }

    /// <summary>
    /// Item store and loot only go one level deeper; the canvas is not saved or restored here.
    /// </summary>
    public void ItemStore() => Up(() => _others.ItemStore());

    public void Loot(IList<ItemStack> items, Money money) => Up(() => _others.Loot(items, money));

    /// <summary>
    /// Battle is passed through with no selection-list scope and no ScreensUp count.
    /// </summary>
    public int Battle(BattleRequest request) => _others.Battle(request);

    /// <summary>Runs a screen one level deeper, saving the canvas before it and restoring and presenting it afterwards.</summary>
    private void Keeping(Action screen)
    {
        // Saved before going deeper; the finally restores and presents it even when the screen
        // throws.
        SavedScreen saved = _ui.Canvas.SaveScreen();
        try
        {
            Up(screen);
        }
        finally
        {
            _ui.Canvas.Restore(saved);
            _ui.Present();
        }
    }

    /// <summary>Runs one screen, one level deeper: the selection list restarts, and the hot keys count the screen as up
    /// while it runs.</summary>
    private void Up(Action screen)
    {
        using GameUi.SelectionListScope _ = _ui.UseSelectionList(null);
        // The finally decrement keeps ScreensUp balanced when the screen throws.
        if (HotKeys is { } keys) keys.ScreensUp++;
        try { screen(); }
        finally { if (HotKeys is { } nest) nest.ScreensUp--; }
    }
}
