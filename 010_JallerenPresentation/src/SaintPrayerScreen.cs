using Jalleren.Cards;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Content.Formats.World;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Rules;
using Jalleren.Presentation.Graphics;
using CanvasType = Jalleren.Presentation.Graphics.Canvas;

namespace Jalleren.Presentation;

/// <summary>
/// The prayer and its member list (display_prayer, seg056:2A8F, and
/// select_saint_victim, seg056:29F0; Pray_prayer_screen and Select_pray):
/// the saint's background picture, the remaining divine favor, the chance,
/// the menu, the saint's name and feast day and its description.
/// </summary>
public sealed class SaintPrayerScreen(GameUi ui, PartyPanel panel)
{
    private readonly GameUi _ui = ui;
    /// <summary>The menu strings (seg056:2A8F 64B0:2A33..2A7D, caption bask:0274).</summary>
    private const byte TextColor = 8; // off_nums_bask:004A
    private const byte HighlightColor = 9;
    private const byte DisabledColor = 7;
    private const byte BoxBorder = 1;  // bask:0276 (ss:0A6A)
    private const byte BoxBackground = 0xFF; // bask:0275 (ss:0A69)
    /// <summary>The stay below the menu (TXTPARDF.MSE "The Holy Man Awaits", col 14).</summary>
    private const int MenuX = 148, MenuY = 158, MenuStep = 8, MenuWidth = 169;
    /// <summary>The menu row of the prayer itself.</summary>
    private const int PrayLine = 2;
    /// <summary>The member boxes (seg056:29F0): set_window at 250/142, 60x50.</summary>
    private const int BoxX = 250, BoxY = 142, BoxWidth = 60, BoxHeight = 50, BoxRow = 9;
    private const int NumberOfSaints = 136;

    private readonly CanvasType _canvas = ui.Canvas;
    private readonly TextPainter _text = new(ui.Assets.Font(2));
    private readonly MessageBox _message = new(ui);
    private Pic? _background;
    private const int PrayerMusic = 13;
    private const int MessageMilliseconds = 1666; // Concat_message_bad's delay_ (1, ticks of 18.19 ms)

    /// <summary>Wires the umbrella's saint prayer to this screen (modPlay_teka:119D).</summary>
    public static void Attach(CardContext context, GameUi ui, PartyPanel panel)
    {
        var screen = new SaintPrayerScreen(ui, panel);
        // Each attached screen replaces the context's effects and prayer callback; the outcome
        // reaches the card code as its int value.
        context.SaintEffects = SaintEffects.Instance;
        context.SaintPrayer = (who, saint) =>
            (int)screen.Pray(context.State, who, saint, PrayerMode.CardPlay, context.SaintEffects);
    }

    /// <summary>
    /// True while a fight is shown; outside card play the prayer music is
    /// then left alone, and the saint's name has no drop cap.
    /// </summary>
    public Func<bool>? InBattle { get; init; }
    private DarklandList? _list;
    private SavedRegion? _box;

    /// <summary>
    /// Main_screen_kinda then responder then back. -1 means the player
    /// abandoned the prayer; the caller then keeps the game time, the rolled
    /// results and the diary and draws nothing.
    /// </summary>
    public PrayerOutcome Pray(GameState state, int member, int saint, PrayerMode mode,
        ISaintEffects effects)
    {
        using var selection = _ui.UseSelectionList(null);
        // Card play always switches to the prayer music. Other modes do so only when no fight is
        // being shown.
        var music = mode == PrayerMode.CardPlay || !(InBattle?.Invoke() ?? false);
        if (music)
        {
            _ui.SaveMusic();
            _ui.PlayMusic(PrayerMusic); // handle_... seg044:3D28, play_music 0D(11)
        }
        // The whole screen is saved before drawing, and both exits hand it to Leave.
        var saved = _canvas.SaveScreen();
        var session = new SaintPrayer(state, member, saint, mode);
        var chosen = Run(state, session);
        if (chosen is not { } who)
        {
            // When the prayer is abandoned, session.Pray is never called, so nothing is rolled or
            // spent.
            Leave(saved, state); PlayBack(mode, music);
            return PrayerOutcome.Cancel;
        }
        // Only the ritual prayer reports success or failure in a timed message; other modes pass
        // no callback.
        var candidate = session.Pray(who, effects,
            mode == PrayerMode.RitualPrayer
                // Concat_to_message_... seg044:6BE3.
                ? ok => _message.Show(ok ? "Saint Call Successful" : "Saint Call Fails",
                    MessageMilliseconds)
                : null);
        Leave(saved, state);
        PlayBack(mode, music);
        return session.Outcome(candidate);
    }
    /// <summary>Gives back the music saved when the prayer opened.</summary>
    private void PlayBack(PrayerMode mode, bool music)
    {
        // && binds tighter than ||. Card play always restores; other modes restore only if they
        // saved music and the saved value is not -1.
        if (mode == PrayerMode.CardPlay || music && _ui.SavedMusic.Value != -1)
            _ui.RestoreMusic(); // handle_... retseg044:083F and Select_pray's end
    }

