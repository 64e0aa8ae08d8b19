/*
 * Runs a camp stay, in a town or in the wilderness, where the player picks an activity for each
 * party member and then spends days or leaves. Stay sets up music and a CampStay that holds
 * per-slot activity, gain and detail arrays. Run then loops over mouse and keyboard input, turning
 * clicks into key codes that HandleKey sends on to CampStay actions. Redraw rebuilds the
 * background, activity menu, party list and cost text, and _back holds the saved screen used to
 * erase regions before they are drawn again. Risk and the chosen teacher carry over between stays
 * in fields that are copied back in a finally block.
 */
namespace Jalleren.Presentation;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;

public sealed class CampScreen {
    private const byte TextColor = 15;
    private const byte PartyColor = 14;
    private const byte ChosenColor = 11;

    /// <summary>
    /// Activity menu rows sit 9 pixels apart starting at MenuTop, and party rows sit 18 pixels
    /// apart from the same top.
    /// </summary>
    private const int MenuX = 208;
    private const int MenuTop = 48;

    /// <summary>
    /// The teacher box height of 65 is fixed in OpenTeacherBox, while hover tests inside it stop at
    /// y 113.
    /// </summary>
    private const int TeacherBoxX = 245, TeacherBoxY = 45, TeacherBoxWidth = 73;
    /// <summary>
    /// Key codes keep the scan code in the high byte with a zero low byte; HandleKey accepts CtrlF1
    /// through CtrlF1 + 0x400, which is five codes, one per party index.
    /// </summary>
    private const int CtrlF1 = 0x5E00;
    private const int WildMusic = 21;

    /// <summary>
    /// These values outlive a single stay: they are fed into each new CampStay and read back from
    /// it when the stay ends.
    /// </summary>
    private int _risk, _dailyRisk;
    /// <summary>
    /// The buffer is allocated once and the same array is handed to every CampStay.
    /// </summary>
    private readonly int[] _teacherRows;
    private int _chosenTeacher;

    private GameState _s = null!;
    private CampStay _stay = null!;
    private SavedScreen _back = null!;
    private SavedRegion? _teacherBox;
    /// <summary>
    /// Slot index 0 to 4 of the party member whose activity the menu and hotkeys change.
    /// </summary>
    private int _chosen;

    private readonly GameUi ui;
    private readonly PartyPanel panel;
    private readonly IReadOnlyList<Formula> formulas;
    private readonly AlchemyScreen alchemy;
    private readonly CharacterSheetScreen sheet;
    public CampScreen(GameUi ui, PartyPanel panel, IReadOnlyList<Formula> formulas,
                      AlchemyScreen alchemy, CharacterSheetScreen sheet)
    {
        this.ui = ui;
        this.panel = panel;
        this.formulas = formulas;
        this.alchemy = alchemy;
        this.sheet = sheet;
        _teacherRows = new int[300];
    }

    /// <summary>
    /// Invoked with 2 when a stay begins and with 1 after Run returns true.
    /// </summary>
    public Action<int>? SaveAndLoad { get; set; }

    /// <summary>
    /// The mode is cast to CampPlace, and mode 1 selects the wild music. If Run returns false, no
    /// brewing is abandoned, the music is not restored and SaveAndLoad(1) is not called. The
    /// finally block still copies risk and teacher back when QuitGameException escapes.
    /// </summary>
    public void Stay(GameState state, int mode)
    {
        SaveAndLoad?.Invoke(2);
        ui.SaveMusic();
        ui.PlayMusic(mode == 1 ? WildMusic :
                     state.Random.Below(2) != 0 ? 9 : 10);
        _s = state;
        _stay = new CampStay(state, (CampPlace)mode, _teacherRows)
            { Risk = _risk, DailyRisk = _dailyRisk,
              ChosenTeacher = _chosenTeacher,
              Hourglass = h => Hourglass.Show(ui, state.Date, h) };
        try
        {
            if (Run()) { Brewing.AbandonAll(state); ui.RestoreMusic(); SaveAndLoad?.Invoke(1); }
        }
        finally { _risk = _stay.Risk; _chosenTeacher = _stay.ChosenTeacher; }
    }

