using System.Globalization;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Jalleren.Platform;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Presentation;

/// <summary>
/// A member's character sheet (F1 to F5, a portrait click), in a menu window beside the party
/// panel: name, age and status, the attributes as now and at most, and the skills; a second page
/// lists the saints the member knows, one of which can be prayed to, and a third the formulas the
/// member knows. F1 to F5 or a portrait turn to another member, L makes the member the leader, and
/// the menu bar's keys pass through. Save and Load are marked busy (2) while the sheet is up.
/// </summary>
public sealed class CharacterSheetScreen(GameUi ui, PartyPanel panel, IReadOnlyList<Formula> formulas,
    IReadOnlyList<string> saintNames, AlchemyScreen alchemy)
{
    private const byte Background = 255, TextColor = 15, ChosenColor = 11, HeadColor = 14, ShadowColor = 191;
    private const int WindowX = 66, WindowY = 10, WindowWidth = 248, WindowHeight = 180;
    private const int LeftX = 76, RightX = 196, TopY = 32, RowHeight = 9, Rows = 14;
    private const int CommandY = WindowY + WindowHeight - 14;

    /// <summary>The three pages of the sheet.</summary>
    private enum Page { Skills, Saints, Formulas }

    /// <summary>Marks the Save and Load items busy (2) while the sheet is up and free (1) after.</summary>
    public Action<int>? SaveAndLoad { get; set; }

    /// <summary>Asked with every key the sheet does not use itself; true when the menu bar took it.</summary>
    public Func<int, bool>? MenuBarKey { get; set; }

    /// <summary>Prays with the member (first) to a saint the member knows (second).</summary>
    public Action<int, int>? ShowSaint { get; set; }

    /// <summary>True for a member whose sheet cannot be shown now (the caller tells the player why).</summary>
    public Func<int, bool>? CannotView { get; set; }

    /// <summary>How many members F1 to F5 and the portraits can turn to; the party's own count when not set.</summary>
    public Func<int>? PartySize { get; init; }

    /// <summary>Shows the member's sheet until the player leaves it.</summary>
    public void Show(GameState state, int member)
    {
        if (CannotView?.Invoke(member) == true) return;
        SaveAndLoad?.Invoke(2);
        var page = Page.Skills;
        var chosen = 0;
        try
        {
            ui.WaitForButtonRelease();
            while (true)
            {
                var entries = Entries(state, member, page);
                chosen = Math.Clamp(chosen, 0, Math.Max(0, entries.Count - 1));
                Draw(state, member, page, entries, chosen);
                var action = ui.WaitForAction();
                var key = action.Key;
                if (action.IsLeftClick)
                {
                    key = 0;
                    ui.WaitForButtonRelease();
                    if (action.X < PartyPanel.Width) key = Keys.F1 + (action.Y / PartyPanel.RowHeight << 8);
                    else if (action.Y >= CommandY) key = CommandAt(action.X);
                    else if (page != Page.Skills && action.Y >= TopY && (action.Y - TopY) / RowHeight < Rows)
                    {
                        chosen = First(chosen) + (action.Y - TopY) / RowHeight;
                        key = Keys.Enter;
                    }
                }
                if (key == Keys.Escape || action.IsRightClick || Keys.IsLetter(key, 'e')) break;
                if (key is >= Keys.F1 and <= Keys.F5 && (key & 0xFF) == 0)
                {
                    var other = (key >> 8) - (Keys.F1 >> 8);
                    if (other < (PartySize?.Invoke() ?? state.Party.Members.Count)
                        && state.Party.Slot(other).IsPresent && CannotView?.Invoke(other) != true)
                        (member, chosen) = (other, 0);
                }
                else if (Keys.IsLetter(key, 'l') && state.Party.Slot(member).IsAble) state.Party.LeaderIndex = member;
                else if (Keys.IsLetter(key, 's')) (page, chosen) = (page == Page.Saints ? Page.Skills : Page.Saints, 0);
                else if (Keys.IsLetter(key, 'f')) (page, chosen) = (page == Page.Formulas ? Page.Skills : Page.Formulas, 0);
                else if (key == Keys.Up) chosen--;
                else if (key == Keys.Down) chosen++;
                else if (key == Keys.Enter && page == Page.Saints && chosen < entries.Count)
                    ShowSaint?.Invoke(member, entries[chosen].Index);
                else if (key != 0) MenuBarKey?.Invoke(key);
            }
        }
        finally
        {
            Array.Clear(ui.PanelSelection);
            SaveAndLoad?.Invoke(1);
            ui.WaitForButtonRelease();
            ui.TakeLeftReleases();
        }
    }

    /// <summary>The command line's key under a click: Leader, Saints, Formulas, Exit, a quarter of the window each.</summary>
    private static int CommandAt(int x) => ((x - WindowX) * 4 / WindowWidth) switch
    {
        0 => Keys.ForCharacter('L'),
        1 => Keys.ForCharacter('S'),
        2 => Keys.ForCharacter('F'),
        _ => Keys.ForCharacter('E'),
    };

    /// <summary>The first row shown, so that the chosen row is in the window.</summary>
    private static int First(int chosen) => Math.Max(0, chosen - Rows + 1);

    /// <summary>The page's list: the saints the member knows, or the formulas; the skills page has none.</summary>
    private List<(int Index, string Name)> Entries(GameState state, int member, Page page)
    {
        var who = state.Party.Slot(member);
        return page switch
        {
            Page.Saints => Enumerable.Range(0, saintNames.Count).Where(who.Saints.Contains)
                .Select(s => (s, saintNames[s])).ToList(),
            Page.Formulas => formulas.Where(f => who.Formulas.Contains(f.Index)).OrderBy(f => f.Index)
                .Select(f => (f.Index, f.Name)).ToList(),
            _ => [],
        };
    }

    /// <summary>The panel with the member lit, the window, its page and its command line.</summary>
    private void Draw(GameState state, int member, Page page, List<(int Index, string Name)> entries, int chosen)
    {
        var canvas = ui.Canvas;
        var who = state.Party.Slot(member);
        Array.Clear(ui.PanelSelection);
        ui.PanelSelection[member] = true;
        panel.Draw(canvas, state.Party);
        ScreenDrawing.FrameBox(canvas, ui.Assets.CommonSprites, WindowX, WindowY, WindowWidth, WindowHeight, Background);
        var head = who.Name + (state.Party.LeaderIndex == member ? " (Leader)" : "");
        ui.Text.Draw(canvas, LeftX + 1, WindowY + 7, head, ShadowColor);
        ui.Text.Draw(canvas, LeftX, WindowY + 6, head, HeadColor);
        ui.Text.Draw(canvas, LeftX, WindowY + 15, $"Age {who.Age}, {who.Status}", TextColor);
        if (page == Page.Skills)
        {
            ui.Text.Draw(canvas, LeftX, TopY, "ATTRIBUTES", HeadColor);
            for (var a = 0; a < Character.AttributeCount; a++)
            {
                var y = TopY + (a + 1) * RowHeight;
                ui.Text.Draw(canvas, LeftX, y, Words(((Attribute)a).ToString()), TextColor);
                ui.Text.Draw(canvas, LeftX + 76, y, $"{who[(Attribute)a]}/{who.Maximum((Attribute)a)}", TextColor);
            }
            ui.Text.Draw(canvas, RightX, WindowY + 15, "SKILLS", HeadColor);
            for (var s = 0; s < Character.SkillCount; s++)
            {
                // The skills take the right column, the ones past it under the attributes.
                var (x, y) = s < 16 ? (RightX, WindowY + 15 + (s + 1) * RowHeight) : (LeftX, TopY + (s - 16 + 9) * RowHeight);
                ui.Text.Draw(canvas, x, y, Words(((Skill)s).ToString()), TextColor, x + 90);
                ui.Text.Draw(canvas, x + 94, y, who[(Skill)s].ToString(CultureInfo.InvariantCulture), TextColor);
            }
        }
        else
        {
            ui.Text.Draw(canvas, LeftX, TopY - RowHeight, page == Page.Saints ? "SAINTS KNOWN" : "FORMULAS KNOWN", HeadColor);
            var first = First(chosen);
            for (var row = 0; row < Rows && first + row < entries.Count; row++)
                ui.Text.Draw(canvas, LeftX, TopY + row * RowHeight, entries[first + row].Name,
                    page == Page.Saints && first + row == chosen ? ChosenColor : TextColor, WindowX + WindowWidth - 8);
        }
        string[] commands = ["eader", "aints", "ormulas", "xit"];
        for (var c = 0; c < commands.Length; c++)
            ui.Text.Draw(canvas, WindowX + 8 + c * WindowWidth / 4, CommandY,
                ScreenDrawing.Hotkey("LSFE"[c]) + commands[c], TextColor);
        ui.Present();
    }

    /// <summary>An enum name spelt out in words: DivineFavor gives "Divine Favor".</summary>
    private static string Words(string name) =>
        string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
