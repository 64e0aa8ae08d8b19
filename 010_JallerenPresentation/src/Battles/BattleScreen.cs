using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Cards;
using Jalleren.Content.Formats.Battles;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Core.Battles;
using Jalleren.Core.Battles.Generation;
using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation.Battles;

/// <summary>
/// The tactical battle's screen: builds (or resumes) the field a request names, hands the
/// running <see cref="TacticalBattle"/> its view, drives its clock off the game timer, draws the
/// party panel and the field, and turns the keys and the mouse into the battle's orders.
/// </summary>
/// <remarks>
/// The field area and its projection are <see cref="BattlefieldView"/>'s; the panel on the left is
/// <see cref="PartyPanel"/>'s frame with the combatants' own bars. The orders menu and the message
/// line have no layout in the tree and are drawn as boxes in the style of <see cref="MessageBox"/>.
/// </remarks>
public sealed class BattleScreen : ITacticalView
{
    /// <summary>The party panel's rows, one a member.</summary>
    private const int PanelRows = 5;
    private const int MenuX = 240, MenuY = 4, MenuWidth = 76, MenuLine = 8;
    private const byte Background = 255, TextColor = 1, Highlight = 14;

    private readonly GameUi _ui;
    private readonly BattleAssets _assets;
    private readonly GameState _state;
    private readonly BattleScreens _screens;
    private readonly BattlefieldView _view = new();
    private readonly AnimationLibrary _library;
    private readonly (int X, int Y, int Width, int Height)?[] _boxes = new (int, int, int, int)?[13];
    private BattlefieldTiles _tiles;
    private string _message = "";
    private ushort _messageUntil;
    private bool _redraw;
    private List<(OrdersItem? Order, int Attack, string Text)> _menu = [];

    public BattleScreen(GameUi ui, BattleAssets assets, GameState state, BattleScreens screens)
    {
        _ui = ui;
        _assets = assets;
        _state = state;
        _screens = screens;
        _library = new AnimationLibrary(assets);
        (_view.CentreColumn, _view.CentreRow) = screens.ViewCentre;
    }

    /// <summary>The running battle; null before the field is built.</summary>
    public TacticalBattle? Tactics { get; private set; }

    /// <summary>The card the battle pointed at when it ended.</summary>
    public int ResultCard { get; private set; }

    /// <summary>The map cell at the centre of the field area.</summary>
    public (int X, int Y) ViewCentre => (_view.CentreColumn, _view.CentreRow);

    /// <summary>
    /// Fights the battle to its end and returns its result number (<see cref="BattleResult"/>).
    /// </summary>
    public int Run(BattleRequest request)
    {
        var battle = new Battle(_assets.Tables, _state.Random)
        {
            LeaderOf = _state.Party,
            DifficultyOf = _state,
            Behaviour = _state.Behaviour,
        };
        // A resumed battle is rebuilt from the saved battle file; any other is generated afresh.
        bool resume = request.Resume && _state.BattleFile is not null;
        GeneratedBattlefield field = resume
            ? TacticalBattle.FromBattleFile(_state.BattleFile,
                new BattlefieldForces(_assets.Enemies, _assets.Items, _assets.Tables, _state.Random))
            : BattlefieldBuilder.Build(Context(), request.Battlefield, request.Seed, request.Groups);
        _screens.LastField = field;
        _screens.LastFieldLocation = _state.CurrentLocation;
        battle.Persistent = request.Persistent || field.Persistent;

        var members = _state.Party.Members;
        for (int i = 0; i < PanelRows && i < members.Count; i++)
            if (members[i].IsPresent)
                CombatantSetup.FromMember(battle[i], members[i]);
        if (_screens.SeenPositions is { } seen)
            for (int i = 0; i < 13 && i < seen.Length; i++)
                seen[i]?.CopyTo(battle[i].SeenPositions, 0);

        _tiles = BattlefieldTiles.Load(_assets.TileSets, field.Terrain);
        var tactics = Tactics = new TacticalBattle(battle, field, Shapes(_tiles), _library, this)
        {
            ProgramMemory = _screens.GenerationMemory,
            CursorKeys = _screens.CursorKeys,
            BattlefieldType = request.Battlefield,
            Seed = request.Seed,
        };
        _view.PieceFrame = tactics.Effects.PieceFrame;
        UsePalette(field.Terrain);

        var gameKey = _ui.GameKey;
        _ui.GameKey = key => BattleKey(key) || (gameKey?.Invoke(key) ?? false);
        // The party lines up in the marching order chosen outside (Alt-O); a resumed battle reads its own.
        tactics.LoadMarchingOrder(_state.MarchingOrder);
        try
        {
            if (resume)
            {
                tactics.ReadBattleFile(_state.BattleFile);
                tactics.Resume();
            }
            else
                tactics.Start(combatFlags: request.CombatFlags);
            Fight(tactics);
        }
        finally
        {
            _ui.GameKey = gameKey;
        }

        tactics.MembersFromCombat();
        _screens.SeenPositions = battle.Combatants.Select(c => (MapPoint[])c.SeenPositions.Clone()).ToArray();
        _screens.ViewCentre = ViewCentre;
        ResultCard = battle.ResultCard;
        new MessageBox(_ui).Show(BattleScreens.ResultText((int)battle.Result), 2000);
        return (int)battle.Result;
    }