    /// <summary>
    /// Starting risk is 0 if event 96 has started, otherwise event 97's value if that has started,
    /// otherwise 0. After the stay, _risk holds the updated value written back by Stay's finally
    /// block.
    /// </summary>
    public void CampInTheWild(GameState state, int dailyRisk)
    {
        _dailyRisk = dailyRisk;
        // Pending clicks and one key are drained so input from before the screen opened is not
        // acted on.
        ui.TakeLeftReleases();
        ui.TryReadKey(out _);
        _risk = state.Events.Started(96) ? 0 :
                state.Events.Started(97) ? state.Events.Value(97) : 0;
        Stay(state, 1);
        // The resulting risk is stored in a new event 97 with a random extra value of
        // Random.Below(48) plus 12.
        state.Events.Create(-2, -1, 0, 97, 0, _risk, 0,
            state.Random.Below(48) + 12, 0, 0);
    }

    private bool Wild => _stay.Place == CampPlace.Wilderness;

    /// <summary>
    /// _teacherBox is dropped because the background repaint covers it. _back is saved a second
    /// time after the menu is drawn, so the later CopyFrom calls erase the party list and cost
    /// areas back to a screen that still shows the menu.
    /// </summary>
    private void Redraw()
    {
        _teacherBox = null;
        _back = ScreenDrawing.DrawBackground(ui, panel, _s.Party, Wild ? "campwild" : "campcity");
        DrawActivityMenu();
        _back = ui.Canvas.SaveScreen();
        DrawPartyList();
        DrawCost();
    }

    private void DrawActivityMenu()
    {
        byte otherColor, prayerColor;
        // Enabled rows use prayerColor (10 in town, 8 in the wild), which matches the normal color
        // that Run restores when it removes a hover highlight.
        if (!Wild) { otherColor = 2; prayerColor = 10; }
        else { otherColor = 7; prayerColor = 8; }
        // Order must match MenuLines; the first entry, Just Relax, is always enabled.
        bool[] enabled =
        {
            true, _stay.CanRegainStrength(_chosen), _stay.CanPray(_chosen), _stay.CanDoAlchemy(_chosen),
            _stay.CanEarnMoney, _stay.CanGuard, _stay.TeachersHere,
        };
        for (int i = 0; i < MenuLines.Length; i++)
        {
            // Each line is split at '|' into the hotkey letter and the rest of the label.
            var parts = MenuLines[i].Split('|');
            ui.Text.Draw(ui.Canvas, MenuX, MenuTop + i * 9,
                ScreenDrawing.Hotkey(parts[0][0]) + parts[1],
                enabled[i] ? prayerColor : otherColor, int.MaxValue);
        }
    }

    private void DrawPartyList()
    {
        // Erases the 130 by 90 party area from _back before drawing, so text that was there before
        // does not stay on screen.
        ui.Canvas.CopyFrom(_back, 70, 45, 130, 90);
        for (int slot = 0; slot < 5; slot++)
        {
            Character member = _s.Party.Slot(slot);
            // Slots whose member is not able are left blank. Row y is slot * 18 + 48, so slot 2 is
            // drawn at 84.
            if (member.IsAble)
            {
                byte color = _chosen == slot ? ChosenColor : PartyColor;
                int y = slot * 18 + MenuTop;
                ui.Text.Draw(ui.Canvas, 73, y, member.ShortName + "...", color, int.MaxValue);
                // The activity value indexes ActivityTexts, where {0} takes the gain and {1} the
                // detail.
                string text = string.Format(CultureInfo.InvariantCulture,
                    ActivityTexts[(int)_stay.Activity[slot]], _stay.Gain[slot], _stay.Detail[slot]);
                ScreenDrawing.Wrapped(ui, text, 80, 120, y, color, 8, 0);
            }
        }
    }

    private void DrawCost()
    {
        string text;
        if (Wild)
        {
            // Integer division shows risk in fifths, so a Risk of 23 is shown as 4.
            text = $"You live off the land, but the lord may be upset if you are caught. After {_stay.Days} days the risk is {_stay.Risk / 5}";
        }
        else
        {
            int cost = _stay.DayCost();
            int price = _stay.LodgingPrice;
            // The price is in pfennigs at 12 per groschen, so 30 is shown as 2gr, 6pf.
            string offer = $"You consider staying here today, at {price / 12}gr, {price % 12}pf.";
            Money purse = _s.Party.Purse;
            if (cost > 0 && purse < Money.FromPfennigs(cost))
            {
                text = offer + "  But, you do not have enough money.   For the day you will:";
            }
            else
            {
                // A positive cost is taken from the purse; a zero or negative cost means the day
                // pays, so its negation is added.
                Money left = cost > 0 ? purse.Subtract(0, 0, cost) : purse.Add(0, 0, -cost);
                text = offer + (cost > 0 ? "  That will leave you with " : "  With work that will leave you with ")
                    + $"{left.Florins}fl, {left.Groschen}gr, {left.Pfennigs}pf.   For the day you will:";
            }
        }
        // The text area is restored from _back before wrapping, so a shorter new message leaves no
        // old words behind.
        ui.Canvas.CopyFrom(_back, 80, 18, 230, 28);
        ScreenDrawing.Wrapped(ui, text, 220, 80, 18, TextColor, 8, 1);
        ui.Text.Draw(ui.Canvas, 75, 164, "You decide to...", TextColor, int.MaxValue);
        ui.Text.Draw(ui.Canvas, 95, 172, ScreenDrawing.Hotkey('S') + "pend a day, doing the above", PartyColor, int.MaxValue);
        ui.Text.Draw(ui.Canvas, 95, 181, ScreenDrawing.Hotkey('L') + "eave", PartyColor, int.MaxValue);
    }

