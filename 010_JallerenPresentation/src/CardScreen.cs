using System.Globalization;
using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation.Commands;
using Jalleren.Presentation.Graphics;
using MenuBoxKind = Jalleren.Cards.PopupBox;

namespace Jalleren.Presentation;

// OVERVIEW §4.12.d, original: CARDS.PAS. The card text screen: a card's
// numbered <B> blocks drawn over the card picture in the right-hand window,
// with options the player may pick with the mouse (§3.1.a) or with a number
// or arrow key plus Return (§3.2.c). The party panel is shared chrome behind
// the window. Execution unwinds (CardPrototype.SwitchTo) when a block returns
// control, so every method returns normally and never needs the loop.
public sealed class CardScreen : ICardScreen
{
    // OVERVIEW §3.1.c, original: x := 959 div 16 = 59. Our column counts from
    // zero, so the text window starts at column 60 — DRAWPIC.PAS MOVE's x
    // argument of 60 where it clears the window.
    public const int WindowX = 60;

    // The text area: its left and top edge, its width and its height in pixels.
    private const int TextAreaX = 67;

    private const int TextAreaY = 6;
    private const int TextAreaWidth = 245;
    private const int TextAreaHeight = 188;

    // OVERVIEW §4.12.c: the text that contains the word "Now" is drawn "in
    // color 128". CARDDRAW.PAS NextLine's Now mode.
    private const byte OptionColor = 128;

    // No hint on screen.
    private const int NoHint = -10;

    // The lowest row and the rightmost column a popup may reach.
    private const int BoxBottom = 193;
    private const int BoxRight = 245;

    // The chance a hint gets when the pointer did not just enter its line.
    private const int CardCodeSegment = 7470;

    private readonly GameUi _ui;
    private readonly Func<CardContext> _context;
    private readonly PartyPanel _panel;
    private readonly Canvas _canvas;

    // OVERVIEW §3.7.c: what Redraw repaints. Pascal PictureName.
    private string _pictureName;

    // What every block of this card belongs to, and the picture to show on
    // top of it.
    private string _cardName;
    private MessageFile _messages;
    private string _mainPicture;

    private SavedScreen _picture; // the page under the window
    private byte _textColor; // picture byte for every '-' in the block
    private Mode _mode;
    private int _block; // what to repaint
    private IReadOnlyList<OptionState> _options;

    // The last block's own lines, for the shared chrome (see OptionLines).
    private List<OptionArea> _lastAreas;

    // Where that block's lines were set, for GreyThePicture's shading.
    private MessageBlock _lastBlock;
    private int _optionX;
    private int _optionWidth;

    private enum Mode
    {
        Text,
        Options,
        OptionsFaded,
    }

    // 38 against CARDS.PAS's FadeMeasure 10.
    public const int FadeMeasure = 38;

    public CardScreen(GameUi ui, Func<CardContext> context, PartyPanel panel)
    {
        _ui = ui; _context = context; _panel = panel;
        _canvas = _ui.Canvas;
        _pictureName = "";
        _cardName = "";
        _mainPicture = "";
        _block = -1;
        _options = [];
        _lastAreas = [];
    }

    public void Show(string cardName, string picture)
    {
        PartyQueries.CardRunQuery(_context().State);
        ShowCard(cardName, picture);
    }

    public void ShowWithTheLastPicture(string cardName) => Show(cardName, _mainPicture);

    // O1: each piece of work shows exactly one kind of feedback, and this one
    // had three layered on one another — a full-screen wipe-up of the new
    // picture (HoldScreen), then the card's own opening half of the wipe
    // again from the bottom of its frame (ShowPicture's term), then a third
    // wipe around the options (GreyThePicture's FadeMeasure loop) — with the
    // composing held back the whole time (H6). That is what read as the
    // screen "dragging up": not three jobs, one move done three times.
    // Off, the picture is simply there, which is how it read before H6.
    private void ShowCard(string cardName, string picture)
    {
        _cardName = cardName;
        if (!_ui.Options.CleanDrawing)
            _ui.HoldScreen();
        _messages = _ui.Assets.Messages(cardName);
        _block = -1;
        _mode = Mode.Text;
        _mainPicture = picture;
        ShowPicture(picture);
    }

    public void NameTheCard(string cardName, string? picture)
    {
        // Clean drawing means reload now. The alternative puts up a wipe
        // nobody asked for at a time when the screen should stop moving.
        if (_ui.Options.CleanDrawing)
        {
            ShowCard(cardName, picture ?? _mainPicture);
            return;
        }
        _cardName = cardName;
        if (picture is not null)
            _mainPicture = picture;
    }

    public void ReloadAfterBattle()
    {
        PartyQueries.CardRunQuery(_context().State);
        if (_cardName.Length is 0) return; // no card on screen – nothing to repaint
        _messages = _ui.Assets.Messages(_cardName);
        ShowPicture(_mainPicture.Length > 0 ? _mainPicture : _pictureName);
    }

    // Refresh in the card's own colours rather than the running game's,
    // e.g. after creation resets the palette for the next character.
    public void Reload()
    {
        PartyQueries.CardRunQuery(_context().State);
        ShowPicture(_pictureName);
    }