    /// <summary>What the generator reads of the game: the place, the month, the able members.</summary>
    private BattlefieldContext Context() => new()
    {
        Enemies = _assets.Enemies,
        Items = _assets.Items,
        Tables = _assets.Tables,
        Maps = _assets.Maps,
        Citadel = _assets.Citadel,
        Location = _state.CurrentLocation,
        Random = _state.Random,
        WorldTerrain = _screens.WorldTerrain?.Invoke() ?? 0,
        Month = _state.Date.Month,
        AbleMembers = _state.Party.Members.Count(m => m.Status == CharacterStatus.Able),
        Memory = _screens.Memory,
        Process = _screens.GenerationMemory,
        Behaviour = _state.Behaviour,
    };

    /// <summary>The furniture list the battle map collides with, from the tile set's furniture.</summary>
    private static FurnitureShape[] Shapes(BattlefieldTiles tiles)
        => tiles.Furniture.Select(f => f is null ? null! : new FurnitureShape(f.Footprint, f.Height, f.BoxX, f.BoxY)).ToArray();

    /// <summary>The battle palette: common colours, the terrain's background band and the members' colours.</summary>
    private void UsePalette(TerrainDescription terrain)
    {
        var party = new byte[120];
        var members = _state.Party.Members;
        for (int i = 0; i < PanelRows && i < members.Count; i++)
            members[i].ImagePalette.AsSpan(0, Math.Min(24, members[i].ImagePalette.Length)).CopyTo(party.AsSpan(24 * i));
        foreach (var (index, colour) in BattlePalette.Colors(_assets.CommonColors, _assets.BackgroundPalettes,
                     terrain.BackgroundPalette, party))
            _ui.Canvas.SetColor(index, colour);
    }

    /// <summary>
    /// The host's loop: the battle clock runs at the game timer's rate (60 ticks a second), one step
    /// a tick, and the battle iterates once per step, as its clock routine expects; the screen is
    /// drawn when a tick asks for it, and the input is read once a frame.
    /// </summary>
    private void Fight(TacticalBattle tactics)
    {
        long last = _ui.Timer.Ticks;
        Draw(tactics);
        while (true)
        {
            for (long now = _ui.Timer.Ticks; last < now; last++)
            {
                tactics.Battle.Clock++;
                tactics.TimerCallbacks++;
                if (tactics.Iterate())
                    return;
            }
            if (tactics.TakeTickToDraw() | _redraw || tactics.Paused)
            {
                _redraw = false;
                Draw(tactics);
            }
            if (_ui.PollFrame() is { } action)
                Act(tactics, action);
            else if (tactics.InOrderMode && PointOnField(_ui.Mouse.X, _ui.Mouse.Y) is { } at)
                tactics.Hover(at.Topmost, at.Enemy, at.Ground);
        }
    }

    // ------------------------------------------------------------------
    // Input
    // ------------------------------------------------------------------

    /// <summary>Game keys the battle takes before the hot keys: saving and loading in battle.</summary>
    private bool BattleKey(int key)
    {
        if (Tactics is not { } tactics)
            return false;
        if (key == Keys.AltS)
        {
            // The battle offers a save only where its rules allow one.
            if (tactics.Menus.SaveGame == 1)
                _screens.Save?.Invoke(tactics);
            return true;
        }
        if (key == Keys.AltL && _screens.Load is { } load)
        {
            load();
            return true;
        }
        return false;
    }