    /// <summary>
    /// Returns true when the player leaves, a day ends the stay or key 283 arrives. Returns false
    /// only when a click in the left strip hits an empty party slot.
    /// </summary>
    private bool Run()
    {
        _chosen = 0;
        _teacherBox = null;
        using (ui.UseSelectionList(() => true))
        {
            ui.TakeLeftReleases();
            Redraw();
            ui.WaitForButtonRelease();
            // Hover state: lastMenuItem is the highlighted row or -1 for none, lastWhere records
            // whether that row is in the bottom choices (1) or the activity menu (2), and
            // lastTeacher is the highlighted teacher row.
            int lastMenuItem = -1;
            int lastWhere = 0;
            int lastTeacher = -1;
            int key;
            do
            {
                key = 0;
                // kind is 0 when no left release happened; kx and ky are the release position,
                // while m is the current pointer used for hover.
                var (kind, kx, ky) = ui.TakeLeftReleases();
                var m = ui.Mouse;
                // This is true only while the teacher box is open.
                bool inboard = _teacherBox is not null &&
                               m.X > TeacherBoxX && m.X < TeacherBoxX + TeacherBoxWidth &&
                               m.Y > MenuTop && m.Y < 113;
                int area = AreaAt(m.X, m.Y);
                if (inboard && kind == 0)
                {
                    // For example, pointer y 70 gives teacher row 2; the old row and the new row
                    // swap colors 8 and 9.
                    int listed = (m.Y - MenuTop) / 9;
                    if (listed != lastTeacher)
                    {
                        ui.Canvas.Recolor(TeacherBoxX + 1, lastTeacher * 9 + MenuTop,
                            TeacherBoxWidth - 1, 9, 9, 8);
                        lastTeacher = listed;
                        ui.Canvas.Recolor(TeacherBoxX + 1, listed * 9 + MenuTop,
                            TeacherBoxWidth - 1, 9, 8, 9);
                    }
                }
                else if (inboard)
                {
                    ui.WaitForButtonRelease();
                    key = TeacherKey((ui.Mouse.Y - MenuTop) / 9);
                }
                else if (kind == 0 && area == 1)
                {
                    // Pointer y 175 gives row 0 (Spend) and y 182 gives row 1 (Leave); highlights
                    // are drawn at 172 + 9 * row.
                    int item = (m.Y - 170) / 9;
                    if (item != lastMenuItem)
                    {
                        ui.Canvas.Recolor(71, lastMenuItem * 9 + 172, 237, 8, ChosenColor, PartyColor);
                        lastMenuItem = item;
                        ui.Canvas.Recolor(71, item * 9 + 172, 237, 8, PartyColor, ChosenColor);
                        lastWhere = 1;
                    }
                }
                else if (kind == 0 && area == 2)
                {
                    // Pointer y 100 gives row 6, the Train row. The open teacher box is closed on
                    // every row change and reopened only on that row when teachers are present.
                    int item = (m.Y - TeacherBoxY) / 9;
                    if (item != lastMenuItem)
                    {
                        CloseTeacherBox();
                        byte normal = Wild ? (byte)8 : (byte)10;
                        ui.Canvas.Recolor(206, lastMenuItem * 9 + 47, 101, 8, ChosenColor, normal);
                        lastMenuItem = item;
                        ui.Canvas.Recolor(206, item * 9 + 47, 101, 8, normal, ChosenColor);
                        if (item == 6 && _stay.TeachersHere)
                        {
                            OpenTeacherBox();
                            lastTeacher = -1;
                        }
                        lastWhere = 2;
                    }
                }
                else
                {
                    // A release is judged at its own coordinates and turned into the key code its
                    // area stands for.
                    int where = kind != 0 ? AreaAt(kx, ky) : 0;
                    if (where != 0)
                    {
                        key = KeyForArea(where, kx, ky);
                        ui.WaitForButtonRelease();
                    }
                    else if (lastMenuItem != -1)
                    {
                        // When the pointer leaves every area, the highlight and any teacher box
                        // are removed.
                        CloseTeacherBox();
                        if (lastWhere == 1)
                            ui.Canvas.Recolor(71, lastMenuItem * 9 + 172, 237, 8, ChosenColor, PartyColor);
                        else
                            ui.Canvas.Recolor(206, lastMenuItem * 9 + 47, 101, 8, ChosenColor, Wild ? (byte)8 : (byte)10);
                        lastMenuItem = -1;
                    }
                }
                if (kind != 0 && kx < 60)
                {
                    ui.WaitForButtonRelease();
                    // Left strip rows are 40 pixels tall, so ky 95 selects slot 2.
                    int row = ky / 40;
                    if (!_s.Party.Slot(row).IsPresent) return false;
                    sheet.Show(_s, row);
                    Redraw();
                    ui.WaitForButtonRelease();
                    ui.TakeLeftReleases();
                    key = 0;
                }
                key = ui.KeyAfterTheMouse(key, Redraw, false);
                if (key == 283) return true;
            } while (key == 0 || !HandleKey(key));
            return true;
        }
    }