    // CARDDRAW.PAS MESSWIND.DrawPicture/Presentation. The picture without any
    // text: options go over it, and the next call draws it all over again
    // (on the page this holds).
    public void ShowPicture(string picture)
    {
        LoadTheNamedTexts();
        _pictureName = picture;
        // Pictures whose name starts with 'x' take text colour 15, others take 0. The same test
        // picks the fade shadow, the option recolouring and the popup text, so these four must
        // agree.
        _textColor = picture.StartsWith('x') ? (byte)15 : (byte)0;
        if (picture.Length > 0 && _ui.Assets.PictureExists(picture))
            _canvas.DrawPicture(_ui.Assets.Picture(picture), 0, 0, false);
        else
            _canvas.Fill(0, 0, 320, 200, 255);
        // CARDDRAW.PAS Presentation draws SIlly after the picture: the party
        // under the text window before text or options, so options.pas's
        // Redisplay picks it up as well.
        _panel.Draw(_canvas, _context().State.Party);
        // The page is saved after the picture and panel but before the frame. PrepareWindow
        // restores from it and then draws the frame again on top.
        _picture = _canvas.SaveScreen();
        DrawFrame();
    }

    // Text(block), CARDDRAW.PAS: redisplay and show the one block, wait for
    // the player, then clear it.
    public void Text(int block, TextFrame frame = TextFrame.OnPicture)
    {
        _ui.FlushKeys(); // buffered keys must not skip the text
        PrepareWindow(frame);
        _block = block;
        _mode = Mode.Text;
        DrawBlock(block, frame == TextFrame.BlankPage ? (byte)0 : _textColor, []);
        WaitToContinue();
        _ui.FlushKeys();
    }

    // The options' lines, drawn over the window, faded over the picture,
    // then chosen.
    public int Choose(int block, IReadOnlyList<OptionState> options, Func<int, OptionHint>? hint = null)
        => Choose(block, options, hint, null);

    // Choose again among the last block's lines, keeping only those whose
    // option is enabled.
    public int ChooseOnLastLayout(
        IReadOnlyList<OptionState> options,
        Func<int, OptionHint>? hint,
        Func<int, OptionHint>? popupHint)
    {
        _ui.FlushKeys();
        _options = options;
        // The same filter is passed again as the relayout, so a repaint during WaitForLines yields
        // lines that are still enabled. The Count test skips areas whose option index lies beyond
        // the list.
        return Select(
            _lastAreas.Where(a => a.Option < options.Count && options[a.Option] == OptionState.Enabled)
                .ToList(),
            hint,
            popupHint,
            () => _lastAreas.Where(a => a.Option < options.Count && options[a.Option] == OptionState.Enabled)
                .ToList());
    }

    public int Choose(
        int block,
        IReadOnlyList<OptionState> options,
        Func<int, OptionHint>? hint,
        Func<int, OptionHint>? popupHint)
        => Choose(block, options, hint, popupHint, null);

    public int Choose(
        int block,
        IReadOnlyList<OptionState> options,
        Func<int, OptionHint>? hint,
        Func<int, OptionHint>? popupHint,
        Action? afterOptions)
    {
        var areas = DrawOptionLines(block, options);
        // Whatever belongs in the void under the options — mana, the chance
        // — settles before the player can see it, not after: it was drawn
        // after Select returned, so it appeared only once a choice was made.
        // Here it precedes the fade into selection. Null keeps the default:
        // nothing.
        afterOptions?.Invoke();
        _ui.FlushKeys(); // a key from the walk map must not pick an option
        return Select(areas, hint, popupHint);
    }

    // The block's lines without any options, faded over the picture; the
    // block stays on the repaint list.
    public void OptionLines(int block) => DrawOptionLines(block, []);

    private List<OptionArea> DrawOptionLines(int block, IReadOnlyList<OptionState> options)
    {
        _ui.FlushKeys(); // a key from the walk map must not skip the text
        PrepareWindow(TextFrame.OnPicture);
        _block = block;
        _options = options;
        _mode = Mode.Options;
        var areas = DrawBlock(block, _textColor, options);
        // The player first reads the text and presses a key. Only then does the picture fade, and
        // only after the fade does the mode become OptionsFaded, so Redraw greys again only once
        // that is so.
        WaitToContinue();
        GreyThePicture(areas, animate: true);
        _mode = Mode.OptionsFaded;
        return areas;
    }

    // Tell, CARDDRAW.PAS: a message in the left column, in a member's
    // window at row 1+40n, else from row 81. Waits for a key or a click.
    public void Tell(string message, int member = -2)
        => Tell(_ui, message, member);

    // Tell without a CardScreen: the windows battle shows its results in
    // (OVERVIEW §5.12; BATTLIET.PAS uses Tell for attack results and instant surrender).
    public static void Tell(GameUi ui, string message, int member = -2)
    {
        var canvas = ui.Canvas;
        // Only the left 60 columns are saved, because the message never leaves the side column.
        var before = canvas.Save(0, 0, WindowX, 200);
        // Member n's window starts at row 40n + 1, so member 1 starts at row 41. Member -2 starts
        // at row 81, which is also member 2's row.
        int y = member == -2 ? 81 : member * 40 + 1;
        SideWindowBackground(ui, member);
        // OutText, centred in the column.
        new CardTextLayout(ui.Text).Draw(
            canvas, TextPainter.Encode(message),
            x: 3, y: y + 4, width: WindowX - 5,
            new CardTextLayout.Settings { Color = 15, Leading = 0, Alignment = TextAlignment.Center });
        PlayerAction input;
        do
        {
            input = ui.WaitForAction();
        }
        while (!input.IsKey && !input.IsLeftClick);
        // The button must be released first, or the same press would reach whatever screen comes
        // next.
        ui.WaitForButtonRelease();
        canvas.Restore(before);
    }