    /// <summary>One key or click.</summary>
    private void Act(TacticalBattle tactics, PlayerAction action)
    {
        if (action.IsKey)
        {
            Key(tactics, action.Key);
            return;
        }
        if (!action.IsLeftClick)
            return;
        if (action.X < PartyPanel.Width)
        {
            int row = action.Y / PartyPanel.RowHeight;
            // A click on the member under order ends it; on any other able member, puts that one under order.
            if (tactics.InOrderMode && tactics.Selected == row)
                tactics.LeaveOrderMode();
            else if (tactics.Battle[row].IsAble)
                tactics.EnterOrderMode(row);
            return;
        }
        if (tactics.InOrderMode && MenuLineAt(action.X, action.Y) is { } line)
        {
            Choose(tactics, _menu[line]);
            return;
        }
        if (PointOnField(action.X, action.Y) is not { } at)
            return;
        if (tactics.InOrderMode)
        {
            bool blocked = tactics.OrderClick(at.Topmost, at.Enemy, at.Ground);
            // A reachable target or spot gives the order at once.
            if (!blocked && tactics.Selected != -1 && tactics.CursorTarget is >= 5 or -2)
                tactics.LeaveOrderMode();
        }
        else if (at.Topmost is >= 0 and < PanelRows)
            tactics.EnterOrderMode(at.Topmost);
        else
            tactics.GroupMove(at.Ground);
    }

    /// <summary>The keys of the field: pause, cancel, members, steps, and the menu's letters.</summary>
    private void Key(TacticalBattle tactics, int key)
    {
        int? step = key switch
        {
            Keys.Down => 0, Keys.End => 1, Keys.Left => 2, Keys.Home => 3,
            Keys.Up => 4, Keys.PageUp => 5, Keys.Right => 6, Keys.PageDown => 7,
            _ => null,
        };
        char letter = char.ToUpperInvariant((char)(key & 0xFF));
        if (step is { } direction)
            tactics.StepKey(direction);
        else if (key == Keys.Space)
            tactics.TogglePause();
        else if (key == Keys.Escape)
        {
            if (tactics.InOrderMode)
                tactics.CancelOrder();
        }
        else if (key is >= Keys.F1 and <= Keys.F5)
        {
            // The sheet shows and changes the members, so the fighters hand them over around it,
            // as around the loot screen; a key with no present member opens none.
            if (HotKeys.MemberOf(_state, key) is { } member)
            {
                tactics.MembersFromCombat();
                _screens.CharacterSheet?.Invoke(member);
                tactics.MembersBackToCombat();
            }
        }
        else if (letter is >= '1' and <= '5')
            tactics.SelectMember(letter - '1');
        else if (tactics.InOrderMode && _menu.FindIndex(m => char.ToUpperInvariant(m.Text[0]) == letter) is var line and >= 0)
            Choose(tactics, _menu[line]);
        else if (letter == 'G')
            tactics.ToggleGroup();
        else if (letter == 'S')
            tactics.ToggleSingleFile();
        else if (letter == 'X')
            tactics.ExitKey();
        else if (letter == 'O')
            tactics.EnterOrderMode(tactics.ActiveMember);
    }

