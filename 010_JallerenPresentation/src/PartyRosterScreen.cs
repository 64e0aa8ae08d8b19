using Jalleren.Content;
using Jalleren.Content.Formats.Characters;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Characters.Creation;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using CanvasType = Jalleren.Presentation.Graphics.Canvas;

namespace Jalleren.Presentation;

/// <summary>
/// The party roster and the select-a-member inn (seg023:332F and seg056:1F9B): the record
/// list with its add/remove toggles, the create and heraldry and picture and
/// colour-preview buttons. The piped create-or-edit run lives in
/// <see cref="CharacterCreationScreen"/>; see <see cref="InnRoster"/> for
/// the rules behind the buttons.
/// </summary>
public sealed class PartyRosterScreen
{
    /// <summary>The roster and inn button captions, their keys and their label rows.</summary>
    private static readonly (int Text, int Key, int Label)[] Commands =
    [
        (1, 11843, 48), (0, 7745, 63),
        (64, 9032, 78), (26, 8019, 93),
        (61, 561, 108), (62, 818, 123), (63, 1075, 138),
        (60, 283, 153)
    ];

    private const byte NameColor = 16, NameShadow = 17, Highlight = 18;
    private const int FirstFigureColor = 235; // (235-j)*3, manual seg056 2222:011C
    private const int BackLabelColor = 8;

    private readonly GameUi _ui;
    private readonly PartyPanel _panel;
    private readonly WorldData _world;
    private readonly CreationData _data;
    private GameState _state = null!;

    /// <summary>The table in force, already compacted (seg056 2222:03C7..0485).</summary>
    private static PartyMenuState Menu => CharacterCreationScreen.Shared;
    private CanvasType Screen => _ui.Canvas;
    private readonly CanvasType _back = new(new Screen());
    private readonly CanvasType _clean = new(new Screen());

    /// <summary>The creation images (CREATn.FIG and REST*.FIG) in picture order.</summary>
    private IReadOnlyList<string> _images = [];
    public PartyRosterScreen(GameUi ui, PartyPanel panel, WorldData world)
    {
        _ui = ui;
        _panel = panel;
        _world = world;
        _data = CreationDataDecoder.Decode(ui.Assets.Files.Read("DARKLAND.EXE"));
    }

    /// <summary>
    /// The opening-menu hot keys to mask while the screen runs
    /// (seg039:2F8A: F6 save and F7 load at screen entry), or null.
    /// </summary>
    public HotKeys? HotKeys { get; init; }

    /// <summary>
    /// RosterScreen and roster_screen_2 (seg017:0700 and seg056:1F9B): the
    /// roster and the inn use one shell and the inn's button rows are blank
    /// when the word is -1.
    /// </summary>
    /// <param name="callerWord">
    /// The word that opened this table: 1 from the opening menu (roster),
    /// 2 in the inn (roster_screen_2's word at ss:[0A54]).
    /// </param>
    public void Run(GameState state, int callerWord)
    {
        _state = state;
        // RosterScreen and roster_screen_2 each bracket the screen in showmouse and hidemouse
        // (null_ovr056_041E): the keys/click handler reads the mouse and must not swallow the
        // clicks of a panel running on the opposite side of their selection flags
        // (ItemMenu's 5BA0:01F5).
        using var selection = _ui.UseSelectionList(() => true);
        var redraw = _ui.Redraw;
        // Save and load are set to 2 only for the duration of the screen; the finally block puts
        // them back to 1.
        SetSaveAndLoad(2);
        try
        {
            _images = CharacterCreationScreen.FigureImages(_ui.Assets.Files);
            LoadPictures();
            Redraw(callerWord);
            // A leave-and-return rebuilds the image table (seg056:02C4) and restarts the
            // screen (seg040:0BE9); Masquerade (seg026:19B2) edits the table while it runs.
            _ui.Redraw = () => { LoadPictures(); Redraw(0); };
            // seg003:16BE: seg040's type-5 keys/click handler (keyboard and mouse).
            ScreenDrawing.WaitForRelease(_ui);
            while (true)
            {
                var key = 0;
                var frame = _ui.PollFrame();
                if (frame is { IsLeftClick: true } press)
                    key = Click(press.X, press.Y);
                else if (frame is { IsKey: true } again)
                    key = again.Key;
                // 283 and the two Return codes leave at once, before Handle sees them; any other
                // key whose Handle result comes back as 283 also ends the screen.
                if (key is 283 or 4946 or 4978) return;
                if (key != 0 && Handle(key) == 283) return;
            }
        }
        finally
        {
            // This runs on every exit, including a QuitGameException from Alt+X, so the caller's
            // Redraw hook and the save and load items (back to 1) are always restored.
            _ui.Redraw = redraw; SetSaveAndLoad(1);
            // Waiting for the release and dropping pending left releases keeps the click that
            // closed the screen from reaching whatever runs next.
            ScreenDrawing.WaitForRelease(_ui);
            _ui.TakeLeftReleases();
        }
    }

