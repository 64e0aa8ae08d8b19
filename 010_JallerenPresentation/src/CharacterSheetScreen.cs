using System.Globalization;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Platform;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Presentation;

/// <summary>
/// A member's character sheet (F1 to F5, a portrait click), in a menu window beside the party
/// panel: name, age and status, the attributes as now and at most, and the skills; a second page
/// lists the saints the member knows, one of which can be prayed to, and a third the formulas the
/// member knows; a fourth (P) lists the member's pack, where W equips the chosen stack, D drinks it,
/// G gives one of it and A the whole stack to the next member, and M moves it up one. F1 to F5 or
/// a portrait turn to another member, L makes the member the leader, and the menu bar's keys pass
/// through. Save and Load are marked busy (2) while the sheet is up.
/// </summary>
public sealed class CharacterSheetScreen(GameUi ui, PartyPanel panel, IReadOnlyList<Formula> formulas,
    IReadOnlyList<string> saintNames, AlchemyScreen alchemy)
{
    private const byte Background = 255, TextColor = 15, ChosenColor = 11, HeadColor = 14, ShadowColor = 191;
    private const int WindowX = 66, WindowY = 10, WindowWidth = 248, WindowHeight = 180;
    private const int LeftX = 76, RightX = 196, TopY = 32, RowHeight = 9, Rows = 14;
    private const int CommandY = WindowY + WindowHeight - 14;

    /// <summary>The four pages of the sheet.</summary>
    private enum Page { Skills, Saints, Formulas, Pack }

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
                else if (Keys.IsLetter(key, 'p')) (page, chosen) = (page == Page.Pack ? Page.Skills : Page.Pack, 0);
                else if (page == Page.Pack && chosen < entries.Count && "wdgam".Contains(char.ToLowerInvariant(Keys.CharacterOf(key))))
                    chosen = UsePack(state, member, Keys.CharacterOf(key), chosen);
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

    /// <summary>The command line's key under a click: Leader, Saints, Formulas, Pack, Exit, a fifth of the window each.</summary>
    private static int CommandAt(int x) => ((x - WindowX) * 5 / WindowWidth) switch
    {
        0 => Keys.ForCharacter('L'),
        1 => Keys.ForCharacter('S'),
        2 => Keys.ForCharacter('F'),
        3 => Keys.ForCharacter('P'),
        _ => Keys.ForCharacter('E'),
    };

    /// <summary>
    /// A pack page key on the chosen stack, through the pack rules: W equips it, D drinks it (the rule
    /// drinks only a potion that can be drunk), G gives one and A the stack to the next member, M moves
    /// it up one. Gives the row chosen after, which follows a moved stack.
    /// </summary>
    private int UsePack(GameState state, int member, char letter, int chosen)
    {
        switch (char.ToLowerInvariant(letter))
        {
            case 'w': PackRules.Equip(state, member, chosen); break;
            case 'd': PotionEffects.DrinkFromPack(state, member, chosen); break;
            case 'g': PackRules.GiveOne(state, member, Next(state, member), chosen); break;
            case 'a': PackRules.GiveStack(state, member, Next(state, member), chosen); break;
            // Move does not check a negative index, so the top stack stays where it is.
            case 'm' when chosen > 0: PackRules.Move(state, member, chosen, chosen - 1); return chosen - 1;
        }
        return chosen;
    }

    /// <summary>
    /// Whom the pack page gives to: the next member present after the shown one, among those F1 to F5
    /// turn to, round to the first; the shown member itself when there is none, and the rules then
    /// give nothing.
    /// </summary>
    private int Next(GameState state, int member)
    {
        var size = PartySize?.Invoke() ?? state.Party.Members.Count;
        return Enumerable.Range(1, Math.Max(0, size - 1)).Select(i => (member + i) % size)
            .FirstOrDefault(m => state.Party.Slot(m).IsPresent, member);
    }

    /// <summary>The first row shown, so that the chosen row is in the window.</summary>
    private static int First(int chosen) => Math.Max(0, chosen - Rows + 1);

    /// <summary>The page's list: the saints the member knows, the formulas, or the pack's stacks (name, count,
    /// quality); the skills page has none.</summary>
    private List<(int Index, string Name)> Entries(GameState state, int member, Page page)
    {
        var who = state.Party.Slot(member);
        return page switch
        {
            Page.Saints => Enumerable.Range(0, saintNames.Count).Where(who.Saints.Contains)
                .Select(s => (s, saintNames[s])).ToList(),
            Page.Formulas => formulas.Where(f => who.Formulas.Contains(f.Index)).OrderBy(f => f.Index)
                .Select(f => (f.Index, f.Name)).ToList(),
            // Only the low 12 bits of a stack's code name the item.
            Page.Pack => who.Pack.Select((stack, i) => (i, FormattableString.Invariant(
                $"{state.Item(stack.Code & 4095).Name}  ({stack.Count,3}) {stack.Quality,2}q"))).ToList(),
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
            ui.Text.Draw(canvas, LeftX, TopY - RowHeight,
                page == Page.Saints ? "SAINTS KNOWN" : page == Page.Formulas ? "FORMULAS KNOWN" : "PACK", HeadColor);
            var first = First(chosen);
            for (var row = 0; row < Rows && first + row < entries.Count; row++)
                ui.Text.Draw(canvas, LeftX, TopY + row * RowHeight, entries[first + row].Name,
                    page != Page.Formulas && first + row == chosen ? ChosenColor : TextColor, WindowX + WindowWidth - 8);
            // The pack page's keys, on the line above the command line.
            string[] uses = ["ield", "rink", "ive one", "ll", "ove up"];
            for (var c = 0; page == Page.Pack && c < uses.Length; c++)
                ui.Text.Draw(canvas, WindowX + 8 + c * WindowWidth / 5, CommandY - RowHeight - 1,
                    ScreenDrawing.Hotkey("WDGAM"[c]) + uses[c], TextColor);
        }
        string[] commands = ["eader", "aints", "ormulas", "ack", "xit"];
        for (var c = 0; c < commands.Length; c++)
            ui.Text.Draw(canvas, WindowX + 8 + c * WindowWidth / 5, CommandY,
                ScreenDrawing.Hotkey("LSFPE"[c]) + commands[c], TextColor);
        ui.Present();
    }

    /// <summary>An enum name spelt out in words: DivineFavor gives "Divine Favor".</summary>
    private static string Words(string name) =>
        string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? " " + c : c.ToString()));
}