    /// <summary>Carries out one line of the orders or attack menu.</summary>
    private void Choose(TacticalBattle tactics, (OrdersItem? Order, int Attack, string Text) line)
    {
        if (line.Order is not { } order)
        {
            // Row 0 throws the first thing in the throw list, 1 to 4 are the melee stances, 5 fires.
            if (line.Attack == 0 && tactics.Menus.ThrowLines.Count > 0)
                tactics.ChooseThrow(tactics.Menus.ThrowLines[0].Left, tactics.Menus.ThrowLines[0].Right);
            else if (line.Attack == 5)
                tactics.ChooseOrder((int)CombatAction.Missile);
            else
                tactics.ChooseOrder((int)Stances[line.Attack - 1]);
            return;
        }
        switch (order)
        {
            case OrdersItem.Walk: tactics.ChooseOrder((int)CombatAction.Walk); break;
            case OrdersItem.Flee: tactics.ChooseOrder((int)CombatAction.Walk, flee: true); break;
            case OrdersItem.Halt: tactics.Halt(tactics.Selected); break;
            case OrdersItem.Resume: tactics.TogglePause(); break;
            case OrdersItem.Group: tactics.ToggleGroup(); break;
            case OrdersItem.SingleFile: tactics.ToggleSingleFile(); break;
            case OrdersItem.UseDoor: tactics.ChoosePlace(PlaceAction.UseDoor); break;
            case OrdersItem.UseStairs: tactics.ChoosePlace(PlaceAction.Stairs); break;
            case OrdersItem.OpenChest: tactics.ChoosePlace(PlaceAction.OpenChest); break;
            case OrdersItem.PickLock: tactics.ChoosePlace(tactics.LockIsDoor ? PlaceAction.PickDoorLock : PlaceAction.PickChestLock); break;
            case OrdersItem.DissolveLock: tactics.ChoosePlace(PlaceAction.DissolveLock); break;
            case OrdersItem.DisarmTrap: tactics.ChoosePlace(PlaceAction.DisarmChestTrap); break;
            case OrdersItem.LootBodies: tactics.ChoosePlace(PlaceAction.TakeLoot); break;
            case OrdersItem.Exit: tactics.ExitKey(); break;
            case OrdersItem.Surrender:
                if (new MessageBox(_ui).Ask(_screens.SurrenderQuestion))
                    tactics.Surrender();
                break;
            case OrdersItem.EnemyInfo: EnemyInfo(tactics); break;
            case OrdersItem.Finished: tactics.LeaveOrderMode(); break;
            case OrdersItem.Cancel: tactics.CancelOrder(); break;
        }
    }

    /// <summary>The melee stances of attack rows 1 to 4, in the order of their action bits.</summary>
    private static readonly CombatAction[] Stances =
        [CombatAction.BerserkAttack, CombatAction.VulnerableAttack, CombatAction.StandardAttack, CombatAction.ParryAttack];

    /// <summary>The names of the orders menu's entries.</summary>
    private static string OrderText(OrdersItem item, BattleMenus menus) => item switch
    {
        OrdersItem.UseDoor => "Use door " + menus.DoorSuffix,
        OrdersItem.UseStairs => "Use stairs " + menus.StairsSuffix,
        OrdersItem.OpenChest => "Open chest " + menus.ChestSuffix,
        OrdersItem.PickLock => "Pick lock " + menus.PickSuffix,
        OrdersItem.DissolveLock => "Dissolve lock " + menus.DissolveSuffix,
        OrdersItem.DisarmTrap => "Disarm trap",
        OrdersItem.LootBodies => "Loot bodies",
        OrdersItem.Exit => "Exit " + menus.ExitSuffix,
        OrdersItem.SingleFile => "Single file",
        OrdersItem.EnemyInfo => "Info on enemy",
        _ => item.ToString(),
    };

    private static readonly string[] AttackText = ["Throw", "Berserk", "Vulnerable", "Standard", "Parry", "Fire"];

    /// <summary>The portraits and names of up to two kinds of enemy on the field.</summary>
    private void EnemyInfo(TacticalBattle tactics)
    {
        var kinds = tactics.Field.Forces.Kinds;
        int floor = tactics.Battle.FloorShown;
        foreach (int seat in tactics.EnemyInfoKinds())
        {
            int kind = tactics.EnemyKindIndex(tactics.Battle[seat].AnimationSlot);
            if (floor < 0 || floor >= kinds.Length || kind < 0 || kind >= kinds[floor].Count)
                continue;
            var enemy = kinds[floor][kind];
            var saved = _ui.Canvas.Save(BattlefieldView.Left, 0, BattlefieldView.Width, BattlefieldView.Height);
            if (_assets.EnemyPortrait(enemy.Image) is { } portrait)
                _ui.Canvas.DrawPicture(portrait, BattlefieldView.Left, 0);
            new MessageBox(_ui).Show(enemy.Name, 2500);
            _ui.Canvas.Restore(saved);
        }
    }

    /// <summary>The combatant drawn topmost under a point, the enemy under it, and the map point.</summary>
    private (int Topmost, int Enemy, MapPoint Ground)? PointOnField(int x, int y)
    {
        if (x < BattlefieldView.Left || Tactics is null)
            return null;
        int topmost = -1, enemy = -1;
        // The last drawn box that holds the point is the one on top.
        for (int i = 0; i < 13; i++)
            if (_boxes[i] is { } box && x >= box.X && x < box.X + box.Width && y >= box.Y && y < box.Y + box.Height)
            {
                topmost = i;
                if (i >= PanelRows)
                    enemy = i;
            }
        (int mapX, int mapY) = _view.ToMap(x, y);
        return (topmost, enemy, new MapPoint(mapX, mapY));
    }