    // A timed message box.
    public void ShowMessage(string text, int ticks) => new MessageBox(_ui).Show(text, ticks * 1000 / 60);

    // The hourglass for hours passing.
    public void PassTime(int hours) => Hourglass.Show(_ui, _context().State.Date, hours);

    // Put the picture back under the window; an options frame also blanks
    // the text area. The frame pieces go on top.
    private void PrepareWindow(TextFrame frame)
    {
        _ui.ReleaseScreen();
        // Before any ShowPicture, _picture is null, and the UI's own page stands in for it.
        SavedScreen? picture = _picture ?? _ui.PicturePage;
        if (picture is not null)
            RestoreWindowFrom(picture);
        if (frame == TextFrame.BlankPage)
            _canvas.Fill(TextAreaX, TextAreaY, TextAreaWidth, TextAreaHeight, 255);
        DrawFrame();
    }

    // Copy the page back in 260-byte strips from column 60 on, and the
    // page's own palette back on screen.
    private void RestoreWindowFrom(SavedScreen picture)
    {
        // Each row is 320 bytes. Copying 260 from column 60 reaches the last column (60 + 260 =
        // 320) and leaves the 60-column party strip alone.
        for (var row = 0; row < 200; row++)
            Array.Copy(picture.Pixels, row * 320 + WindowX,
                _canvas.Screen.Pixels, row * 320 + WindowX, 260);
        picture.Palette.CopyTo(_canvas.Screen.Palette, 0);
    }

    private void DrawFrame()
    {
        // MOVE3DATA.TPU RefreshMessagePage: the four frame pieces.
        DrawIfPresent("rpbdrtop", TextAreaX, 0);
        DrawIfPresent("rpbdrrgt", TextAreaX + TextAreaWidth, 0);
        DrawIfPresent("rpbdrlft", WindowX, 0);
        DrawIfPresent("rpbdrbtm", TextAreaX, TextAreaY + TextAreaHeight);
    }

    private void DrawIfPresent(string picture, int x, int y)
    {
        if (_ui.Assets.PictureExists(picture))
            _canvas.Draw(_ui.Assets.Picture(picture).Image, x, y, true);
    }

    // PrintAnyMessage: OutText over the window interior. A block that is
    // not there draws nothing and returns no lines.
    private List<OptionArea> DrawBlock(int block, byte color, IReadOnlyList<OptionState> options)
    {
        // A missing file or an out-of-range block, including -1, yields no lines. Redraw and
        // Select both depend on getting an empty list here rather than an exception.
        if (_messages is null || block < 0 || block >= _messages.Blocks.Count)
            return [];
        var message = _messages.Blocks[block];
        _lastBlock = message;
        var context = _context();
        // TextVariables.Expand reads the file's bytes from the context, so they must be set before
        // the call.
        context.MessageFileBytes = _messages.Bytes;
        var expanded = TextVariables.Expand(message.Text, context);
        // Interior shifted +5.
        var areas = new CardTextLayout(_ui.CardText).Draw(
            _canvas, expanded,
            x: WindowX + message.X + 5, y: message.Y + 5,
            width: message.Width - 10,
            new CardTextLayout.Settings
            {
                Options = options,
                Conditions = context.Variables.Conditions,
                Color = color,
                OptionColor = options is { Count: > 0 } ? OptionColor : null,
                OptionMode = TextMode.Xor,
                DropCap = DropCap,
            });
        // This records the drawn lines for OptionPoint; _choosing is per thread.
        _choosing = new OptionLayout(areas, WindowX + message.X + 5, message.Width - 10);
        return _lastAreas = areas;
    }

    private IndexedImage? DropCap(byte letter) => DropCaps.Get(_ui.Assets, letter);

    // CARDDRAW.PAS GreyThePicture: dim the palette (toward colour 7 at 100%
    // and the picture's shadow at 70%, 3 steps), set the picture's colours
    // 32-127 to 7, then put each option line back in its own two colours —
    // the player sees the picture with the choices in ink (OVERVIEW §3.2.c).
    private void GreyThePicture(List<OptionArea> areas, bool animate = false)
    {
        FadePalette(animate);
        var pixels = _canvas.Screen.Pixels;
        // This runs after the palette fade and before the option lines are recoloured, because
        // Recolor below works on colour 7. The remap must put the option rectangles' pixels into 7
        // first.
        for (var i = 0; i < pixels.Length; i++)
        {
            var p = pixels[i];
            if (p >= 32 && p < 128)
                pixels[i] = 7;
        }
        var block = _lastBlock;
        if (block is null) return;
        foreach (var area in areas)
            _canvas.Recolor(WindowX + block.X + 5, area.Y, block.Width - 10,
                area.Height, 7, _pictureName.StartsWith('x') ? (byte)15 : (byte)0);
        // Select and OptionPoint build their layouts from these two values, so they must be set
        // whenever options are faded.
        _optionX = WindowX + block.X + 5; _optionWidth = block.Width - 10;
    }

    // CARDDRAW.PAS GreyThePicture's step count: e steps at the stock
    // measure 10, scaled by the measure, between 1 and 1000.
    public static int RampSteps(int e, int measure)
        => Math.Clamp(e * measure / 10, 1, 1000);