    /// <summary>
    /// seg039:2F8B and seg039:170F: sets the save and load items of the
    /// hot keys while the roster or the inn runs.
    /// </summary>
    private void SetSaveAndLoad(int flag)
    {
        if (HotKeys is { } hk) { hk.SaveGameItem = flag; hk.LoadGameItem = flag; }
    }
    /// <summary>seg003's key switch (seg024:0848+key/2, jumps at seg056:0331):</summary>
    private int Click(int x, int y)
    {
        // The button column is x 71..199, y 46..164. Each 15-pixel band is one Commands entry, so
        // y = 60 gives row 1, the add/remove key 7745. The guard keeps rows past the last entry
        // from indexing out of range.
        if (x > 70 && x < 200 && y > 45 && y < 165)
        {
            ScreenDrawing.WaitForRelease(_ui);
            var row = (y - 45) / 15;
            return row < Commands.Length ? Commands[row].Key : 0;
        }
        if (x > 197 && x < 312 && y > 20 && y < 180)
        {
            ScreenDrawing.WaitForRelease(_ui);
            // Name rows are 8 pixels high from y = 20, so y = 50 selects row 3. A row beyond the
            // menu's count is ignored.
            var list = (y - 20) / 8;
            if (Menu.Count > list) // seg056:0483: ax = 198/113 (box at (197,22))
            {
                // The old highlight has to be cleared before Selected changes, because its box is
                // found from Selected.
                Screen.Recolor(198, Menu.Selected * 8 + 22, 113, 8, Highlight, NameColor);
                Menu.Selected = list;
                Screen.Recolor(198, list * 8 + 22, 113, 8, NameColor, Highlight);
                if (FixedPreview) ShowPreview();
            }
        }

        return 0;
    }

    /// <returns>The new result word.</returns>
    private int Handle(int key)
    {
        switch (key)
        {
            case 18432 or 19200 or 19712: return Arrow(true);
            case 20480: return Arrow(false);
            case 4946 or 4978: return 283; // Return
            case 7745 or 7777: return AddOrRemove(key);
            case 11843 or 11875: return CreateCharacter(key);
            case 9032 or 9064: return Heraldry();
            case 8019 or 8051: return SelectImage();
            case 0x0231 or 0x4F31: return Colour(1);
            case 0x0332 or 0x5032: return Colour(2);
            case 0x0433 or 0x5133: return Colour(3);
            case 4096: // Alt+X: the restart button's Quit to DOS (seg040:74F0)
                // The save and load items go back to 1 before the question is asked. If the player
                // refuses, they stay at 1 for the rest of the run.
                SetSaveAndLoad(1);
                if (new MessageBox(_ui).Ask("Quit to DOS?"))
                    throw new QuitGameException();
                return 0;
            // Unmatched keys are folded into a 16-bit word. For example, 100 - 4096 wraps to
            // 61540, while key 4379 gives exactly 283 and so ends the screen in Run.
            default: return unchecked((ushort)(key < 4946 ? key - 4096
                : key < 9032 ? key - 8051
                : key < 19200 ? key - 18432
                : key - 20787));
        }
    }