    private void Leave(SavedScreen saved, GameState state)
    {
        _canvas.Restore(saved);
        panel.Draw(_canvas, state.Party);
        _ui.Present();
    }
    /// <returns>The chosen member (-1 for the whole party) or null when abandoned.</returns>
    private int? Run(GameState state, SaintPrayer prayer)
    {
        var party = state.Party;
        // A region saved in an earlier run must not be restored over this one's drawing.
        _box = null;
        DrawAll(prayer);
        _ui.WaitForButtonRelease(); // mouse_click_turn_on
        int lastCommand = -1, lastMember = -1; // off_prayer_screen_com's 64B0:015F, :0165 (-1 = closed)
        while (true)
        {
            var key = 0;
            bool clicked = false;
            var mouse = _ui.Mouse;
            var mouseX = mouse.X;
            int mouseY;
            (mouseX, mouseY) = (mouseX, mouse.Y);
            // The bounds are strict, so the box interior is x 251..309, y 143..191 and the menu is
            // x 149..317, y 159..189.
            var overBox = _box != null && mouseX > BoxX && mouseX < BoxX + BoxWidth
                && mouseY > BoxY && mouseY < BoxY + BoxHeight;
            var overMenu = mouseX > MenuX && mouseX < MenuX + MenuWidth + 1
                && mouseY > MenuY && mouseY < MenuY + 4 * MenuStep;
            if (overBox && !mouse.Left)
            {
                // Member rows are 9 pixels high, so y = 160 is row 2, and its highlight box starts
                // at (2 + 16) * 9 = 162.
                var row = (mouseY - BoxY) / BoxRow;
                if (row != lastMember)
                {
                    Recolor(BoxX + 1, (lastMember + 16) * 9, BoxWidth - 1, 9, HighlightColor, TextColor);
                    lastMember = row;
                    Recolor(BoxX + 1, (row + 16) * 9, BoxWidth - 1, 9, TextColor, HighlightColor);
                }
            }
            else if (overBox)
            {
                _ui.WaitForButtonRelease();
                mouse = _ui.Mouse;
                // The row is clamped to 0..4 and, as the list shows only the present members, is
                // accepted only when a present member is listed there and picks that member.
                var row = System.Math.Clamp((mouse.Y - BoxY) / BoxRow, 0, 4);
                var present = party.Members.Select((m, i) => m.IsPresent ? i : -1).Where(i => i >= 0).ToList();
                if (row < present.Count)
                {
                    CloseMemberList();
                    return present[row];
                }
            }
            else if (overMenu && !mouse.Left)
            {
                var row = (mouseY - MenuY) / MenuStep;
                if (row != lastCommand)
                {
                    Recolor(MenuX, lastCommand * MenuStep + MenuY, MenuWidth, MenuStep,
                        HighlightColor, TextColor);
                    lastCommand = row;
                    // The member list opens only on the pray row, only when one member is chosen,
                    // only if it is not already open, and only if praying is possible.
                    if (row == PrayLine && prayer.ChoosesMember && _box == null && prayer.CanPray)
                    {
                        Recolor(MenuX, row * MenuStep + MenuY, MenuWidth, MenuStep,
                            TextColor, HighlightColor); // nothing picked, the box shows the list
                        OpenMemberList(party);
                        lastMember = -1;
                    }
                    else
                    {
                        // Hovering any other command closes the member list; staying on the pray
                        // row keeps it open.
                        if (row != PrayLine) CloseMemberList(); // the paths with no victim keep the box
                        Recolor(MenuX + 1, row * MenuStep + MenuY, MenuWidth, MenuStep,
                            TextColor, HighlightColor);
                    }
                }
            }
            else if (overMenu)
            {
                _ui.WaitForButtonRelease();
                clicked = true;
                mouse = _ui.Mouse;
                key = ((mouse.Y - MenuY) / MenuStep) switch
                {
                    0 => 0x324D, 1 => 0x264C, 2 => 0x1950, 3 => 0x2044, _ => 0,
                };
            }
            else if (_box != null) CloseMemberList();
            mouse = _ui.Mouse;
            // A left click in the 60-pixel panel strip at the praying member's 40-pixel band
            // abandons the prayer. For member 2 that band is y 80..119.
            if (mouse.Left && mouse.X < BoxWidth && mouse.Y / 40 == prayer.Member)
            {
                CloseMemberList();
                return null; // click the indicator
            }
            key = _ui.KeyAfterTheMouse(key, () => DrawAll(prayer));
            // A click only counts as a mouse prayer if no key was taken in the meantime.
            clicked = clicked && !_ui.KeyTaken;
            // Escape and D leave the menu
            if (key is 283 or 0x2044 or 0x2064)
            {
                CloseMemberList();
                return null;
            }
            // P prays
            if (key is 0x1950 or 0x1970)
            {
                // Mouse and keyboard are checked separately (PraysByMouse and CanPray). A refused
                // prayer skips OnKey and keeps looping.
                if (clicked ? prayer.PraysByMouse : prayer.CanPray)
                {
                    CloseMemberList();
                    // -1 is the whole-party choice; a member picked from the list returns its
                    // member index instead.
                    return -1;
                }
                continue;
            }
            OnKey(key, prayer);
        }
    }