    // Two entries per step: colours 32-127 blended toward colour a by b
    // percent, colours 160-255 toward colour c by d percent.
    public static List<byte[]> PaletteRamp(byte[] dac, int a, int b, int c, int d, int e, int measure)
    {
        // With the stock call from FadePalette (e 3, measure 38), this gives 3 * 38 / 10 = 11
        // steps. RampSteps never returns less than 1, so the list always holds at least one pair.
        var steps = RampSteps(e, measure);
        // Per-step weight out of 65535. For b 100 over 11 steps it is 100 * 65535 / 1100 = 5957;
        // for d 70 it is 4170. Because steps * wa never exceeds 65535, ta cannot wrap below zero;
        // after 11 steps ta is 8 and ma is 65527.
        var wa = Math.Clamp(b, 0, 100) * 65535 / (steps * 100);
        var wc = Math.Clamp(d, 0, 100) * 65535 / (steps * 100);
        ushort ta = 65535, tc = 65535, ma = 0, mc = 0;
        var colours = new List<byte[]>();
        for (var i = 1; i <= steps; i++)
        {
            // ta + ma and tc + mc stay at 65535 on every step, so each entry is a true blend of
            // the picture colour and the target colour.
            ta = (ushort)(ta - wa);
            tc = (ushort)(tc - wc);
            ma = (ushort)(ma + wa);
            mc = (ushort)(mc + wc);
            // Entries alternate between colours 32-127 and colours 160-255. FadePalette relies on
            // this order: even indices go to 32, odd indices go to 160.
            colours.Add(Half(32, a, ta, ma));
            colours.Add(Half(160, c, tc, mc));
        }
        return colours;

        byte[] Half(int first, int target, ushort w0, ushort w1)
        {
            var half = new byte[96 * 3];
            for (var j = 0; j < half.Length; j++)
                // What PARTGRAY.PAS WriteRGBRow adds to Q.PictureRGB.
                half[j] = (byte)((dac[first * 3 + j] * w0
                    + dac[target * 3 + j % 3] * w1 + 32768) >> 16);
            return half;
        }
    }

    // CARDDRAW.PAS GreyThePicture's step loop. Animated, every step is shown
    // with a pause; otherwise only the final pair is written.
    private void FadePalette(bool animate)
    {
        // Widens a 6-bit channel back to 8 bits by repeating its top bits. 63 becomes 252 | 3 =
        // 255, and 0 stays 0, so full and empty channels survive the round trip.
        static uint Widen(byte v) => (uint)v << 2 | (uint)(v >> 4);
        var pal = _canvas.Screen.Palette;
        var dac = new byte[256 * 3];
        for (var i = 0; i < 256; i++)
        {
            // Eight bits per channel, said at six.
            dac[3 * i] = (byte)(((pal[i] >> 16) & 0xFF) >> 2);
            dac[3 * i + 1] = (byte)(((pal[i] >> 8) & 0xFF) >> 2);
            dac[3 * i + 2] = (byte)((pal[i] & 0xFF) >> 2);
        }
        var ramp = PaletteRamp(dac, 7, 100, _pictureName.StartsWith('x') ? 31 : 255, 70,
            3, FadeMeasure);
        // When not animated, the loop starts at Count - 2, the last even index, so only the final
        // 32-127 entry and the final 160-255 entry are written. Count is always even and at least
        // 2.
        for (var i = animate ? 0 : ramp.Count - 2; i < ramp.Count; i++)
        {
            var first = i % 2 == 0 ? 32 : 160;
            var half = ramp[i];
            for (var j = 0; j < 96; j++)
                pal[first + j] = 0xFF000000 | Widen(half[3 * j]) << 16
                    | Widen(half[3 * j + 1]) << 8 | Widen(half[3 * j + 2]);
            // The screen is shown only after the odd entry, so both halves of a step change
            // together. At 28 ms a step, the 11-step fade takes about 0.3 s.
            if (animate && i % 2 == 1)
            {
                _ui.Present();
                _ui.Clock.Sleep(28);
            }
        }
    }

    // CARDDRAW.PAS DisplayHint: a numeric chance reads as a sentence, as a
    // percentage at Low difficulty and in words otherwise; none at High.
    // A member's hint goes in that member's window, else in the column.
    private void ShowHint(OptionHint hint)
    {
        var state = _context().State;
        if (state.Difficulty == Difficulty.Expert) return;

        string text;
        int y, height;
        if (hint.Chance >= 0)
        {
            // Chances are clamped to 0..100. With words, 1-19 maps to QualityWords[0] and 100 maps
            // to QualityWords[5], so the list needs six entries. 45 maps to index 2.
            var chance = Math.Clamp(hint.Chance, 0, 100);
            text = "The chance of success is " + (state.Difficulty == Difficulty.Basic
                ? chance.ToString(CultureInfo.InvariantCulture) + "%"
                : chance == 0
                    ? "hopeless"
                    : CardContext.QualityWords[chance / 20]);
        }
        else
        {
            // A chance of -2 shows the error text; any other negative chance shows the hint's own
            // message.
            text = hint.Chance == -2 ? "ERROR!!!" : hint.Message;
        }
        if (hint.Member != -2)
        {
            var top = hint.Member * 40 + 1;
            height = 38;
            y = top;
        }
        else
        {
            y = 1;
            height = 198;
        }
        SideWindowBackground(_ui, hint.Member);
        // Centred in 50 columns, indent 5, vertically in the window.
        var layout = new CardTextLayout(_ui.Text);
        var encoded = TextPainter.Encode(text);
        var rows = layout.MeasureHeight(encoded, 50, 0);
        // Centring is never negative. In a member's 38-row window, a one-row measure gives an
        // offset of 19.
        var top_offset = Math.Max(0, (height - (rows - 1)) / 2);
        layout.Draw(_canvas, encoded, x: 5, y: y + top_offset, width: 50,
            new CardTextLayout.Settings
            {
                Color = 15,
                Leading = 0,
                Alignment = TextAlignment.Center,
            });
    }