    // ------------------------------------------------------------------
    // Drawing
    // ------------------------------------------------------------------

    /// <summary>The whole screen: panel, field, combatants, missiles, cursor, menu and message line.</summary>
    private void Draw(TacticalBattle tactics)
    {
        var canvas = _ui.Canvas;
        var battle = tactics.Battle;
        EnemyColours(canvas, battle);
        for (int row = 0; row < PanelRows; row++)
            DrawRow(canvas, battle, row, tactics.Selected == row);
        _view.Draw(canvas, tactics.Level, _tiles);

        foreach (var pile in tactics.LootPiles)
            if (pile.Visible && pile.Level == battle.FloorShown)
                DrawImage(canvas, BattleImages.LootPile, pile.Position);

        Array.Clear(_boxes);
        // Those further down the map stand in front.
        foreach (var c in battle.Combatants.Where(c => c.Status != CharacterStatus.Empty && c.Floor == battle.FloorShown)
                     .OrderBy(c => c.Position.Y))
            DrawCombatant(canvas, tactics, c);

        foreach (var missile in tactics.MissilesDrawn)
            if (missile.Floor == battle.FloorShown)
                DrawImage(canvas, BattleImages.Missiles + 8 * missile.Sprite + (missile.Facing & 7), missile.Position);

        DrawCursor(canvas, tactics);
        if (tactics.InOrderMode)
            DrawMenu(canvas, tactics);
        if (_message.Length > 0 && _messageUntil >= battle.Clock)
        {
            canvas.Fill(BattlefieldView.Left, BattlefieldView.Height - 10, BattlefieldView.Width, 10, Background);
            _ui.Text.Draw(canvas, BattlefieldView.Left + 2, BattlefieldView.Height - 9, _message, TextColor);
        }
        if (tactics.Paused)
            _ui.Text.Draw(canvas, BattlefieldView.Left + 2, 2, "Paused", Highlight);
    }

    /// <summary>The colour schemes the enemies on the field wear, each over its own palette range.</summary>
    private void EnemyColours(Canvas canvas, Battle battle)
    {
        var palettes = _assets.EnemyPalettes;
        for (int i = PanelRows; i < 13; i++)
            foreach (int scheme in battle[i].Palettes)
            {
                if (battle[i].Status == CharacterStatus.Empty || scheme < 0 || scheme >= palettes.Count)
                    continue;
                var colours = palettes.Colors(scheme);
                for (int k = 0; k + 2 < colours.Length; k += 3)
                    canvas.SetColor(palettes.FirstColor(scheme) + k / 3, new Rgb24(BattlePalette.Expand(colours[k]),
                        BattlePalette.Expand(colours[k + 1]), BattlePalette.Expand(colours[k + 2])));
            }
    }

    /// <summary>One panel row: the frame, the name and the three bars of the combatant in that seat.</summary>
    private void DrawRow(Canvas canvas, Battle battle, int row, bool lit)
    {
        var sprites = _ui.Assets.CommonSprites;
        PartyPanel.DrawFrame(canvas, sprites, row, lit);
        SpriteDrawing.Draw(canvas, sprites.RowBackground, 3, row * PartyPanel.RowHeight + 1);
        var c = battle[row];
        if (c.Status == CharacterStatus.Empty || c.Member is null)
            return;
        byte colour = c.IsAble ? battle.Leader == row ? (byte)14 : (byte)15 : (byte)7;
        _ui.Text.Draw(canvas, 4, row * PartyPanel.RowHeight + 2, c.Member.ShortName, colour);
        int favour = (int)Jalleren.Core.Characters.Attribute.DivineFavor;
        PartyPanel.DrawTargetBars(canvas, _ui.Text, row,
            [c.Endurance, c.Strength, c.Attributes[favour]],
            [c.Maximums[0], c.Maximums[1], c.Maximums[favour]], colour);
        if (c.Status == CharacterStatus.Dead)
            PartyPanel.DrawHatching(canvas, row * PartyPanel.RowHeight + 1);
    }