    /// <summary>
    /// The arrow keys (seg056:05DD for up and :063D for down): move the
    /// highlight to the next record and show its figure.
    /// </summary>
    private int Arrow(bool up)
    {
        // Unhighlight before the move and rehighlight after; both boxes sit 2 pixels above their
        // text row (24 + 8 * row).
        Screen.Recolor(198, Menu.Selected * 8 + 22, 113, 8, Highlight, NameColor);
        if (up) InnRoster.SelectPrevious(Menu);
        else InnRoster.SelectNext(Menu);
        Screen.Recolor(198, 8 * Menu.Selected + 22, 113, 8, NameColor, Highlight);
        CopyBack(70, 165, 35, 35);
        if (FixedPreview)
        {
            ShowPreview();
            return 0;
        }

        // The selected row only counts as in range while it indexes the loaded image list.
        var inRange = Menu.Selected >= 0 && Menu.Selected < _images.Count;
        // A negative slot hands the selected index back as the result word, and nothing is drawn.
        if (InnRoster.FigureSlot(_state, Menu, inRange) < 0)
            return Menu.Selected;
        if (!inRange)
        {
            // Without the behaviour flag, a row with no image ends the program as a missing file.
            // With the flag, the arrow simply draws nothing.
            if (!_state.Behaviour.FixRosterMissingFigure)
                throw ProgramExitException.FileNotFound("pics\\small.pic"); // seg056:02EB..0302: the missing SMALL
            return 0;
        }
        ApplyFigureColours();
        // Moving up draws at (12,164) and moving down at (70,165); only the 35x35 area at (70,165)
        // was cleared beforehand.
        DrawFigure(_images[Menu.Selected], up ? 12 : 70, up ? 164 : 165);
        return 0;
    }
    /// <summary>
    /// The roster's add/remove button raising a7745 (seg056:0412); the inn's
    /// seg056:1FBC. seg040:36F6 (the add/remove path) ignores that word.
    /// </summary>
    private int AddOrRemove(int key)
    {
        // With an empty menu none of the buttons do anything, and nothing is pressed or drawn.
        if (Menu.Count <= 0) return 0;
        PressButton(59, 63, text: 0);
        var (change, slot) = InnRoster.AddOrRemove(_state, Menu, _images);
        switch (change)
        {
            case InnRosterChange.NothingToRemove:
                // Nothing changed, so only the pressed button is restored and the name list is
                // left as it is.
                CopyBack(67, 59, 130, 14); // the button disarmed (null_ovr077_04A8)
                return 0;
            case InnRosterChange.Removed:
                _panel.DrawRow(Screen, _state.Party, slot);
                if (FixedPreview) ShowPreview();
                break;
            case InnRosterChange.Added:
                var added = _state.Party.Slot(slot);
                _panel.SetShieldPicture(slot, added, added.ShieldLetter);
                if (FixedPreview) ShowPreview();
                else // the selected record's figure; the preview keeps its own (seg040:36BD)
                {
                    ApplyFigureColours();
                    CopyBack(70, 165, 35, 36);
                    if (_images.Count > 0) DrawFigure(_images[0], 70, 165);
                }
                // The frame is drawn before the row so that the row's text and shield end up on
                // top of it.
                PartyPanel.DrawFrame(Screen, _ui.Assets.CommonSprites, slot, _ui.PanelSelection[slot]);
                _panel.DrawRow(Screen, _state.Party, slot);
                break;
        }
        CopyBack(67, 59, 130, 14);
        DrawList(Screen, key);
        return 0;
    }

    /// <summary>
    /// null_ovr056_0C0A: run the character generator (the piped setup back
    /// end); the response list (seg040:3A4D) appends the selected ID. Edit is
    /// show_character (seg056:0C88) and has no caller.
    /// </summary>
    private int CreateCharacter(int key)
    {
        PressButton(44, 49, text: 1);
        var creation = new CharacterCreation(_data.Tables, _world.ItemDefinitions, _state.Random,
            _state.Party.Seed, _state.ClockSeed ?? (() => 0u)) { RecordBufferWord = CharacterCreationScreen.RecordBuffer };
        var character = new CharacterGeneratorScreen(_ui, _data, _world, creation).Run();
        if (character is not null) InnRoster.AddNew(_state, character);
        // The generator draws over the whole screen, so the background and palette must be
        // reloaded before Redraw.
        LoadPictures(); // the inn and the roster own different image lists (seg056:02C4)
        Redraw(key);
        return 0;
    }