    /// <summary>The less keys (L and -) and the more keys (M and +) change the favor offered.</summary>
    private void OnKey(int key, SaintPrayer prayer)
    {
        // The status is redrawn only when OfferLess or OfferMore reports a change.
        if (key is 0x0C2D or 0x264C or 0x266C or 0x4A2D ? prayer.OfferLess()
            : key is 0x0D2B or 0x324D or 0x326D or 0x4E2B ? prayer.OfferMore() : false)
            DrawStatus(prayer);
    }

    private void DrawAll(SaintPrayer prayer)
    {
        LoadBackground(prayer.Saint);
        // Only x 60..319 is redrawn, so the 60-pixel party panel on the left is kept.
        CopyBackground(BoxWidth, 0, 260, 200); // null_ovr077_40C5(60, 0, 260, 200)
        DrawStatus(prayer);
        DrawMenu(prayer);
        DrawInfo(prayer.Saint);
        _ui.Present(); // load_paint_screen
    }
    /// <summary>craft_place_name_and_picture (seg057:2907) picks sntback1 and sntback0.</summary>
    private void LoadBackground(int saint)
    {
        // A saint outside 0..135 has no code and uses sntback1. Codes 0..9 pick their own picture,
        // and 10..13 share sntback0; for example, 12 gives sntback0.
        int? backgroundCode = saint is >= 0 and < NumberOfSaints
            ? SaintTable.Of(saint).Background : null;
        var picture = backgroundCode switch
        {
            >= 0 and <= 9 => $"sntback{backgroundCode}",
            >= 10 and <= 13 => "sntback0",
            _ => "sntback1",
        };
        // With the picture missing, the palette is left as it is and every background copy becomes
        // a fill with colour 0xFF.
        _background = _ui.Assets.PictureExists(picture) ? _ui.Assets.Picture(picture) : null;
        if (_background != null) _canvas.UsePalette(_background);
    }
    /// <summary>Over the area being drawn, the picture or black beneath the list.</summary>
    private void CopyBackground(int x, int y, int width, int height)
    {
        if (_background == null)
        {
            _canvas.Fill(x, y, width, height, BoxBackground);
            return;
        }
        var pixels = _background.Image;
        // Copying stops at the picture's edges, so any part of the area outside the picture keeps
        // its old pixels.
        for (var row = y; row < y + height && row < pixels.Height; row++)
            for (var column = x; column < x + width && column < pixels.Width; column++)
                _canvas[column, row] = pixels.Pixels[row * pixels.Width + column];
    }

    /// <summary>
    /// The status line, 159..309 at 147: the remaining divine favor and the
    /// chance of success.
    /// </summary>
    private void DrawStatus(SaintPrayer prayer)
    {
        // Any change to the offer closes the member list. It reopens only once the pointer enters
        // the pray row from another row.
        CloseMemberList(); // Redraw removes the member list (seg056:1C41, :255A)
        CopyBackground(159, 147, 151, 8);
        // Favor is padded to two digits, so 5 shows as "05".
        _text.Draw(_canvas, 219, 147, $"DF Remaining: {prayer.FavorRemaining:00}",
            TextColor);
        _text.Draw(_canvas, 159, 147, $"Success: {prayer.ShownChance}", TextColor);
        _ui.Present();
    }

    private void DrawMenu(SaintPrayer prayer)
    {
        DrawLine(MenuY, " M", "ore divine favor is spent", TextColor);
        DrawLine(MenuY + MenuStep, " L", "ess divine favor is spent", TextColor);
        DrawLine(MenuY + 2 * MenuStep, " P", prayer.ChoosesMember ? "ray now for ..." : "ray now for the entire party",
            prayer.CanPray ? TextColor : DisabledColor);
        DrawLine(MenuY + 3 * MenuStep, " D", "on't pray right now", TextColor);
    }