    /// <summary>A combatant's shown frame, standing on its map point, and its damage number.</summary>
    private void DrawCombatant(Canvas canvas, TacticalBattle tactics, Combatant c)
    {
        var (code, posture, weapon) = tactics.ShownFile(c.Index);
        if (_library.Drawn(c.Index, code, posture, weapon) is not { } animation)
            return;
        int facing = c.SpriteFacing & 7;
        var frame = animation.Frame(tactics.ShownFrame(c.Index), facing);
        (int x, int y) = _view.ToScreen(c.Position.X, c.Position.Y);
        x += animation.FootX[facing];
        y -= animation.Height - animation.BaseY;
        SpriteDrawing.Draw(canvas, frame, x, y, BattlefieldView.Area);
        _boxes[c.Index] = (x, y, frame.Width, frame.Height);
        if (c.DamageNumber != 0)
            SpriteDrawing.Draw(canvas,
                _assets.Images[(c.IsPartyMember ? BattleImages.PartyDamage : BattleImages.EnemyDamage) + Math.Min(c.DamageNumber, 42)],
                x, y - 8, BattlefieldView.Area);
    }

    /// <summary>The order cursor over its target or its ground point, and the mark over the member under order.</summary>
    private void DrawCursor(Canvas canvas, TacticalBattle tactics)
    {
        if (tactics.Selected is >= 0 and < PanelRows && _boxes[tactics.Selected] is { } member)
            SpriteDrawing.Draw(canvas, _assets.Images[BattleImages.MemberCursor], member.X, member.Y - 6, BattlefieldView.Area);
        int image = tactics.Cursor switch
        {
            OrderCursor.Target or OrderCursor.TargetFree => BattleImages.TargetCursor,
            OrderCursor.TargetBlocked => BattleImages.TargetBlocked,
            OrderCursor.Ground or OrderCursor.Free or OrderCursor.Throw or OrderCursor.Confirm => BattleImages.GroundFree,
            OrderCursor.GroundBlocked or OrderCursor.ThrowBlocked => BattleImages.GroundBlocked,
            OrderCursor.Group => tactics.MoveMode == 2 ? BattleImages.SingleFileFree : BattleImages.GroupFree,
            _ => -1,
        };
        if (image < 0)
            return;
        if (tactics.CursorTarget >= 0 && _boxes[tactics.CursorTarget] is { } target)
            SpriteDrawing.Draw(canvas, _assets.Images[image], target.X, target.Y - 6, BattlefieldView.Area);
        else
            DrawImage(canvas, image, tactics.CursorPoint);
    }

    /// <summary>One of the battle images with its bottom centre on a map point.</summary>
    private void DrawImage(Canvas canvas, int index, MapPoint at)
    {
        if (index < 0 || index >= _assets.Images.Images.Count)
            return;
        var image = _assets.Images[index];
        (int x, int y) = _view.CursorTopLeft(at.X, at.Y, image.Width, image.Height);
        SpriteDrawing.Draw(canvas, image, x, y, BattlefieldView.Area);
    }

    /// <summary>The orders and attack menus of the member under order: every entry that is on.</summary>
    private void DrawMenu(Canvas canvas, TacticalBattle tactics)
    {
        var menus = tactics.Menus;
        _menu = [.. Enum.GetValues<OrdersItem>().Where(menus.On).Select(i => ((OrdersItem?)i, -1, OrderText(i, menus)))];
        if (menus.AttackMenu == 1)
            for (int row = 0; row < AttackText.Length; row++)
                if (menus.Attack[row] == 1)
                    _menu.Add((null, row, AttackText[row]));
        int height = 4 + MenuLine * _menu.Count;
        canvas.Fill(MenuX, MenuY, MenuWidth, height, Background);
        canvas.Outline(MenuX, MenuY, MenuWidth, height, TextColor);
        for (int i = 0; i < _menu.Count; i++)
            _ui.Text.Draw(canvas, MenuX + 3, MenuY + 2 + MenuLine * i, _menu[i].Text,
                tactics.OrderAction != -1 && _menu[i].Order is null ? Highlight : TextColor, MenuX + MenuWidth - 2);
    }

    /// <summary>The menu line under a point, or null outside the menu.</summary>
    private int? MenuLineAt(int x, int y)
    {
        int line = (y - MenuY - 2) / MenuLine;
        return x >= MenuX && x < MenuX + MenuWidth && y >= MenuY + 2 && line < _menu.Count ? line : null;
    }