    /// <summary>The heraldry button (null_ovr056_0C60; the shield in the panel).</summary>
    private int Heraldry()
    {
        if (Menu.Count <= 0) return 0;
        PressButton(74, 78, text: 64);
        var slot = InnRoster.NextShield(_state, Menu);
        // A negative slot means no shield changed, and only the button is restored.
        if (slot >= 0)
        {
            var changed = _state.Party.Slot(slot);
            _panel.SetShieldPicture(slot, changed, changed.ShieldLetter);
            _panel.DrawRow(Screen, _state.Party, slot);
        }
        CopyBack(67, 74, 130, 14);
        return 0;
    }

    /// <summary>The picture button (null_ovr056_0CB6): cycle the figure image.</summary>
    private int SelectImage()
    {
        if (Menu.Count <= 0) return 0;
        PressButton(89, 93, text: 26);
        if (InnRoster.NextImage(_state, Menu, _images) >= 0)
        {
            if (FixedPreview) ShowPreview();
            else
            {
                CopyBack(70, 165, 35, 36);
                DrawFigure(_images[Menu.Image], 70, 165);
            }
        }
        CopyBack(67, 89, 130, 14);
        return 0;
    }
    /// <summary>The colour buttons (null_ovr056_0D70/0E1A/0EB8; seg056:04C7).</summary>
    private int Colour(int key)
    {
        if (Menu.Count <= 0) return 0;
        // The current DAC colours are read back into the palette first, so the cycle starts from
        // what is on screen.
        ReadFigureColours();
        if (InnRoster.CycleColour(_state, Menu, key) < 0) return Menu.Selected;
        ApplyFigureColours();
        if (FixedPreview) ShowPreview();
        return 0;
    }
    /// <summary>common/cretscr3 with its palette; the roster and the inn share it.</summary>
    private void LoadPictures()
    {
        var cretscr3 = _ui.Assets.Picture("cretscr3");
        _back.DrawPicture(cretscr3);
        _clean.DrawPicture(cretscr3);
        Screen.UsePalette(cretscr3);
    }
    private void Redraw(int callerWord)
    {
        // The roster part of this picture (seg017:0711..0EE5); its inn
        // counterpart is seg056:20CE, which adds "To Inn:" and draws nothing
        // after the list (seg056:241D).
        foreach (var (text, _, label) in Commands)
            _ui.Text.DrawCoded(_back, 72, label, _data.Texts[text], BackLabelColor);
        // The list is drawn into the back buffer so that later CopyBack and Restore calls bring
        // back the names too. After that the whole buffer goes to the screen, and only then are
        // the panel rows for present members drawn over it.
        DrawList(_back, callerWord);
        Screen.Draw(_back.Screen.Pixels, 320, 200, 0, 0);
        for (var member = 0; member < 5; member++)
            if (_state.Party.Slot(member).IsPresent)
            {
                PartyPanel.DrawFrame(Screen, _ui.Assets.CommonSprites, member, _ui.PanelSelection[member]);
                _panel.DrawRow(Screen, _state.Party, member);
            }
        if (FixedPreview)
        {
            // The back buffer has just covered the old preview, so restoring its recorded area
            // would copy stale size data.
            _preview = null; // the drawing that would have been undone is gone
            ShowPreview();
        }
    }

    /// <summary>
    /// seg056:02DF..03A8: each record, "+" in front of a marked one.
    /// </summary>
    private void DrawList(CanvasType on, int callerWord)
    {
        foreach (var row in InnRoster.List(_state, Menu, callerWord))
        {
            var y = 24 + row.Row * 8;
            // Each row strip is restored from the bare picture before its text is drawn, so
            // redrawing a list never piles text on text.
            on.Restore(_clean.Save(197, y, 115, 8));
            if (row.Marked)
            {
                _ui.Text.Draw(on, 200, y, "+", NameShadow);
                _ui.Text.Draw(on, 199, y - 1, "+", NameColor);
            }
            // Shadow one pixel right and down, then the name in its own colour on top.
            _ui.Text.Draw(on, 208, y - 1, row.Record.Name, NameShadow);
            _ui.Text.Draw(on, 207, y - 2, row.Record.Name, NameColor);
        }
        on.Recolor(198, Menu.Selected * 8 + 22, 113, 8, NameColor, Highlight);
    }