    /// <summary>
    /// Area 2 is the activity menu, 3 the party list and 1 the bottom choices, with exclusive
    /// bounds; any other point is 0.
    /// </summary>
    private static int AreaAt(int x, int y) => x is > 205 and < 308 && y is > TeacherBoxY and < 110
        ? 2
        : x is > 70 and < 200 && y is > TeacherBoxY and < 135
            ? 3
            : x is > 70 and < 308 && y is > 170 and < 188
                ? 1
                : 0;

    private int TeacherKey(int row)
    {
        // A row counts only if it is below the number of event 40 entries at the current location.
        // The chosen row is stored, and a 'T' key is returned so HandleKey starts training.
        if (_s.Events.CountAt(40, _s.CurrentLocation) > row)
        {
            _stay.ChosenTeacher = row;
            CloseTeacherBox();
            return Keys.ForCharacter('T');
        }
        return 0;
    }

    private int KeyForArea(int area, int x, int y)
    {
        switch (area)
        {
        case 1:
            // Row 0 is Spend; any other row yields 283, which Run treats as leaving.
            return (y - 170) / 9 != 0 ? 283 : Keys.ForCharacter('S');
        case 2:
            int row = (y - TeacherBoxY) / 9;
            // The row picks the menu line's hotkey letter, so row 2 gives 'P'.
            return row < MenuLines.Length ? Keys.ForCharacter(MenuLines[row][0]) : 0;
        case 3:
            int member = (y - TeacherBoxY) / 18;
            // Member 3 becomes the '4' key, which HandleKey turns back into slot 3.
            return member < 5 && _s.Party.Slot(member).IsPresent ? Keys.ForCharacter((char)('1' + member)) : 0;
        default:
            return 0;
        }
    }