    /// <summary>Puts a text on the message line for a number of clock ticks.</summary>
    private void Say(string text, int ticks)
    {
        if (Tactics is null)
            return;
        _message = text;
        _messageUntil = (ushort)(Tactics.Battle.Clock + ticks);
    }

    // ------------------------------------------------------------------
    // ITacticalView
    // ------------------------------------------------------------------

    public int CameraX => _view.CameraX;
    public int CameraY => _view.CameraY;

    /// <summary>On the floor shown, and standing inside the field area.</summary>
    public bool CombatantInView(int i)
    {
        var c = Tactics!.Battle[i];
        if (c.Floor != Tactics.Battle.FloorShown)
            return false;
        (int x, int y) = _view.ToScreen(c.Position.X, c.Position.Y);
        return x >= BattlefieldView.Left && x < Canvas.Width && y >= 0 && y < BattlefieldView.Height;
    }

    /// <summary>
    /// The screen slot that shows a map cell (column × 256 + row); a cell out of view keeps a
    /// number of its own past the slots.
    /// </summary>
    public int ScreenTileOf(int cell)
    {
        int row = cell % 256 - _view.CentreRow + 7;
        int column = cell / 256 - _view.CentreColumn - row / 2 + 8;
        return row is >= 0 and < BattlefieldView.Rows && column is >= 0 and < BattlefieldView.Columns
            ? row * BattlefieldView.Columns + column
            : BattlefieldDirtyBoxes.Slots + cell;
    }

    public void Sound(int n)
    {
        if (!_ui.Options.SoundEffects)
            return;
        _ui.SoundLog?.Invoke($"sound {n}");
        _ui.Audio.PlaySound(n);
    }

    /// <summary>A text of the executable's data segment.</summary>
    public void Message(int text, int ticks) => Say(_assets.Executable.String(text), ticks);

    /// <summary>A text of the executable's far data.</summary>
    public void FarMessage(int text, int ticks) => Say(_screens.FarText(text), ticks);

    /// <summary>A text about a member: the member's name leads it.</summary>
    public void Message(int text, int ticks, int member)
        => Say((Tactics!.Battle[member].Member?.Name ?? "") + " " + _assets.Executable.String(text), ticks);

    public void MemberMessage(int member, string text, int color)
        => new MessageBox(_ui).Show((Tactics!.Battle[member].Member?.Name ?? "") + ": " + text);

    /// <summary>The panel is drawn whole, so a changed row asks for the next frame.</summary>
    public void RowChanged(int member) => _redraw = true;

    /// <summary>The field is drawn whole, so a changed map asks for the next frame.</summary>
    public void MapChanged() => _redraw = true;

    /// <summary>A varying furniture piece takes its variant from the tile sets.</summary>
    public FurnitureShape VaryFurniture(int tile, string set, int record)
        => _tiles?.Vary(_assets.TileSets, set, tile, record) is { } varied
            ? new FurnitureShape(varied.Footprint, varied.Height, varied.BoxX, varied.BoxY)
            : null!;

    /// <summary>
    /// The loot goes to the game's loot screen, which shares it out into the members' packs: the
    /// fighters hand their packs over first and take them back after, so the end of the battle
    /// does not write the old packs over what was taken.
    /// </summary>
    public void OpenLoot(int member, List<ItemStack> list, Money money)
    {
        Tactics!.MembersFromCombat();
        _screens.TakeLoot(list, money);
        Tactics.MembersBackToCombat();
    }

    /// <summary>Centres the field on a combatant.</summary>
    public void Recentre(int who)
    {
        var at = Tactics!.Battle[who].Position;
        (_view.CentreColumn, _view.CentreRow) = (at.X / 32, at.Y / 16);
    }

    /// <summary>At the start the field is centred on the active member unless it already stands in view.</summary>
    public void SetUpScreenPlaces()
    {
        if (!CombatantInView(Tactics!.Battle.ActiveMember))
            Recentre(Tactics.Battle.ActiveMember);
    }

    /// <summary>Recentres when the member has walked near the edge of the field area; true when it did.</summary>
    public bool KeepInView(int who)
    {
        var c = Tactics!.Battle[who];
        (int x, int y) = _view.ToScreen(c.Position.X, c.Position.Y);
        if (x >= BattlefieldView.Left + 40 && x < Canvas.Width - 40 && y >= 30 && y < BattlefieldView.Height - 20)
            return false;
        Recentre(who);
        return true;
    }
}