    /// <summary>
    /// A roster button being pressed: buttnCR2 (frame 5 of buttons.mse) in
    /// the panel, the caption in black for as long as the exit test
    /// (keyMouseButt, seg040:3F5D) runs; overwriting redraws the button.
    /// </summary>
    private void PressButton(int y, int labelY, int text)
    {
        Screen.Draw(_ui.Assets.Picture("buttnCR2").Image, 67, y);
        _ui.Text.DrawCoded(Screen, 74, labelY, _data.Texts[text], BackLabelColor);
        _ui.PresentPressedButton();
    }
    private void CopyBack(int x, int y, int width, int height)
    {
        Screen.Restore(_back.Save(x, y, width, height));
    }

    /// <summary>The FixRosterFigurePreview edit ("Draw selected figure at close").</summary>
    private bool FixedPreview => _state.Behaviour.FixRosterFigurePreview;

    /// <summary>
    /// The one preview record (saved only on this edit, across runs of the
    /// screen: modDat_griz's preview_x/preview_y globals).
    /// </summary>
    private (int X, int Y)? _preview;

    private void ShowPreview()
    {
        if (_preview is { } size)
        {
            // The last preview is undone using the size of the image that was drawn, before
            // anything else is decided. The early returns below therefore still clear it.
            CopyBack(12, 164, size.X, size.Y);
            _preview = null;
        }
        if (_state.Party.Slot(4).IsPresent) return;
        var slot = InnRoster.PreviewSlotOfRow(_state, Menu);
        if (slot < 0) return;
        var member = _state.Party.Slot(slot);
        var picture = member.Image + "small";
        if (!_ui.Assets.PictureExists(picture)) return;
        // The member's own palette is loaded into the shared colours and then pushed into entries
        // 235..242.
        Menu.Colours.Load(member.ImagePalette);
        ApplyFigureColours();
        var image = _ui.Assets.Picture(picture).Image;
        Screen.Draw(image, 12, 164, transparent: true);
        _preview = (image.Width, image.Height);
    }
    private void DrawFigure(string code, int x, int y)
    {
        var name = code + "small";
        if (_ui.Assets.PictureExists(name))
            Screen.Draw(_ui.Assets.Picture(name).Image, x, y, transparent: true);
    }

    /// <summary>eight_text_colors: (235-j)*3 from the character's figure colours.</summary>
    private void ApplyFigureColours()
    {
        // Eight colours, three bytes each: palette bytes 0..23 go to entries 235..242.
        var palette = Menu.Colours.Palette;
        for (var i = 0; i < 8; i++)
            Screen.SetColor(FirstFigureColor + i, new(
                Vga(palette[3 * i]), Vga(palette[3 * i + 1]), Vga(palette[3 * i + 2])));
    }

    /// <summary>Edit_figure_colours (seg057:3456): set_colors reads the DAC.</summary>
    private void ReadFigureColours()
    {
        var palette = Menu.Colours.Palette;
        for (var i = 0; i < 8; i++)
        {
            var rgb = Screen.Screen.Palette[FirstFigureColor + i];
            // 8-bit channels become 6-bit DAC values, so 255 reads back as 63 and Vga(63) gives
            // 255 again.
            palette[3 * i] = (byte)((rgb >> 16 & 0xFF) >> 2);
            palette[3 * i + 1] = (byte)((rgb >> 8 & 0xFF) >> 2);
            palette[3 * i + 2] = (byte)((rgb & 0xFF) >> 2);
        }
    }
    /// <summary>Hex_to_color: 0..63 to 0..255 (VGA 6-bit DAC).</summary>
    private static byte Vga(byte v) => (byte)((v & 0x3F) << 2 | (v & 0x3F) >> 4);
}