    /// <summary>
    /// Returns true to close the screen. The function key range opens a character sheet at index
    /// (key &gt;&gt; 8) - 0x3B, so 0x3D00 opens member 2.
    /// </summary>
    private bool HandleKey(int key)
    {
        int member = _chosen;
        if (key is >= 0x3B00 and <= 0x3F00 && (key & 0xFF) == 0)
        {
            sheet.Show(_s, (key >> 8) - 0x3B);
            Redraw();
            ui.WaitForButtonRelease();
            ui.TakeLeftReleases();
            return false;
        }

        if (key is >= CtrlF1 and <= CtrlF1 + 0x400 && (key & 0xFF) == 0)
        {
            // For example, 0x5F00 gives index 1; only an able member becomes leader, and then the
            // side panel is redrawn.
            int index = (key >> 8) - 0x5E;
            if (index < _s.Party.Members.Count && _s.Party.Members[index].IsAble)
            {
                _s.Party.LeaderIndex = index;
                panel.Draw(ui.Canvas, _s.Party);
            }
            return false;
        }

        // The stay's risk is still saved by the finally block in Stay as this exception passes
        // through it.
        if (key == 4096)
        {
            Brewing.AbandonAll(_s);
            throw new QuitGameException();
        }

        char ch = Keys.CharacterOf(key);
        if (ch is >= '1' and <= '5')
        {
            // Key '3' selects slot 2.
            _chosen = Keys.CharacterOf(key) - '1';
            DrawPartyList();
            DrawActivityMenu();
            return false;
        }

        // Simple activities fall through to the shared redraw of party list and cost below.
        // Alchemy and training redraw the whole screen and return early.
        switch (char.ToLowerInvariant(Keys.CharacterOf(key)))
        {
        case 'j':
            _stay.Relax(member, formulas);
            break;
        case 'r':
            _stay.RegainStrength(member, formulas);
            break;
        case 'p':
            _stay.Pray(member, formulas);
            break;
        case 'a':
            if (_stay.CanDoAlchemy(member))
            {
                _stay.DoAlchemy(member, () => alchemy.Use(_s, member, (int)_stay.Place));
                Redraw();
            }
            return false;
        case 'e':
            _stay.EarnMoney(member, formulas);
            break;
        case 'g':
            _stay.Guard(member, formulas);
            break;
        case 't':
            if (_stay.TeachersHere)
            {
                _stay.Train(member, formulas);
                Redraw();
            }
            return false;
        case 'l':
            return true;
        case 's':
            return SpendADay();
        default:
            return MoveChoice(key);
        }

        DrawPartyList();
        DrawCost();
        return false;
    }

    private bool SpendADay()
    {
        // A day that ends as Over closes the screen the same way Leave does.
        if (_stay.SpendDay() == StayEnd.Over)
            return true;
        // Otherwise the new day's state is redrawn and leftover input is cleared.
        Redraw();
        ui.WaitForButtonRelease();
        ui.TakeLeftReleases();
        return false;
    }

    private bool MoveChoice(int key)
    {
        // The first three codes step backward and 0x5000 steps forward, wrapping across five slots
        // and skipping empty ones; from slot 0, backward wraps to 4. Any other key returns false
        // without redrawing.
        if (key is 0x4800 or 0x4B00 or 0x4D00)
        {
            do { _chosen--; if (_chosen < 0) _chosen = 4; } while (!_s.Party.Slot(_chosen).IsPresent);
        }
        else if (key == 0x5000)
        {
            // _chosen may reach 5 or more before the modulo, so a forward step from slot 4 ends at
            // 0.
            do { _chosen++; } while (!_s.Party.Slot(_chosen % 5).IsPresent);
            _chosen %= 5;
        }
        else return false;

        DrawPartyList();
        DrawActivityMenu();
        return false;
    }

    private void OpenTeacherBox()
    {
        Canvas canvas = ui.Canvas;
        // One skill name per line, in TeacherList order, so line n lines up with hover row n at 9
        // pixels per row.
        string text = string.Join("\n", _stay.TeacherList().Select(skill => MemberRules.SkillNames[skill]));
        // The region is saved before it is filled so CloseTeacherBox can put it back.
        _teacherBox = canvas.Save(TeacherBoxX, TeacherBoxY, TeacherBoxWidth, 65);
        canvas.Fill(TeacherBoxX, TeacherBoxY, TeacherBoxWidth, 65, 255);
        canvas.Outline(TeacherBoxX, TeacherBoxY, 72, 64, 1);
        ScreenDrawing.Wrapped(ui, text, 65, 250, MenuTop, 8, 9, 0);
    }

    private void CloseTeacherBox()
    {
        // Nulling the field after restoring makes repeated calls harmless.
        if (_teacherBox != null) { ui.Canvas.Restore(_teacherBox); _teacherBox = null; }
    }

    /// <summary>
    /// Indexed by the activity value of a slot; {0} is the gain and {1} the detail.
    /// </summary>
    private static readonly string[] ActivityTexts =
    {
        "Relaxes",
        "Regain strength (gain {0})",
        "Pray for divine favor (gain {0})",
        "Make {0} {1}",
        "Earn {0} pf/day as {1}",
        "Maintain camp, food",
        "Train or Study ({1})",
    };

    /// <summary>
    /// The order must match the enabled array in DrawActivityMenu, and each first letter is the key
    /// that HandleKey handles.
    /// </summary>
    private static readonly string[] MenuLines =
    {
        "J|ust Relax",
        "R|egain Strength",
        "P|ray for divine favor",
        "A|lchemy work",
        "E|arn a little money",
        "G|uard the camp",
        "T|rain or study",
    };
}