    // The side windows' background: a member's row, or the whole column
    // (rows 1..198) when Member is -2.
    private static void SideWindowBackground(GameUi ui, int member)
    {
        var sheet = ui.Assets.CommonSprites;
        var canvas = ui.Canvas;
        if (member == -2)
        {
            // The column, tiled every 11 rows.
            var columnClip = new Clip(3, 1, 57, 199);
            // Tiles are drawn at y = 0, 11, ..., 187, which makes 18 tiles to cover the column.
            for (var y = 0; y < 198; y += 11)
                SpriteDrawing.Draw(canvas, sheet.ColumnBackground, 3, y, columnClip);
            return;
        }
        SpriteDrawing.Draw(canvas, sheet.RowBackground, 3, member * 40 + 1);
    }

    private void ClearHint()
    {
        // A second DrawSplay of the party panel, so its bars carry the
        // freshly drawn numbers — CreateMessage's closing SeeAfterPartyPict.
        if (_context().State.Difficulty != Difficulty.Expert)
            _panel.Draw(_canvas, _context().State.Party);
    }

    // CENTWIND.PAS AnswerABoolean/InputKey: wait for a key or a button
    // press (OVERVIEW §3.4.e).
    private void WaitToContinue()
    {
        using var selection = _ui.UseSelectionList(null);
        // A Text screen redraws as well as an options one: MESSWIND.PAS
        // WinRestrore lifts the window over the screen whenever a picture
        // command arrives between the display and the key (OVERVIEW §5.7.c).
        _ui.Redraw = Redraw;
        try
        {
            while (true)
            {
                var polled = _ui.PollWithSheetKeys();
                if (polled is null) { _ui.QuitCheck(); _ui.Idle(); continue; }
                var intent = CardIntent.Of(polled.Value, WindowX, false);
                if (intent is Confirm)
                    return;
                // A portrait opens that character's sheet; a portrait with
                // nobody there counts as a click.
                if (intent is PressOnPortraits press)
                {
                    // This passes true so the sheet's damage is repainted at once. An empty
                    // portrait returns false and acts as a plain click.
                    if (!OpenSheetAt(press.Y, true))
                    {
                        _ui.WaitForButtonRelease();
                        return;
                    }
                }
                else if (intent is PressAt)
                {
                    _ui.WaitForButtonRelease();
                    return;
                }
                _ui.QuitCheck();
            }
        }
        finally
        {
            _ui.Redraw = null;
        }
    }

    // Open the character sheet on whoever is at this portrait, and put the
    // window back afterwards so it stays whole.
    private bool OpenSheetAt(int y, bool refresh)
    {
        // Portrait rows are 40 pixels tall: y 85 is member 2. Absent or out-of-range members open
        // nothing.
        var member = y / 40;
        var party = _context().State.Party;
        if (member >= party.Members.Count || !party.Members[member].IsPresent)
            return false;
        _context().Screens!.CharacterSheet(member);
        if (refresh) Redraw();
        return true;
    }

    // A card whose text is not already open loads the named MES file.
    private void LoadTheNamedTexts()
    {
        if (_cardName.Length == 0) return;
        // This also reloads when nothing is loaded yet, since a null name never equals _cardName.
        if (_messages?.Name != _cardName) _messages = _ui.Assets.Messages(_cardName);
    }

    // Putting the window back exactly as it was, for when a popup or the
    // ESC dialogue leaves it messed up. A Text screen without a block
    // repaints only the picture.
    private void Redraw()
    {
        // Nothing has been shown yet, so there is nothing to put back.
        if (_pictureName.Length == 0 && _picture is null) return;
        ShowPicture(_pictureName);
        switch (_mode)
        {
            // In Text mode, -1 means no block is up, and only the picture is repainted.
            case Mode.Text when _block >= 0:
                PrepareWindow(TextFrame.OnPicture);
                DrawBlock(_block, _textColor, []);
                break;
            case Mode.Options:
                PrepareWindow(TextFrame.OnPicture);
                DrawBlock(_block, _textColor, _options);
                break;
            case Mode.OptionsFaded:
                PrepareWindow(TextFrame.OnPicture);
                GreyThePicture(DrawBlock(_block, _textColor, _options));
                break;
        }
    }

    // Let the demo aim at an already drawn choice (OVERVIEW §3.10 and §11.2).
    [ThreadStatic]
    private static OptionLayout? _choosing;

    public static (int X, int Y)? OptionPoint(int line)
    {
        var layout = _choosing;
        // Adding 1 to both X and Y puts the point inside the line, not on its edge.
        return layout is not null && line >= 0 && line < layout.Lines.Count
            ? (layout.X + 1, layout.Lines[line].Y + 1) : null;
    }

