/*
 * Runs the interactive character-creation screen. It first builds a stand-alone sheet GameState
 * and a CreationRoster, seeded either from the ready-made party or from the DEFAULT save. It then
 * loops on player actions until Escape or 'r' returns null, or 'b' turns the roster into a new
 * GameState. Mouse clicks are mapped to the same key codes as the keyboard, so one switch handles
 * both. Each command draws its pressed button, changes the roster, then redraws only the affected
 * list, party row, frame or figure by copying regions back from the off-screen canvas that DrawAll
 * fills. The static Shared and RecordBuffer outlive instances and are reset only by ProgramStart.
 */
using Jalleren.Content;
using Jalleren.Content.Formats.Characters;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Characters.Creation;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.Rules;
using Jalleren.Core.World;
using Jalleren.Persistence;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using Jalleren.Simulation;
using System.Runtime.InteropServices;

namespace Jalleren.Presentation;

/// <summary>
/// seed is called once per Run for the run seed and is also handed to CharacterCreation and
/// NewParty; partyTicks, when supplied, replaces the party seed derived from the run seed.
/// </summary>
public sealed class CharacterCreationScreen(
    GameUi ui, WorldData world, Func<uint> seed, Func<ushort>? partyTicks = null)
{
    /// <summary>
    /// Packed word that DrawList rebuilds from the latest roster character and that Run passes to
    /// the creation rules before each new character is generated.
    /// </summary>
    internal static int RecordBuffer { get; private set; }

    /// <summary>
    /// Forwarded to the CharacterCreation built in Run.
    /// </summary>
    public Action<string>? MadeUpName { get; init; }

    /// Program_start's startup roster state.
    internal static PartyMenuState Shared { get; private set; } = new();

    private const byte LabelColor = 8;
    private const byte NameColor = 16;
    /// <summary>
    /// Palette indices for name text. Recolor swaps NameColor and SelectedName pixels to move the
    /// highlight without redrawing the text.
    /// </summary>
    private const byte NameShadow = 17;
    private const byte SelectedName = 18;

    /// <summary>
    /// Each entry holds an index into _data.Texts, the key the button stands for, and the label's
    /// baseline Y. Rows are 15 pixels apart from 28, which Click relies on when it computes (y -
    /// 25) / 15. Clicking the last entry is reported as Escape.
    /// </summary>
    private static readonly (int Text, char Command, int Y)[] Commands =
    [
        (1, 'c', 28), (0, 'a', 43), (64, 'h', 58), (26, 's', 73),
        (61, '1', 88), (62, '2', 103), (63, '3', 118),
        (3, 'd', 133), (19, 'k', 148), (4, 'b', 163), (5, 'r', 178),
    ];
    /// <summary>
    /// Holds the background picture with the button labels drawn on it; CopyBack restores screen
    /// regions from it, so DrawAll must run before any partial redraw.
    /// </summary>
    private readonly Canvas _back = new(new());
    private readonly GameUi _ui = ui;
    private readonly WorldData _world = world;
    private readonly Func<uint> _seed = seed;
    private readonly Func<ushort>? _partyTicks = partyTicks;
    /// <summary>
    /// Creation tables, texts and slot palettes are decoded from an executable file in the assets
    /// each time a screen is constructed.
    /// </summary>
    private readonly CreationData _data =
        CreationDataDecoder.Decode(ui.Assets.Files.Read("DARKLAND.EXE"));
    private readonly PartyPanel _panel = new(ui.Assets);
    private readonly IReadOnlyList<string> _images = FigureImages(ui.Assets.Files);
    private const int FirstFigureColor = 235;

    /// <summary>
    /// _roster and _sheetState are assigned only in Run, so the drawing and click methods are valid
    /// only after Run has started.
    /// </summary>
    private CreationRoster _roster = null!;
    /// One shared HP/SP sheet, built on first open.
    private CharacterSheetScreen? _sheet;
    private GameState _sheetState = null!;
    /// <summary>
    /// Leader slot carried between character-sheet openings and passed to ToParty when the party is
    /// built.
    /// </summary>
    private int _leader;

    /// <summary>
    /// Resets the static roster-menu state and the record word.
    /// </summary>
    public static void ProgramStart()
    {
        Shared = new();
        RecordBuffer = 0;
    }

    /// <summary>
    /// Collects the three-character prefix of each matching file in PICS, in mask order, so
    /// "F03STAT.PIC" yields "F03". If no file matches, the list falls back to ["F01"], so
    /// _images[0] and the wrap in NextImage always have an entry.
    /// </summary>
    internal static IReadOnlyList<string> FigureImages(GameFiles files)
    {
        List<string> names = [];
        foreach (string mask in new[] { "F??STAT.PIC", "A??STAT.PIC", "C??STAT.PIC" })
        {
            names.AddRange(files.List("PICS", mask).Select(
                name => name[..3].ToUpperInvariant()));
        }
        return names.Count > 0 ? names : ["F01"];
    }

    private Canvas Screen => ui.Canvas;

    /// <summary>
    /// Without SAVES/DEFAULT, returns the ready-made members with their own images plus an empty
    /// fifth slot image. Otherwise it reads five 4-byte image names from the save, converting each
    /// byte to a char. It also reads up to as many character records as there are ready-made
    /// members, and each record takes its image and palette from the ready-made member at the same
    /// index.
    /// </summary>
    private (List<Character> Members, string[] SlotImages) ReadyMade(int partySeed)
    {
        IReadOnlyList<Character> readyMade = DefaultParty.Create(partySeed).Members;
        if (!ui.Assets.Files.Exists("SAVES/DEFAULT"))
            return (readyMade.ToList(),
                [.. readyMade.Select(m => m.Image), string.Empty]);

        SaveFile save = SaveFile.Parse(ui.Assets.Files.Read("SAVES/DEFAULT"));
        string[] images = Enumerable.Range(0, 5)
            .Select(k => new string([.. save.Images.AsSpan(k * 4, 4)
                .ToArray().Select(b => (char)b)]))
            .ToArray();
        List<Character> records = [];
        foreach (byte[] bytes in save.Characters.Take(readyMade.Count))
        {
            Character roster = CharacterRecords.Read(bytes);
            roster.Image = readyMade[records.Count].Image;
            roster.ImagePalette = readyMade[records.Count].ImagePalette;
            records.Add(roster);
        }
        return (records, images);
    }

    /// <summary>
    /// Waits for the button release and drains pending left releases, so the click that ends this
    /// screen is not seen by the next one.
    /// </summary>
    private T Leave<T>(T result) where T : class
    {
        ScreenDrawing.WaitForRelease(ui);
        ui.TakeLeftReleases();
        return result;
    }
    public GameState? Run()
    {
        uint runSeed = _seed();
        // A party seed from partyTicks takes priority; otherwise it is derived from the run seed.
        int partySeed = _partyTicks?.Invoke() ?? NewGame.PartySeed(runSeed);
        MscRandom random = new(runSeed);
        // startUpCity is below 90. It becomes the sheet state's current location and the
        // RosterLocation of each generated character.
        int startUpCity = random.Below(90);

        // SR.1595 starts Music_Load(20 + 0) after Program_start.
        ui.PlayMusic(20);

        // Clamps a stored image index left over from a longer image list.
        if (Shared.Image >= _images.Count) Shared.Image = 0;
        var (readyMade, slotImages) = ReadyMade(partySeed);
        // The sheet state must exist before the roster, which takes its Item from it.
        _sheetState = SheetState(ui, _world, random, startUpCity);
        _roster = new CreationRoster(
            readyMade, _data.SlotPalettes, slotImages, _sheetState.Item);
        var creation = new CharacterCreation(
            _data.Tables, _world.ItemDefinitions, random, partySeed, _seed)
        { MadeUpName = MadeUpName };
        // Fills _back and the screen before the loop; every later partial redraw copies from it.
        DrawAll();
        using GameUi.SelectionListScope selectionList = _ui.UseSelectionList(() => true);

        while (true)
        {
            int key;
            PlayerAction action = _ui.WaitForAction();
            key = action.IsLeftClick
                ? Click(action.X, action.Y) : action.Key;
            // Zero comes from clicks that only moved the selection, opened a sheet or hit nothing.
            if (key == 0) continue;
            if (key == Keys.Escape || Keys.IsLetter(key, 'r'))
                return Leave<GameState?>(null);
            if (key == Keys.AltQ) throw new QuitGameException();
            char letter = char.ToLowerInvariant(Keys.CharacterOf(key));
            // Only Down moves forward; Up, Left and Right all move back one row, wrapping at both
            // ends.
            if (key is Keys.Up or Keys.Left or Keys.Right or Keys.Down)
            {
                Select(Shared.Selected + (key == Keys.Down ? 1 : -1), wrap: true);
                continue;
            }
            switch (letter)
            {
                case 'c':
                    Press('c', () =>
                    {
                        // The generator draws over the whole screen, so DrawAll follows.
                        creation.RecordBufferWord = RecordBuffer;
                        Character? made = new CharacterGeneratorScreen(
                            ui, _data, _world, creation).Run();
                        if (made is null) return;
                        made.RosterLocation = startUpCity;
                        _roster.Add(made);
                    });
                    DrawAll();
                    break;
                case 'a':
                    if (_roster.Characters.Count > 0)
                    {
                        // If the action does not run or AddToParty fails, slot stays -1 and the
                        // row and frame redraws do nothing.
                        int slot = -1;
                        Press('a', () =>
                        {
                            slot = _roster.AddToParty(Shared.Selected, _images[0]);
                            if (slot >= 0 && _roster.Member(slot) is { } adding)
                                _panel.SetShieldPicture(slot, adding, 'A');
                        });
                        DrawFigure();
                        DrawPartyFrame(slot);
                        DrawPartyRow(slot);
                        DrawList();
                    }
                    break;
                case 'd':
                    if (_roster.Characters.Count > 0)
                    {
                        // The slot is captured before the drop so the freed party row can still be
                        // redrawn.
                        int slot = _roster.SlotOf(Shared.Selected, 4);
                        Press('d', () => _roster.DropFromParty(Shared.Selected));
                        DrawPartyRow(slot);
                        DrawList();
                    }
                    break;
                case 'h':
                    if (_roster.Characters.Count > 0)
                    {
                        int slot = _roster.SlotOf(Shared.Selected);
                        Press('h', () =>
                        {
                            if (_roster.NextShield(Shared.Selected) && slot >= 0
                                && _roster.Member(slot) is { } shielded)
                                _panel.SetShieldPicture(slot, shielded, shielded.ShieldLetter);
                        });
                        DrawPartyRow(slot);
                    }
                    break;
                case 's':
                    if (_roster.Characters.Count > 0)
                        Press('s', NextImage);
                    break;
                case '1' or '2' or '3':
                    if (_roster.Characters.Count > 0)
                        Colour(letter - '0');
                    break;
                case 'k':
                    if (_roster.Characters.Count > 0)
                    {
                        int slot = _roster.SlotOf(Shared.Selected);
                        Press('k', () => _roster.Kill(Shared.Selected));
                        DrawPartyRow(slot);
                        DrawList();
                    }
                    break;
                case 'b':
                    if (_roster.Characters.Count > 0)
                    {
                        // When ToParty yields no party, the button is only pressed and released.
                        if (_roster.ToParty(partySeed, _leader) is { } party)
                        {
                            PressDown('b');
                            GameState game = NewParty.Create(
                                _world, runSeed, party, random, _seed);
                            // The roster is copied into the new game before the sheet's events and
                            // locations carry over.
                            _roster.CopyTo(game.Roster, game.Party);
                            CarryOverSheetWorld(_sheetState, game);
                            return Leave(game);
                        }
                        Press('b', () => { });
                    }
                    break;
            }
        }
    }

    /// <summary>
    /// Command column: x 71..199 and y 26..204, for example y = 60 gives row 2, 'h'. Row 11 yields
    /// 0 and row 10 yields Escape. Name list: x 198..311, row = (y - 20) / 8, so y = 45 selects row
    /// 3 if it exists. Clicks with x below 60 open the sheet for slot y / 40, for example y = 90
    /// opens slot 2.
    /// </summary>
    private int Click(int x, int y)
    {
        if (x is > 70 and < 200 && y is > 25 and < 205)
        {
            int row = (y - 25) / 15;
            if (row >= Commands.Length) return 0;
            return row == Commands.Length - 1 ? Keys.Escape
                : Keys.ForCharacter(Commands[row].Command);
        }
        if (x is > 197 and < 312 && y is > 20 and < 180)
        {
            if (_roster.Characters.Count > (y - 20) / 8) Select((y - 20) / 8, wrap: false);
            return 0;
        }
        if (x < 60) MemberSheet(y / 40);
        return 0;
    }

    /// <summary>
    /// Empty or out-of-range slots are ignored. The sheet screen is built once, with PartySize 0
    /// and saint prayers made against _sheetState outside battle. A fresh panel party carrying the
    /// current leader is placed in the sheet state, and any leader change made on the sheet is read
    /// back.
    /// </summary>
    private void MemberSheet(int slot)
    {
        if (slot >= 5 || _roster.Member(slot) is null) return;
        if (_sheet is null)
        {
            IReadOnlyList<Core.Items.Formula> book =
                FormulaBook.Load(_ui.Assets.Files, _world);
            _sheet = new CharacterSheetScreen(_ui, _panel, book,
                [.. _world.Items.Saints.Select(s => s.FullName)],
                new AlchemyScreen(_ui, _panel, book))
            { PartySize = () => 0,
              ShowSaint = (member, saint) => new SaintPrayerScreen(_ui, _panel)
              {
                  InBattle = () => false,
              }.Pray(_sheetState, member, saint, default, SaintEffects.Instance) };
        }
        Party sheetParty = PanelParty();
        sheetParty.LeaderIndex = _leader;
        _sheetState.Party = sheetParty;
        _sheet.Show(_sheetState, slot);
        _leader = sheetParty.LeaderIndex;
        DrawAll();
        // MCharSheet.135 leaves the selected row's palette in the buttons.
        Shared.Colours.Load(_roster.SlotPalettes[slot]);
        ApplyFigureColours();
        ScreenDrawing.WaitForRelease(_ui);
    }

    /// <summary>
    /// Builds a game state on the start-up date and city, with every location created and the city
    /// loaded, so sheets work before a real game exists.
    /// </summary>
    public static GameState SheetState(GameUi ui, WorldData world, IRandomSource random, int startUpCity)
    {
        GameState state = new(random)
        {
            Data = world,
            CurrentLocation = startUpCity,
            Date = NewGame.StartUpDate,
            Messages = new SideWindowMessages(ui),
        };
        state.Locations.AddRange(world.CreateLocations());
        state.City = world.LoadCity(startUpCity);
        return state;
    }

    /// SR.1689 reads NewGame, City_Num, Party1, all 500 Curr_Events slots, and
    /// the Locations bytes from the same new-party save. The Party1 member
    /// pointer is not copied; the new party does not enter another city here.
    public static void CarryOverSheetWorld(GameState sheet, GameState game)
    {
        // Events are copied slot by slot into the new game. Locations are replaced only when both
        // lists have the same count; otherwise the game's own list is kept.
        foreach ((int slot, TimedEvent timed) in sheet.Events.All())
            game.Events.Put(slot, timed);
        if (sheet.Locations.Count == game.Locations.Count)
        {
            game.Locations.Clear();
            game.Locations.AddRange(sheet.Locations);
        }
    }

    /// <summary>
    /// Un-highlights the old row and highlights the new one at y = row * 8 + 22. With wrap, -1
    /// becomes the last row and a row past the end becomes 0. Without wrap, the row is used as
    /// given, so the caller must bound it.
    /// </summary>
    private void Select(int row, bool wrap)
    {
        int rows = _roster.Characters.Count;
        Screen.Recolor(198, Shared.Selected * 8 + 22, 113, 8, SelectedName, NameColor);
        Shared.Selected = wrap
            ? (row < 0 ? rows - 1 : row >= rows ? 0 : row)
            : row;
        Screen.Recolor(198, Shared.Selected * 8 + 22, 113, 8, NameColor, SelectedName);
        if (wrap) DrawFigure();
    }

    /// <summary>
    /// Draws the pressed button, runs the action, then restores the button area from _back to show
    /// it released.
    /// </summary>
    private void Press(char key, Action action)
    {
        int y = PressDown(key);
        action();
        CopyBack(67, y, 130, 14);
    }

    private int PressDown(char key)
    {
        var command = Array.Find(Commands, c => c.Command == key);
        // The pressed-button image sits 4 pixels above the label baseline.
        int y = command.Y - 4;
        Screen.Draw(_ui.Assets.Picture("buttnCR2").Image, 67, y);
        _ui.Text.DrawCoded(Screen, 74, command.Y, _data.Texts[command.Text], 8);
        _ui.PresentPressedButton();
        return y;
    }

    /// <summary>
    /// Only characters in a party slot change figure; the image index wraps to 0 past the last
    /// image.
    /// </summary>
    private void NextImage()
    {
        if (_roster.SlotOf(Shared.Selected) < 0) return;
        if (++Shared.Image >= _images.Count) Shared.Image = 0;
        _roster.SetImage(Shared.Selected, _images[Shared.Image]);
        DrawFigure();
    }

    /// <summary>
    /// Keys 1 to 3 cycle that colour group of the selected party member's figure, then push the
    /// result to the screen palette.
    /// </summary>
    private void Colour(int key)
    {
        int slot = _roster.SlotOf(Shared.Selected);
        if (slot < 0 || _roster.Member(slot) is not { } member) return;
        Shared.Colours.Cycle(key, member.Image, member.ImagePalette);
        ApplyFigureColours();
    }

    private void CopyBack(int x, int y, int width, int height) =>
        Screen.Restore(_back.Save(x, y, width, height));

    private void DrawAll()
    {
        Pic screen = _ui.Assets.Picture("cretscrn");
        _back.DrawPicture(screen, 0, 0);
        Screen.UsePalette(screen);
        foreach ((int text, _, int y) in Commands)
            _ui.Text.DrawCoded(_back, 72, y, _data.Texts[text], LabelColor);
        // Copies the whole 320 by 200 background to the screen before the list and party rows are
        // drawn over it.
        Screen.Draw(_back.Screen.Pixels, 320, 200, 0, 0);
        DrawList();
        for (int slot = 0; slot < 5; slot++)
            if (_roster.Member(slot) is not null)
            {
                DrawPartyFrame(slot);
                DrawPartyRow(slot);
            }
    }

    private void DrawList()
    {
        int rows = _roster.Characters.Count;
        if (rows > 0)
        {
            Character latest = _roster.Characters[^1];
            // Byte 127 of the original record supplies the high byte, or 0 when the record is
            // missing or shorter than 128 bytes. For example, 3 stacks and a byte of 2 give
            // 0x0203, which is 515.
            int asciiStacks = latest.OriginalRecord is { Length: > 127 }
                ? latest.OriginalRecord[127] : 0;
            RecordBuffer = (short)((byte)latest.Pack.Stacks | asciiStacks << 8);
        }
        // Clears the strip above the list so stale rows are not left behind after a removal.
        CopyBack(197, 20, 115, 20);
        for (int row = 0; row < rows; row++)
        {
            CopyBack(197, row * 8 + 24, 115, 16);
            // A "+" marks roster rows that are in the party.
            if (_roster.Slots.Contains(row))
            {
                _ui.Text.Draw(Screen, 199, row * 8 + 24, "+", NameShadow);
                _ui.Text.Draw(Screen, 198, row * 8 + 23, "+", NameColor);
            }
            _ui.Text.Draw(Screen, 205, row * 8 + 23, _roster.Characters[row].Name, NameShadow);
            _ui.Text.Draw(Screen, 204, row * 8 + 22, _roster.Characters[row].Name, NameColor);
        }
        // Make_Temp deletion can remove the highlighted below-party row.
        if (rows <= Shared.Selected) Shared.Selected = rows - 1;
        // SR.1584 returns before Staff_Show's row-0 cursor on an empty roster.
        if (rows == 0) Shared.Selected = -1;
        else if (Shared.Selected == -1) Shared.Selected = 0;
        // With the selection at -1, this recolours the strip at y 14.
        Screen.Recolor(198, Shared.Selected * 8 + 22, 113, 8, NameColor, SelectedName);
    }

    private void DrawPartyRow(int slot)
    {
        if (slot < 0) return;
        _panel.DrawRow(Screen, PanelParty(), slot);
    }

    private void DrawPartyFrame(int slot)
    {
        if (slot < 0) return;
        PartyPanel.DrawFrame(Screen, _ui.Assets.CommonSprites, slot,
            _ui.PanelSelection[slot]);
    }

    /// Creation has persistent roster entries, not the session's bounded Party.
    private Party PanelParty()
    {
        // Empty slots get Empty placeholders so member indices always equal slot numbers 0
        // to 4.
        Party party = new() { LeaderIndex = _leader };
        // Always five members, so panel indices match slot numbers.
        for (int slot = 0; slot < 5; slot++)
            party.Members.Add(_roster.Member(slot) ?? new() { Status =
                CharacterStatus.Empty });
        return party;
    }

    private void DrawFigure()
    {
        CopyBack(10, 165, 36, 36);
        // The figure box is cleared first, so a selection outside the party leaves it blank.
        int slot = _roster.SlotOf(Shared.Selected, 4);
        if (slot < 0 || _roster.Member(slot) is not { } member) return;
        Shared.Colours.Load(member.ImagePalette);
        ApplyFigureColours();
        // For example, image "F01" draws "F01small"; a missing picture leaves the box empty.
        string name = member.Image + "small";
        if (_ui.Assets.PictureExists(name))
            Screen.Draw(_ui.Assets.Picture(name).Image, 12, 164, true);
    }

    private void ApplyFigureColours()
    {
        // Writes eight colours, 235 to 242, from three bytes each of the shared palette.
        for (int slot = 0; slot < 8; ++slot)
            Screen.SetColor(FirstFigureColor + slot, new(
                Vga(Shared.Colours.Palette[slot * 3]),
                Vga(Shared.Colours.Palette[slot * 3 + 1]),
                Vga(Shared.Colours.Palette[slot * 3 + 2])));
    }

    /// <summary>
    /// Widens a 6-bit value to 8 bits by shifting left 2 and filling the low bits with the top two
    /// bits: 63 becomes 255, and 32 becomes 130.
    /// </summary>
    private static byte Vga(byte value) => (byte)((value & 63) << 2 | (value & 63) >> 4);
}
