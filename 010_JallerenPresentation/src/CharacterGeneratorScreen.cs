/*
 * Runs one interactive character-creation session over a CharacterCreation model, which holds the
 * stage, cursor, values and outcomes while this class only draws and translates input. Run resets
 * the model, paints the background picture into the off-screen canvas _back, and then loops: it
 * advances the bubble animation, highlights the hovered list row, and polls for input. Click and
 * RightClick turn mouse positions into the same integer key codes the keyboard produces, so Handle
 * routes both through one path. Drawing repairs regions by copying them back from _back before
 * redrawing text, so _back must hold the background before any panel is drawn.
 */
using System;
using System.Linq;
using Jalleren.Content;
using Jalleren.Content.Formats.Characters;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core.Characters;
using Jalleren.Core.Characters.Creation;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
namespace Jalleren.Presentation;
/// <summary>The Character Generator room.</summary>
public sealed class CharacterGeneratorScreen
{
    /// <summary>
    /// Palette indices. Recolor swaps one index for another inside a rectangle, so row selection is
    /// shown by turning Shadow pixels into Selected and back again.
    /// </summary>
    private const byte Shadow = 191, Ink = 0, Highlight = 9, Selected = 10;
    /// <summary>
    /// Each list row is RowHeight pixels tall, starting at ListTop. BubbleFrames is how many loop
    /// passes each bubble frame stays on screen.
    /// </summary>
    private const int ListX = 64, ListTop = 45, RowHeight = 11, BubbleFrames = 6;
    /// <summary>
    /// Handle treats these codes as raise and lower. Click, RightClick and SelectRow return them so
    /// that mouse actions reuse the keyboard path.
    /// </summary>
    private const int Plus = 3371, Minus = 3117;
    private const int EscapeKey = 283, QuitKey = 4096, EqualsKey = 3389, KeypadPlusKey = 20011, KeypadMinusKey = 18989;
    private const int UpKey = 18432, LeftKey = 19200, RightKey = 19712, DownKey = 20480;
    private const int FormulasButtonKey = 20530, SaintsButtonKey = 20787;
    private static readonly string[] AttributeLabels = { "End", "Str", "Agl", "Per", "Int", "Chr", "DF " };
    private static readonly string[] SkillLabels =
    {
        "wEdg", "wImp", "wFll", "wPol", "wThr", "wBow", "wMsD", "Alch", "Relg", "Virt",
        "SpkC", "SpkL", "R&W", "Heal", "Artf", "Stlh", "StrW", "Ride", "WdWs",
    };
    /// <summary>
    /// Holds -1 when no row is highlighted. It is static, so every instance shares it.
    /// </summary>
    private static int s_hovered = -1;
    private readonly GameUi _ui;
    private readonly CreationData _data;
    private readonly WorldData _world;
    private readonly CharacterCreation _creation;
    private readonly Pic _button;
    private readonly Pic[] _bubbles;
    private readonly Pic _bubbleBack;
    /// <summary>
    /// Off-screen copy of the background. CopyBack and DrawAll restore screen regions from it.
    /// </summary>
    private readonly Canvas _back = new(new Jalleren.Platform.Screen());
    private int _bubbleFrame;
    private long _frames;
    /// <summary>
    /// An action captured by WaitThenRedraw, to be handled by the next pass of Run instead of
    /// polling.
    /// </summary>
    private PlayerAction? _pending;
    /// <summary>Prepare the screen for one creation session.</summary>
    public CharacterGeneratorScreen(GameUi ui, CreationData data, WorldData world, CharacterCreation creation)
    {
        _ui = ui;
        _data = data;
        _world = world;
        _creation = creation;
        _button = ui.Assets.Picture("buttona");
        // Loads bubble01 to bubble05. AnimateBubble cycles through them modulo the array length.
        _bubbles = Enumerable.Range(1, 5).Select(i => ui.Assets.Picture($"bubble{i:00}")).ToArray();
        _bubbleBack = ui.Assets.Picture("bublback");
    }
    private Canvas Screen => _ui.Canvas;
    private TextPainter Text => _ui.Text;
    /// <summary>Run until the character is finished or creation is abandoned.</summary>
    /// <returns>The made character when Finished;  otherwise none.</returns>
    public Character? Run()
    {
        _creation.Reset();
        using var list = _ui.UseSelectionList(() => true);
        var source = _ui.Assets.Picture("chargen");
        // Draws into _back rather than the screen. DrawAll then copies the whole of _back to the
        // screen.
        _back.DrawPicture(source, 0, 0, false);
        Screen.UsePalette(source);
        DrawAll();
        while (true)
        {
            AnimateBubble();
            Hover();
            // A pending action takes priority over polling. It is cleared right away so that it is
            // handled only once.
            var action = _pending ?? _ui.PollWithoutBar(true);
            _pending = null;
            if (action is not { } input)
            {
                _ui.Idle();
                continue;
            }
            int key = input.IsLeftClick ? Click(input.X, input.Y)
                : input.IsRightClick ? RightClick(input.X, input.Y) : input.Key;
            if (key == EscapeKey)
            {
                // Escape steps back one stage. When Back reports Left, the session ends with no
                // character.
                if (_creation.Back() == CreationOutcome.Left) return Leave(null);
                DrawAll();
                continue;
            }
            if (key == 0) continue;
            var outcome = Handle(key);
            if (outcome == CreationOutcome.Finished) break;
            if (outcome == CreationOutcome.Left) return Leave(null);
        }
        // Only reached through the Finished break.
        return Leave(_creation.Finished);
    }
    private Character? Leave(Character? made)
    {
        // Waits for the mouse to be released and consumes any queued left releases before
        // returning.
        ScreenDrawing.WaitForRelease(_ui);
        _ui.TakeLeftReleases();
        return made;
    }
    /// <summary>Translate a click inside the active list into the key the row-wise handler expects.</summary>
    private int Click(int x, int y)
    {
        var stage = _creation.Stage;
        if (x > ListX && x < 174 && y > ListTop && y < 199)
        {
            // Rows are 1-based here. For example, y=60 gives (60-45)/11+1 = 2.
            int row = (y - ListTop) / RowHeight + 1;
            // In the skills stage, row 1 yields no key while Age is above 65.
            return stage == CreationStage.OccupationSkills && row == 1 && _creation.Age > 65 ? 0 : row;
        }
        if (stage == CreationStage.ChildhoodAttributes && x > 196 && x < 236 && y > 18 && y < 77)
        {
            // Attribute rows are 8 pixels tall from y=18, so y can give rows 0 to 7. Only rows 0
            // to 5 are selectable.
            int row = (y - 18) / 8;
            return row < 6 ? SelectRow(row, 197, 38) : 0;
        }
        if (stage == CreationStage.OccupationSkills && x > 245 && x < 315 && y > 18 && y < 185)
        {
            int row = (y - 18) / 8;
            // Rows 7 and 14 fall in the gaps between the three skill blocks that DrawPanel draws.
            return row is 7 or 14 ? 0 : SelectRow(row, 246, 68);
        }
        // In both EP-spending stages, a left click in this area always acts as Minus.
        if ((stage == CreationStage.ChildhoodAttributes || stage == CreationStage.OccupationSkills) && x > 195 && x < 235 && y > 95 && y < 165)
            return Minus;
        if (stage >= CreationStage.Occupation && x > 174 && x < 234 && y > 168 && y < 180) return FormulasButtonKey;
        if (stage >= CreationStage.Occupation && x > 174 && x < 234 && y > 184 && y < 196) return SaintsButtonKey;
        return 0;
    }
    /// <summary>Right-clicking a value row lowers it.</summary>
    private int RightClick(int x, int y)
    {
        var stage = _creation.Stage;
        if (stage == CreationStage.ChildhoodAttributes && x > 196 && x < 236 && y > 18 && y < 77)
        {
            int row = (y - 18) / 8;
            return row < 6 ? SelectRow(row, 197, 38, Minus) : 0;
        }
        if (stage == CreationStage.OccupationSkills && x > 245 && x < 315 && y > 18 && y < 185)
        {
            int row = (y - 18) / 8;
            return row is 7 or 14 ? 0 : SelectRow(row, 246, 68, Minus);
        }
        return 0;
    }
    /// <summary>Inverse the newly indicated panel row, remembering where the indicator was.</summary>
    private int SelectRow(int row, int x, int width, int act = Plus)
    {
        // Only clicking the row already selected returns the action. For example, with the cursor
        // on 2, clicking row 4 just moves the highlight and returns 0, and a second click on row 4
        // returns act.
        int press = _creation.Cursor == row ? act : 0;
        // The old row is unhighlighted before the model's cursor changes, because its position is
        // read from Cursor.
        Screen.Recolor(x, _creation.Cursor * 8 + 20, width, 8, Selected, Shadow);
        _creation.SelectRow(row);
        Screen.Recolor(x, row * 8 + 20, width, 8, Shadow, Selected);
        return press;
    }
    /// <summary>Inverse the list row under the mouse while its panel is displayed.</summary>
    private void Hover()
    {
        var mouse = _ui.Mouse;
        // Ignored while the left button is held or the mouse is outside the list.
        if (mouse.Left || mouse.X <= ListX || mouse.X >= 174 || mouse.Y <= ListTop || mouse.Y >= 199) return;
        // Zero-based, unlike Click.
        int row = (mouse.Y - ListTop) / RowHeight;
        if (row == s_hovered) return;
        if (s_hovered != -1) Screen.Recolor(65, s_hovered * RowHeight + 47, 108, RowHeight, Highlight, Ink);
        s_hovered = row;
        Screen.Recolor(65, row * RowHeight + 47, 108, RowHeight, Ink, Highlight);
        // Redrawing the panel lets ShownEntry(s_hovered) preview the hovered background or
        // occupation.
        if (_creation.Stage is CreationStage.FamilyBackground or CreationStage.Occupation && row < _creation.Choices.Count)
            DrawPanel();
    }
    /// <summary>Route one activation key through the current stage.</summary>
    private CreationOutcome Handle(int key)
    {
        // The key's character, lowercased. It is used for letter shortcuts and for '+', '-', '2'
        // and '3'.
        char c = char.ToLowerInvariant(Keys.CharacterOf(key));
        if (_creation.Stage == CreationStage.OccupationSkills && key > 255)
            key = c switch { 'b' => 2, 'k' => 3, 'n' => 1, _ => key };
        // Numeric codes 1 to 15, including rows returned by Click, pass through as selections. Any
        // other key becomes a selection only through the letter table, and 0 means none.
        int select = key is >= 1 and <= 15 ? key
            : c switch { 'b' or 'g' => 1, 'm' => 2, 's' => 3, 'e' => 4, 'c' => 5, 'r' => 6, _ => 0 };
        if (key == QuitKey) throw new QuitGameException();
        switch (key)
        {
            case UpKey or LeftKey or RightKey or DownKey:
                // Down moves the cursor by +1. Up, Left and Right all move it by -1.
                MoveCursor(key == DownKey ? 1 : -1); return CreationOutcome.None;
        }
        if (key is Plus or EqualsKey or KeypadPlusKey || c == '+')
        {
            if (_creation.Raise()) DrawPanel();
            return CreationOutcome.None;
        }
        if (key is Minus or KeypadMinusKey || c == '-')
        {
            if (_creation.Lower()) DrawPanel();
            return CreationOutcome.None;
        }
        // These are checked before selection, so '2' and '3' never reach Choose.
        if (c == '2') { ShowFormulas(); return CreationOutcome.None; }
        if (c == '3') { ShowSaints(); return CreationOutcome.None; }
        if (select == 0) return CreationOutcome.None;
        var outcome = _creation.Choose(select);
        switch (outcome)
        {
            case CreationOutcome.EnterName:
                _creation.SetName(new TextInputBox(_ui).Ask("Character Name:", 23, ""));
                DrawNameLine();
                break;
            case CreationOutcome.EnterNickname:
                _creation.SetNickname(new TextInputBox(_ui).Ask("Character Nickname:", 9, ""));
                DrawNameLine();
                break;
            case CreationOutcome.NewStage:
                DrawAll();
                break;
            case CreationOutcome.Changed:
                DrawAll();
                break;
        }
        // Run ends the session on Finished or Left.
        return outcome;
    }
    private void MoveCursor(int step)
    {
        int x = _creation.Stage == CreationStage.ChildhoodAttributes ? 198 : 247, width = x == 198 ? 37 : 67;
        // Outside the two panel stages the cursor is not drawn, so nothing is moved.
        if (_creation.Stage is not (CreationStage.ChildhoodAttributes or CreationStage.OccupationSkills)) return;
        Screen.Recolor(x, _creation.Cursor * 8 + 20, width, 8, Selected, Shadow);
        _creation.MoveCursor(step);
        // Moving up in the skills stage repaints the panel before the new row is highlighted.
        if (step < 0 && _creation.Stage == CreationStage.OccupationSkills) DrawPanel();
        Screen.Recolor(x, _creation.Cursor * 8 + 20, width, 8, Shadow, Selected);
    }
    /// <summary>Reset the list area and redraw the active stage.</summary>
    private void DrawAll()
    {
        // Copying the whole 320×200 background clears every earlier highlight and value before the
        // list and panel are redrawn.
        Screen.Draw(_back.Screen.Pixels, 320, 200, 0, 0, false);
        DrawList();
        DrawPanel();
    }
    private void CopyBack(int x, int y, int width, int height)
    {
        Screen.Restore(_back.Save(x, y, width, height));
    }
    private void Shadowed(int x, int y, string text)
    {
        // Drawing the text one pixel lower in Shadow and then in Ink gives a drop shadow.
        Text.Draw(Screen, x, y + 1, text, Shadow);
        Text.Draw(Screen, x, y, text, Ink);
    }
    private void DrawNameLine()
    {
        // Clears the name strip so that a shorter new name leaves no old characters behind.
        CopyBack(ListX, 1, 180, 12);
        Shadowed(71, 4, _creation.Nickname);
        Shadowed(131, 4, _creation.Name);
    }
    private void Button(int y, string text)
    {
        Screen.Draw(_button.Image, ListX, y, false);
        Text.DrawCoded(Screen, 68, y + 2, text, Ink);
    }
    private void DrawList()
    {
        var texts = _data.Texts;
        Shadowed(71, 4, _creation.Nickname);
        Shadowed(131, 4, _creation.Name);
        switch (_creation.Stage)
        {
            case CreationStage.NameAndSex:
                Help("Select character name", "and gender, then start", "childhood.");
                // The button at y=56 shows text 8 or 7, depending on IsFemale.
                Button(56, texts[_creation.IsFemale ? 8 : 7]);
                Button(45, texts[6]); Button(67, texts[9]); Button(78, texts[10]); Button(89, texts[11]); Button(100, texts[12]);
                break;
            case CreationStage.FamilyBackground:
                Help(texts[13]);
                for (int i = 0; i < 6; i++) Button(45 + i * 11, _creation.Tables.Backgrounds[i].Name);
                // Highlights the row of the current cursor, which is separate from the hover
                // highlight.
                Screen.Recolor(68, _creation.Cursor * 11 + 47, 108, 11, Ink, Highlight);
                break;
            case CreationStage.ChildhoodAttributes:
                Help("Use EPs to improve attr", "Select attribute and", "use + or - to change");
                Button(45, texts[14]);
                break;
            case CreationStage.Occupation:
                Help(texts[16]);
                // Choices are refreshed before listing. At most 14 rows are shown.
                _creation.RefreshChoices();
                for (int i = 0; i < _creation.Choices.Count && i < 14; i++)
                    Button(ListTop + i * RowHeight, _creation.Tables.Occupations[_creation.Choices[i]].Name);
                Screen.Recolor(68, _creation.Cursor * RowHeight + 47, 108, RowHeight, Ink, Highlight);
                break;
            case CreationStage.OccupationSkills:
                Help("Use EPs to improve skills", "Select skill and use + or", "- to change");
                Button(45, texts[17]); Button(56, texts[18]); Button(67, texts[19]);
                break;
        }
    }
    private void Help(params string[] lines)
    {
        for (int i = 0; i < lines.Length; i++)
        {
            // Help lines are 8 pixels apart, starting at y=18, each drawn shadow first.
            int y = 18 + 8 * i;
            Text.DrawCoded(Screen, 71, y + 1, lines[i], Shadow);
            Text.DrawCoded(Screen, 71, y, lines[i], Ink);
        }
    }
    /// <summary>Redraw the experience, age, attribute, and skill blocks.</summary>
    private void DrawPanel()
    {
        var creation = _creation;
        // The entry picked by hovering decides which experience, attribute and skill preview is
        // shown.
        int shown = creation.ShownEntry(s_hovered);
        CopyBack(197, 87, 20, 9);
        Text.Draw(Screen, 216, 87, "EP", Shadow);
        // When ShownExperience yields nothing, only the EP label is drawn.
        if (creation.ShownExperience(shown) is { } experience) Text.Draw(Screen, 198, 87, Two(experience), Shadow);
        CopyBack(266, 4, 35, 9);
        Text.Draw(Screen, 286, 5, "Age", Shadow);
        Text.Draw(Screen, 268, 5, Two(creation.Age), Shadow);
        Text.Draw(Screen, 286, 4, "Age", Ink);
        Text.Draw(Screen, 268, 4, Two(creation.Age), Ink);
        CopyBack(197, 15, 36, 60);
        for (int i = 0; i < 7; i++) Text.Draw(Screen, 216, 20 + 8 * i, AttributeLabels[i], Shadow);
        // The first six attributes come from the shown entry. The seventh, DF, always comes from
        // Attributes[6].
        for (int i = 0; i < 6; i++) Text.Draw(Screen, 201, 20 + 8 * i, Two(creation.ShownAttribute(shown, i)), Shadow);
        Text.Draw(Screen, 201, 68, Two(creation.Attributes[6]), Shadow);
        if (creation.Stage == CreationStage.ChildhoodAttributes)
            Screen.Recolor(197, creation.Cursor * 8 + 20, 38, 8, Shadow, Selected);
        // The three blocks hold 7, 6 and 6 skills, covering all 19 SkillLabels in order.
        SkillBlock(shown, 0, 7, 15, 60, 63, 20, 40);
        SkillBlock(shown, 7, 6, 78, 52, 52, 84, 40);
        SkillBlock(shown, 13, 6, 134, 54, 52, 142, 52);
        if (creation.Stage == CreationStage.OccupationSkills)
            Screen.Recolor(246, creation.Cursor * 8 + 20, 68, 8, Shadow, Selected);
    }
    /// <summary>
    /// Clears the label area and the value area separately, then draws each skill's current value
    /// and its change for the given entry.
    /// </summary>
    private void SkillBlock(int entry, int first, int count, int top, int labelHeight, int valueHeight, int textTop, int labelWidth)
    {
        CopyBack(275, top, labelWidth, labelHeight);
        for (int i = 0; i < count; i++) Text.Draw(Screen, 290, textTop + 8 * i, SkillLabels[first + i], Shadow);
        CopyBack(245, top, 24, valueHeight);
        for (int i = 0; i < count; i++)
        {
            Text.Draw(Screen, 278, textTop + 8 * i, Two(_creation.Skills[first + i]), Shadow);
            Text.Draw(Screen, 246, textTop + 8 * i, _creation.ShownSkillChange(entry, first + i), Shadow);
        }
    }
    /// <summary>
    /// Non-negative values are padded to two digits (5 gives "05", 123 stays "123"). Negative
    /// values print as they are, such as "-3".
    /// </summary>
    private static string Two(int v) => v >= 0
        ? v.ToString("00", System.Globalization.CultureInfo.InvariantCulture)
        : v.ToString(System.Globalization.CultureInfo.InvariantCulture);
    /// <summary>Step the thought-bubble frames every sixth pass of the loop.</summary>
    private void AnimateBubble()
    {
        // The post-increment makes frames change on passes 0, 6, 12 and so on.
        if (_frames++ % BubbleFrames != 0) return;
        // The frame is drawn into _back, and CopyBack then pushes the 12×50 region to the screen.
        _back.Draw(_bubbles[_bubbleFrame].Image, 208, 105, false);
        // The gauge is clamped to the image height. That many top rows of bubblback are overlaid,
        // for example gauge 10 copies the first 10 × width pixels.
        int gauge = Math.Clamp(_creation.SpentGauge, 0, _bubbleBack.Image.Height);
        if (gauge > 0) _back.Draw(_bubbleBack.Image.Pixels.Slice(0, gauge * _bubbleBack.Image.Width), _bubbleBack.Image.Width, gauge, 208, 104, false);
        CopyBack(208, 105, 12, 50);
        _bubbleFrame = (_bubbleFrame + 1) % _bubbles.Length;
    }
    private void ShowFormulas()
    {
        Screen.Draw(_ui.Assets.Picture("armbrs13").Image, 41, 49, false);
        int row = 0;
        // The low three bits of each byte flag formulas, with bit i of byte b meaning formula
        // b*3+i. For example, byte 1 holding 5 lists formulas 3 and 5. Rows start at y=(0+8)<<3=64
        // and advance by 8.
        for (int b = 0; b < _creation.FormulaBytes.Length; b++)
            for (int i = 0; i < 3; i++)
                if ((_creation.FormulaBytes[b] & (1 << i)) != 0)
                    Text.DrawCoded(Screen, 50, (row++ + 8) << 3, FormulaName(b * 3 + i), 8);
        WaitThenRedraw();
    }
    private void ShowSaints()
    {
        Screen.Draw(_ui.Assets.Picture("armbrs13").Image, 41, 65, false);
        int row = 0;
        // Saint rows start at y=78 and advance by 8.
        foreach (int s in _creation.Saints) Text.DrawCoded(Screen, 50, (row++ << 3) + 78, SaintName(s), 8);
        WaitThenRedraw();
    }
    /// <summary>
    /// An index past the end of the list yields an empty name.
    /// </summary>
    private string FormulaName(int f) => f < _world.Items.Formulae.Count ? _world.Items.Formulae[f].FullName : "";
    private string SaintName(int s) => s < _world.Items.Saints.Count ? _world.Items.Saints[s].FullName : "";
    private void WaitThenRedraw()
    {
        PlayerAction next;
        // Blocks for exactly one action inside a selection-list scope, then repaints everything to
        // remove the overlay.
        using (_ui.UseSelectionList(null)) next = _ui.WaitForActionWithoutBar();
        DrawAll();
        // If the dismissing action was a left click and the button is still down, it is replayed
        // through _pending, so the click also acts on the redrawn screen.
        if (next.IsLeftClick && _ui.Mouse.Left) _pending = next;
    }
}