    // Let the player pick one of the lines with the mouse or the keys; a
    // character or saint line opens a popup to choose on.
    private int Select(
        List<OptionArea> areas,
        Func<int, OptionHint>? hint,
        Func<int, OptionHint>? popupHint,
        Func<List<OptionArea>>? relaid = null)
    {
        // No lines yet while another card's text is open: wait until a
        // repaint lays them out.
        if (areas.Count is 0 && _cardName.Length > 0
            && _messages?.Name != _cardName)
        {
            areas = WaitForLines(relaid ?? (() => _lastAreas));
        }
        if (areas.Count is 0) return 0;

        var context = _context();
        // Both context fields are reset before any popup can set them again.
        context.MenuPopup = false; // the ^D a player left before asking for an option
        context.MenuBox = MenuBoxKind.None; // a ~-line drawn earlier in this block belongs to the old window
        // This uses the position left by the last fade or the last popup choice, and it also
        // republishes the layout for OptionPoint.
        OptionLayout main = _choosing = new(areas, _optionX, _optionWidth);

        // The character's own lines, once the player reaches for them. null
        // while the listed lines are still up.
        PopupBox? box = null;
        OptionLayout current = main;
        var entered = false; // a popup line was reached this time
        var hintShownFor = NoHint;

        // The last mouse sample, and where a key put the pointer; the latter
        // holds until the mouse itself moves.
        var last = (_ui.Mouse.X, _ui.Mouse.Y);
        (int X, int Y)? warped = null;
        using var selection = _ui.UseSelectionList(() => true);
        // A windows dialogue's repaint returns it to these lines (OVERVIEW §5.7.c).
        _ui.Redraw = UnwindToMain;
        var commandTargets = _ui.CommandTargets;
        // Numbered commands aim at popup lines while a popup is open, and at main lines otherwise.
        // The previous resolver comes back in finally.
        _ui.CommandTargets = n =>
        {
            var target = box?.Layout ?? main;
            return n >= 0 && n < target.Lines.Count
                ? (target.X + 1, target.Lines[n].Y + 1) : null;
        };
        try
        {
            while (true)
            {
                var mouse = (_ui.Mouse.X, _ui.Mouse.Y);
                if (mouse != last)
                {
                    last = mouse;
                    warped = null;
                }
                var (sx, sy) = warped ?? mouse;
                AimAt(sx, sy);
                var over = current.At(sx, sy) >= 0;
                UpdateHint(over, sx);

                PlayerAction input;
                if (_ui.PollWithSheetKeys() is { } polled)
                    input = polled;
                else
                {
                    if (_ui.TakeBreakKeyRead())
                        _ui.QuitCheck();
                    _ui.Idle();
                    continue;
                }

                switch (CardIntent.Of(input, WindowX, _ui.KeyboardCardMenus))
                {
                // A portrait opens that character's own sheet (OVERVIEW §3.4.g).
                case PressOnPortraits press:
                    if (!OpenSheetAt(press.Y, false)) continue;
                    // The sheet was drawn over everything; the window comes back first.
                    UnwindToMain();
                    continue;

                case PressAt press:
                    AimAt(press.X, press.Y);
                    if (current.At(press.X, press.Y) < 0 || current.Highlight < 0) continue;
                    if (Showing(box))
                    {
                        var option = current.Lines[current.Highlight].Option;
                        // Popup options encode member * 4 + slot, so option 6 is member 1, slot 2.
                        // The value returned is the main line that opened the popup, not the popup
                        // line.
                        context.MenuSlot = option % 4;
                        context.MenuMember = option / 4;
                        context.MenuPopup = true;
                        _ui.WaitForButtonRelease();
                        KeepTheBoxsLayout(box!);
                        return main.Lines[main.Highlight].Option;
                    }
                    // Clicking the main line whose popup is open picks nothing; the choice must
                    // come from inside the popup.
                    if (box is not null) continue; // a line waiting for its popup
                    _ui.WaitForButtonRelease();
                    return current.Lines[current.Highlight].Option;

                // Return on a line picks it; on a popup line it answers for
                // the line that opened the popup (OVERVIEW §3.2.b).
                case Confirm:
                    // With nothing highlighted, Return does nothing and falls through to the quit
                    // check.
                    if (current.Highlight is -1) break;
                    var option1 = current.Lines[current.Highlight].Option;
                    if (!Showing(box))
                        return option1;
                    context.MenuMember = option1 / 4;
                    context.MenuSlot = option1 % 4;
                    context.MenuPopup = true;
                    KeepTheBoxsLayout(box!);
                    return main.Lines[main.Highlight].Option;

                // Off the lines, a keyboard menu aims the pointer at the next
                // or previous line (OVERVIEW §5.9.h).
                case MoveHighlight step
                    when !over && _ui.KeyboardCardMenus:
                    {
                        var n = current.Lines.Count;
                        var from = current.Highlight;
                        // The highlight wraps both ways. With 4 lines, stepping forward from -1 or
                        // 3 gives 0, and stepping back from -1 or 0 gives 3.
                        var to = step.Step > 0
                            ? (from + 1) % n : from <= 0 ? n - 1 : from - 1;
                        var line = current.Lines[to];
                        // This is queued ahead of other commands, so the next pass aims at the
                        // line as a real pointer move would.
                        _ui.Commands.PutFirst(
                            new PointAt(current.X + 1, line.Y + 2));
                        break;
                    }

                // On a line, step to the next or previous option and take
                // the pointer there (OVERVIEW §3.2.b and §5.9.h).
                case MoveHighlight step when over:
                    {
                        var n = current.Lines.Count;
                        var from = current.Highlight;
                        if (from >= 0)
                        {
                            Highlight(current, from, false);
                        }

                        current.Highlight = step.Step > 0
                            ? (from + 1) % n
                            : from <= 0 ? n - 1 : from - 1;
                        Highlight(current, current.Highlight, true);
                        var line = current.Lines[current.Highlight];
                        // Keeps the pointer's column and drops it 2 rows into the line so At finds
                        // it.
                        var aim = (sx, line.Y + 2);
                        _ui.MovePointer(aim.Item1, aim.Item2);
                        last = (_ui.Mouse.X, _ui.Mouse.Y);
                        warped = last != aim ? aim : null;
                        break;
                    }

                // Number keys: the same move as the pointer going to a line.
                case ChooseByNumber choose:
                    _ui.Commands.PutFirst(new ChooseLine(choose.Index));
                    break;
                }

                // Mouse clicks skip the quit check; keys and moves do not.
                if (input.Click == MouseButtons.None)
                    _ui.QuitCheck();
            }
        }
        finally
        {
            _ui.CommandTargets = commandTargets;
            _ui.Redraw = null;
            // No hint is left up: the party panel replaces it.
            if (hintShownFor != NoHint) ClearHint();
        }

        // One popup per card: box.Layout stands for the window as well as its
        // lines.
        bool Showing(PopupBox? box) => box?.Layout == current;

        // The popup's lines go, the main lines return.
        void CloseBox()
        {
            // The popup's rectangle is restored and its 5 pixels go back to the text colour. This
            // pairs with OpenBox, which saved the region with text pixels turned to 5.
            _canvas.RestoreTransparent(box!.Under);
            _canvas.Recolor(box.X, box.Y, box.Width, box.Height, 5, _textColor);
            // OpenBox narrowed the main lines to stop at the popup; their width returns here.
            main.Width = box.MainWidth;
            box = null;
        }

        // The highlight reverts to the listing colours as the pointer
        // leaves; a battle line also redraws the party panel.
        void LoseTheHighlight(OptionLayout layout)
        {
            Highlight(layout, layout.Highlight, false);
            // Callers only reach this with a highlight set, so indexing Lines here is in range.
            if (layout.Lines[layout.Highlight].Kind == OptionKind.Battle)
                RedrawPanel();
        }

        void AimAt(int mx, int my)
        {
            var over = current.At(mx, my);
            if (over >= 0 && current.Highlight != over)
            {
                // Closing the old popup before the new highlight keeps at most one popup open.
                if (!Showing(box) && box is not null) CloseBox();
                if (current.Highlight is not -1) LoseTheHighlight(current);
                current.Highlight = over; entered = true;
                Highlight(current, over, true);
                // A character's or a saint's line opens its popup (OVERVIEW §3.2.b).
                if (current.Lines[over].Kind is OptionKind.Items or OptionKind.Saints
                    && box is null)
                {
                    box = OpenBox(main, current.Lines[over]);
                }
            }
            // Into a line or its popup keeps other highlights; outside
            // them both go (OVERVIEW §3.2.b).
            if (over < 0 && (current.Highlight is not -1 || Showing(box)))
            {
                if (box is not null && !Showing(box) && box.Contains(mx, my))
                {
                    // Entering the popup makes its lines current, with none highlighted until the
                    // pointer reaches one.
                    current = box.Layout; current.Highlight = -1;
                    context.MenuBox = box.Kind;
                    return;
                }
                // A popup aimed back at the line that opened it is left
                // where it is.
                var stay = false;
                if (Showing(box) && !box!.Contains(mx, my))
                {
                    current = main; context.MenuBox = MenuBoxKind.None;
                    // Returning to the line that opened the popup keeps the popup open.
                    stay = main.At(mx, my) == main.Highlight;
                }
                if (box is not null && !Showing(box) && !stay) CloseBox();
                if (current.Highlight is not -1)
                {
                    LoseTheHighlight(current);
                    current.Highlight = -1;
                }
            }
        }

        // The hint while Shift is held over a line, shown once per line.
        void UpdateHint(bool over, int mx)
        {
            var move = _ui.ShiftHeld && over && current.Highlight != -1;
            // entered is true only on the pass right after a line was reached, then cleared.
            var showedLastTime = entered;
            entered = false;
            if (move && current.Highlight != hintShownFor)
            {
                var refresh = hintShownFor != NoHint;
                if (refresh) ClearHint();
                var option = current.Lines[current.Highlight].Option;
                context.MenuMember = option / 4;
                context.MenuSlot = option % 4;
                hintShownFor = current.Highlight;
                // The popup's hint is asked about the main line, while MenuMember and MenuSlot
                // above describe the popup line.
                var described = Showing(box)
                    ? popupHint?.Invoke(main.Lines[main.Highlight].Option)
                    : hint?.Invoke(option);
                if (described is { } line && line.ChanceUnset)
                    // A chance the describing call left for this window to fill.
                    described = line with
                    {
                        Chance = LeftoverChance(refresh, showedLastTime, mx),
                    };
                // With no hint callback or no answer, this shows "Success is assured." in the
                // column.
                ShowHint(described ?? OptionHint.Say("Success is assured.", -2));
            }
            // The shift hint goes when neither key nor line is held.
            if (hintShownFor != NoHint && !move)
            {
                hintShownFor = NoHint;
                ClearHint();
            }
        }

        // Put the main lines back over the window, closing the popup.
        void UnwindToMain()
        {
            if (current == main)
            {
                // With no popup, a full repaint is enough; it drops the drawn highlight, so the
                // next pass puts it back on the line under the pointer.
                main.Highlight = -1;
                Redraw();
                warped = null;
                return;
            }
            // Pixels under the popup are not restored, because the Redraw below repaints
            // everything anyway.
            if (box is not null) { main.Width = box.MainWidth; box = null; }
            current = main;
            context.MenuBox = MenuBoxKind.None;
            main.Highlight = -1;
            Redraw();
            hintShownFor = NoHint;
            warped = null;
        }
    }