    /// <summary>The 12 colour letter and the command (seg056:2AE0 and its menu rows).</summary>
    private void DrawLine(int y, string key, string rest, byte color)
    {
        // The key letter is drawn in colour 12, and the rest of the command starts where the
        // letter ended.
        var afterKey = _text.Draw(_canvas, MenuX, y, key, 12);
        _text.Draw(_canvas, afterKey, y, rest, color);
    }

    /// <summary>eight_cards_info (seg056:2E51 to :2F53): the name, the day and the description.</summary>
    private void DrawInfo(int saint)
    {
        var layout = new CardTextLayout(_text);
        var inBattle = InBattle?.Invoke() ?? false;
        layout.Draw(_canvas, TextPainter.Encode(SaintName(saint)), MenuX, 4, 154, // 2A39..2A42 and the 2DCF camera reset
            new() { Color = TextColor, Spacing = 8, DropCap = inBattle ? null : b => DropCaps.Get(_ui.Assets, b) }); // 515, the 16 by 45 range, zoomed=0
        _text.Draw(_canvas, 76, 173, "Saint Day", TextColor); // 29DB
        _text.Draw(_canvas, 98, 181, "is", TextColor);
        // off_saint_data[saint].feast_day (crot:4A8A, EA:23D0) and mes_repl_... seg006:29FF.
        if (saint < 0 || saint >= NumberOfSaints) return;
        var day = SaintTable.Of(saint).FeastDay;
        var date = $"{TextVariables.MonthNames[Quests.MonthOf(day)]} {Quests.DayOfMonth(day)}";
        var width = _text.Measure(date);
        // Dates narrower than 49 pixels are centred within 50 pixels from x = 75. A width of 30
        // starts at 85; anything wider is drawn from 75.
        var advance = width < BoxHeight - 1 ? width : BoxHeight; // center at 74 and 29EE
        _text.Draw(_canvas, (BoxHeight - advance) / 2 + 75, 189, date, TextColor); // 29F0
        layout.Draw(_canvas, TextPainter.Encode(_ui.Assets.SaintDescription(saint)), MenuX, 45 - 8, 156, // 2DF3: bx:258/287, info_window_ysize
            new() { Color = TextColor, Spacing = 8 }); // area stepped by the kind-0 hyphen
    }

    // DarklandList (DARKLAND.LST), the record read_the_list_files (seg056:2E51) opens; loaded once.

    private string SaintName(int saint)
    {
        // DARKLAND.LST is decoded on first use and kept for the life of the screen.
        _list ??= DarklandListDecoder.DecodeBytes(_ui.Assets.Files.Read("DARKLAND.LST"), "DARKLAND.LST");
        var saints = _list.Saints;
        if (saint >= 0 && saint < saints.Count) return saints[saint].FullName;
        // -1 names the last formula of the list; anything else has no name.
        if (saint == -1 && _list.Formulae.Count > 0) return _list.Formulae[^1].FullName;
        return "";
    }

    /// <summary>
    /// 250..309, 142..191: null_ovr056_21FF; the present members at 255/145.
    /// </summary>
    private void OpenMemberList(Party party)
    {
        // An open list is restored first. Saving again while it is shown would capture the box
        // itself and leave it behind on close.
        CloseMemberList();
        _box = _canvas.Save(BoxX, BoxY, BoxWidth, BoxHeight);
        _canvas.Fill(BoxX, BoxY, BoxWidth, BoxHeight, BoxBackground);
        var far = BoxX + BoxWidth - 1;
        // A one-pixel border in colour 1 is drawn on all four edges, inside the 60x50 area.
        _canvas.Fill(BoxX, BoxY, BoxWidth, 1, BoxBorder);
        _canvas.Fill(BoxX, BoxY + BoxHeight - 1, BoxWidth, 1, BoxBorder);
        _canvas.Fill(BoxX, BoxY, 1, BoxHeight, BoxBorder);
        _canvas.Fill(far, BoxY, 1, BoxHeight, BoxBorder);
        new CardTextLayout(_text).Draw(_canvas, TextPainter.Encode(MemberListText(party)),
            255, 145, 52, new() { Color = TextColor, Leading = 0 });
        _ui.Present();
    }

    /// <summary>
    /// word_3D02: the member names joined with newlines (seg056:254B..25BE;
    /// a lost member is left out either way).
    /// </summary>
    public static string MemberListText(Party party) =>
        string.Join('\n', party.Members.Where(m => m.IsPresent).Select(m => m.ShortName));
    private void CloseMemberList()
    {
        if (_box != null)
        {
            _canvas.Restore(_box); // modOvr_mouse_button_seg049_2046
            _box = null;
            _ui.Present();
        }
    }
    private void Recolor(int x, int y, int width, int height, byte from, byte to)
    {
        // Rows above the top (negative y) are never recoloured.
        if (y >= 0) _canvas.Recolor(x, y, width, height, from, to);
    }
}