    // Wait until a repaint lays out lines to choose among.
    private List<OptionArea> WaitForLines(Func<List<OptionArea>> relaid)
    {
        var areas = new List<OptionArea>();
        // Each repaint refreshes the lines, and the loop ends as soon as one produces any.
        _ui.Redraw = () =>
        {
            Redraw();
            areas = relaid();
        };
        try
        {
            while (areas.Count == 0)
            {
                PlayerAction input;
                if (_ui.PollWithSheetKeys() is { } polled)
                    input = polled;
                else
                {
                    if (_ui.TakeBreakKeyRead())
                        _ui.QuitCheck();
                    _ui.Idle();
                    continue;
                }
                // A portrait click opens the sheet, then a repaint restores the window and may lay
                // out lines.
                if (input.IsLeftClick && input.X < WindowX && OpenSheetAt(input.Y, false))
                {
                    Redraw();
                    areas = relaid();
                }
                if (input.Click == MouseButtons.None)
                    _ui.QuitCheck();
            }
        }
        finally
        {
            _ui.Redraw = null;
        }
        return areas;
    }

    // The popup's lines become the last layout.
    private void KeepTheBoxsLayout(PopupBox box)
    {
        _lastAreas = box.Layout.Lines;
        _optionX = box.Layout.X;
        _optionWidth = box.Layout.Width;
    }

    // The chance for a hint that left it unset: zero after another hint,
    // the pointer's offset when the line was just entered.
    private int LeftoverChance(bool hintWasUp, bool entered, int pointerX)
    {
        // Zero when another hint was just up; otherwise the pointer's offset from the hot spot on
        // a freshly entered line, else the constant.
        if (hintWasUp)
            return 0;
        return entered ? pointerX - _ui.PointerHotSpot.Item1 : CardCodeSegment;
    }

    // Open the popup for the pointed-to line beside the main lines and
    // remember what hid under its rectangle.
    private PopupBox OpenBox(OptionLayout main, OptionArea line)
    {
        var context = _context();
        var text = OptionPopupText.Build(context, line.Kind == OptionKind.Saints,
            _ui.CardWindowText, _pictureName.StartsWith('x'));
        text.States.CopyTo(context.MenuBoxStates, 0);
        var layout = new CardTextLayout(_ui.Text);
        var width = text.Width;
        // The measured height minus one, plus 6 for the 3-pixel margins above and below.
        var height = layout.MeasureHeight(text.Buffer, width, 0, text.States) - 1 + 6;
        // A popup that would pass row 193 is moved up to end there: a line at 170 with height 40
        // gives y 153.
        var y = line.Y + height <= BoxBottom ? line.Y : BoxBottom - height;
        // x is computed relative to the window and clamped against 245 before becoming absolute.
        // With main at 72 and width 110, x is 122; with width 140 that would reach 262, so it
        // becomes 105, and then 165 on screen.
        var x = main.X - WindowX + main.Width;
        if (x + width > BoxRight)
            x = BoxRight - width;
        x += WindowX;
        // The saved region holds 5 where the text colour was, and the second recolour undoes this
        // on screen. CloseBox reverses the swap after restoring.
        _canvas.Recolor(x, y, width, height, _textColor, 5);
        var under = _canvas.Save(x, y, width, height);
        _canvas.Recolor(x, y, width, height, 5, _textColor);
        _canvas.Fill(x, y, width, height, 255);
        _canvas.Outline(x, y, width - 1, height - 1, 1);
        var lines = layout.Draw(_canvas, text.Text, x + 3, y + 3, width - 3,
            new CardTextLayout.Settings
            {
                Options = text.States,
                Color = _textColor,
                Leading = 0,
            });
        var box = new PopupBox(x, y, width, height, under,
            new OptionLayout(lines, x + 3, width - 3), main.Width,
            line.Kind == OptionKind.Saints ? MenuBoxKind.Saints : MenuBoxKind.Items);
        // Narrowing the main lines keeps At on them from reaching under the popup.
        main.Width = x - main.X;
        return box;
    }

    // Swap a line's two colours on or off.
    private void Highlight(OptionLayout layout, int index, bool on)
    {
        if (index < 0 || index >= layout.Lines.Count)
            return;
        var line = layout.Lines[index];
        // On swaps the text colour with 9; off swaps it back.
        _canvas.Recolor(layout.X, line.Y, layout.Width, line.Height,
            on ? _textColor : (byte)9, on ? (byte)9 : _textColor);
    }

    private sealed class OptionLayout(List<OptionArea> lines, int x, int width)
    {
        public List<OptionArea> Lines { get; } = lines;

        public int X { get; } = x;

        public int Width { get; set; } = width;

        // The line the pointer rests on, -1 for none (OVERVIEW §3.2.b).
        public int Highlight { get; set; } = -1;

        /// <summary>
        /// Edges are inclusive; every line shares X and Width, and the first line containing the
        /// point wins.
        /// </summary>
        public int At(int mx, int my)
            => Lines.FindIndex(a => X <= mx && mx <= X + Width
                && a.Y <= my && my <= a.Y + a.Height);
    }

    private void RedrawPanel() => _panel.Draw(_canvas, _context().State.Party);

    // An open popup: its rectangle, what hid under it, its lines, the main
    // lines' width before it opened, and which kind it is.
    private sealed record PopupBox(
        int X, int Y, int Width, int Height,
        SavedRegion Under, OptionLayout Layout, int MainWidth, MenuBoxKind Kind)
    {
        public bool Contains(int mx, int my) =>
            X <= mx && mx <= X + Width && Y <= my && my <= Y + Height;
    }
}
