/*
 * Draws the five-row party panel on the left edge: each row gets a frame, a background, the
 * member's shield, name, three attribute bars with values, an optional battle status letter and,
 * for the dead, hatching. Draw paints the frames of all rows before any row contents, while
 * DrawRowsAsCopied renders rows on a scratch copy and copies back only each row's interior,
 * leaving the frames on the target untouched. All row positions derive from RowHeight, with
 * content starting one pixel below a row's frame top. Highlighting, order mode and battle letters
 * come from the GameUi and are absent when the panel was built from assets alone; the static
 * helpers work without a panel instance.
 */
using System.Globalization;
using Jalleren.Content;
using Jalleren.Content.Formats.Battles;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Core.Characters;
using Jalleren.Presentation.Graphics;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Presentation;

/// <summary>Gruppenfeld am linken Bildschirmrand: fünf 40 Bildschirmzeilen hohe Zeilen mit Schild, drei Balken, Buchstabenfleck und Schraffung.</summary>
public sealed class PartyPanel
{
    public const int Width = 60, RowHeight = 40;
    public const int LetterPatchWidth = 10, LetterPatchHeight = 7;
    private const int ValuesRight = 56;
    private const int RowCount = 5;

    private readonly GameAssets _assets;
    private readonly GameUi? _ui;
    private readonly TextPainter _text;

    // Je Zeile ein abweichender Schildbuchstabe für ein bestimmtes Mitglied.
    private readonly (Character Member, char Letter)?[] _shieldPictures;

    public PartyPanel(GameAssets assets)
    {
        _assets = assets;
        _text = new TextPainter(_assets.Font(1));
        // One optional override per row, all empty at the start.
        _shieldPictures = new (Character, char)?[RowCount];
    }

    public PartyPanel(GameUi ui) : this(ui.Assets)
    {
        _ui = ui;
    }

    /// <summary>
    /// False for a panel built without a GameUi and for rows outside 0..4.
    /// </summary>
    public bool Lit(int row) => _ui is not null && row >= 0 && row < RowCount && _ui.PanelSelection[row];

    /// <summary>
    /// slot must be 0..4 or the array access throws; a later call for the same slot replaces the
    /// earlier pair.
    /// </summary>
    public void SetShieldPicture(int slot, Character member, char letter) => _shieldPictures[slot] = (member, letter);

    public void Draw(Canvas canvas, Party party)
    {
        var cs = _assets.CommonSprites;
        for (var row = 0; row < RowCount; row++)
        {
            DrawFrame(canvas, cs, row, Lit(row));
        }

        for (var row = 0; row < RowCount; row++)
        {
            DrawRow(canvas, party, row);
        }
    }

    // Rahmen einer Zeile: Seitenleisten links und rechts, Ober- und Unterleiste; hervorgehoben in eigener Ausführung.
    public static void DrawFrame(Canvas canvas, CommonSprites sprites, int row, bool lit)
    {
        // Side strips at x 0 and 57, top strip at the row top and bottom strip 39 pixels lower, so
        // each row spans 40 pixels.
        var top = row * RowHeight;
        var side = lit ? sprites.PanelSideLit : sprites.PanelSide;
        SpriteDrawing.Draw(canvas, side, 0, top);
        SpriteDrawing.Draw(canvas, side, 57, top);
        SpriteDrawing.Draw(canvas, lit ? sprites.PanelTopLit : sprites.PanelTop, 3, top);
        SpriteDrawing.Draw(canvas, lit ? sprites.PanelBottomLit : sprites.PanelBottom, 3, top + 39);
    }

    // Zeilen auf einer Kopie zeichnen und nur das Innenfeld zwischen den Leisten zurückkopieren.
    public void DrawRowsAsCopied(Canvas canvas, Party party)
    {
        var clean = new Canvas(new Jalleren.Platform.Screen());
        // The scratch canvas starts as a copy of the target, then all rows are drawn on it.
        canvas.Screen.Pixels.CopyTo(clean.Screen.Pixels, 0);
        for (var row = 0; row < RowCount; row++)
        {
            DrawRow(clean, party, row);
        }

        var snapshot = clean.SaveScreen();
        for (var row = 0; row < RowCount; row++)
        {
            // Only the 54x38 interior at x 3, one pixel below each row top, goes back; everything
            // else on the target, frames included, stays as it was.
            canvas.CopyFrom(snapshot, 3, row * RowHeight + 1, 54, 38);
        }
    }

    // Zeile eines Mitglieds: Hintergrund, Schild, Name, Balken, Statusbuchstabe und Schraffung.
    public void DrawRow(Canvas canvas, Party party, int i)
    {
        // The background is drawn even for empty slots, so a missing or absent member leaves a
        // blank row.
        var top = i * RowHeight + 1;
        SpriteDrawing.Draw(canvas, _assets.CommonSprites.RowBackground, 3, top);
        if (i >= party.Members.Count || !party.Members[i].IsPresent)
        {
            return;
        }

        var member = party.Members[i];
        DrawShield(canvas, member, top, i);

        // A row is dimmed while order mode is active for a different row, or when the member is
        // dead or away.
        var outOfOrder = _ui?.CurrentOrderMode is (true, var orderRow) && orderRow != i;
        var dimmed = outOfOrder || member.Status is CharacterStatus.Dead or CharacterStatus.Away;
        // Color 7 when dimmed, 14 for the leader, 15 otherwise; the name, values and status letter
        // all share it.
        var color = dimmed
            ? (byte)7
            : party.LeaderIndex == i ? (byte)14 : (byte)15;

        _text.Draw(canvas, 4, top + 1, member.ShortName, color);

        // Away members show question marks instead of their values.
        if (member.Status == CharacterStatus.Away)
        {
            DrawUnknownBars(canvas, i);
        }
        else
        {
            // Bar colors 9, 2 and 14 at x 21, 35 and 48, each number starting three pixels left of
            // its bar.
            DrawBar(canvas, member, Attribute.Endurance, left: 21, textX: 18, i, 9, color);
            DrawBar(canvas, member, Attribute.Strength, left: 35, textX: 32, i, 2, color);
            DrawBar(canvas, member, Attribute.DivineFavor, left: 48, textX: 45, i, 14, color);
        }

        // Kampfstatusbuchstabe auf eigenem Untergrund.
        if (member.Status != CharacterStatus.Away && _ui?.BattleStatusLetter?.Invoke(i) is { } letter)
        {
            // The patch restores the background under the letter before the letter is drawn.
            DrawLetterPatch(canvas, _assets.CommonSprites, i);
            _text.Draw(canvas, 6, i * RowHeight + 31, letter.ToString(), color);
        }

        // Hatching comes last so it covers shield, name and bars.
        if (member.Status == CharacterStatus.Dead)
        {
            DrawHatching(canvas, top, 38);
        }
    }

    // Untergrund für den Statusbuchstaben aus dem Zeilenhintergrund.
    public static void DrawLetterPatch(Canvas canvas, CommonSprites sprites, int row)
    {
        var patchTop = row * RowHeight + 31;
        // Draws the row background at its usual place but clipped to the 10x7 rectangle at (6, row
        // top + 31), putting back exactly that part.
        SpriteDrawing.Draw(canvas, sprites.RowBackground, 3, row * RowHeight + 1,
            new Clip(6, patchTop, 6 + LetterPatchWidth, patchTop + LetterPatchHeight));
    }

    private void DrawUnknownBars(Canvas canvas, int row) => DrawUnknownBars(canvas, _text, row);

    // Drei "????" in Farbe 7, zentriert in einem 28 Punkte breiten Feld.
    public static void DrawUnknownBars(Canvas canvas, TextPainter text, int row)
    {
        var layout = new CardTextLayout(text);
        var style = new CardTextLayout.Settings { Color = 7, Leading = 0, Alignment = TextAlignment.Center };
        // Measures the wrapped height at 28 pixels width using the same encoded text that is
        // drawn.
        var height = layout.MeasureHeight(TextPainter.Encode("???? ???? ????"), 28, 0, null);
        // Centers in 28 pixels, rounding half up and allowing at most one pixel above; a height of
        // 20 gives (28 - 20 + 1) / 2 = 4.
        var dy = Math.Max(-1, (28 - height + 1) / 2);
        layout.Draw(canvas, TextPainter.Encode("???? ???? ????"), 22, row * RowHeight + dy + 9, 28, style);
    }

    private void DrawShield(Canvas canvas, Character member, int y, int slot)
    {
        // Tote werden durch das Totenkopfschild ersetzt.
        if (member.Status == CharacterStatus.Dead)
        {
            SpriteDrawing.Draw(canvas, _assets.CommonSprites.DeadShield, 6, y + 8);
            return;
        }

        // The override counts only for the same Character instance in this slot; otherwise the
        // member's own ShieldLetter is used.
        var letter = _shieldPictures[slot] is (var owner, var picture) && ReferenceEquals(owner, member)
            ? picture
            : member.ShieldLetter;
        var pictureName = "shield" + letter;
        // Without a picture of that name no shield is drawn and the background shows through.
        if (_assets.PictureExists(pictureName))
        {
            canvas.Draw(_assets.Picture(pictureName).Image, 6, y + 8, true);
        }
    }

    // Balken zwei Bildpunkte breit, 16 Punkte hoch; der leere Anteil oben in Farbe 15, darunter der Wert als Zahl.
    private void DrawBar(Canvas canvas, Character member, Attribute attribute, int left, int textX, int row, byte color, byte textColor)
    {
        // The bar spans 16 pixels, 12 to 27 below the row's frame top.
        var top = row * RowHeight + 12;
        var bottom = row * RowHeight + 27;
        var current = member[attribute];
        // The maximum is raised to 1 so the division below cannot be by zero.
        var max = Math.Max(1, member.Maximum(attribute));
        // filled counts the empty pixels from the top: 16 minus the value scaled to sixteenths; 30
        // of 40 gives 16 - 480/40 = 4.
        var filled = 16 - (current << 4) / max;
        // A nonzero value below one sixteenth, such as 1 of 40 (16/40 = 0), still shows one filled
        // pixel.
        if (filled == 16 && current != 0)
        {
            filled = 15;
        }

        // Values above the maximum give a negative count, 50 of 40 gives -4, clamped to 0 for a
        // full bar; the plus sign marks that case.
        filled = Math.Max(0, filled);
        for (var y = top; y <= bottom; y++)
        {
            var cell = y < top + filled ? (byte)15 : color;
            canvas[left, y] = cell;
            canvas[left + 1, y] = cell;
        }

        if (current > member.Maximum(attribute))
        {
            _text.Draw(canvas, left - 1, top - 4, "+", textColor, ValuesRight);
        }

        _text.Draw(canvas, textX, row * RowHeight + 31, current.ToString(CultureInfo.InvariantCulture) + " ", textColor, ValuesRight);
    }

    // Einfache Balken für eine Zielzeile aus übergebenen Werten.
    public static void DrawTargetBars(Canvas canvas, TextPainter text, int row, ReadOnlySpan<int> current, ReadOnlySpan<int> maximum, byte textColor)
    {
        // Same scaling as DrawBar but one pixel wide at x 25, 39 and 52, without numbers; both
        // spans need at least three entries.
        ReadOnlySpan<int> left = [25, 39, 52];
        ReadOnlySpan<byte> barColor = [9, 2, 14];
        var top = row * RowHeight + 12;
        var bottom = row * RowHeight + 27;
        for (var attribute = 0; attribute < 3; attribute++)
        {
            var filled = 16 - (current[attribute] << 4) / Math.Max(1, maximum[attribute]);
            if (filled == 16 && current[attribute] != 0)
            {
                filled = 15;
            }

            filled = Math.Max(0, filled);
            if (current[attribute] > maximum[attribute])
            {
                text.Draw(canvas, left[attribute] - 1, top - 4, "+", textColor, ValuesRight);
            }

            for (var y = top; y <= bottom; y++)
            {
                canvas[left[attribute], y] = y < top + filled ? (byte)15 : barColor[attribute];
            }
        }
    }

    // Diagonale Schraffen für eine tote Zeile; von oben nach unten sind es 38 Zeilen.
    public static void DrawHatching(Canvas canvas, int y, int lines = 38)
    {
        // Ten strokes starting at x offsets 5, 15, ..., 95, each moving one pixel left for every
        // pixel down from the top.
        for (var start = 5; start < 105; start += LetterPatchWidth)
        {
            for (var i = 0; i <= start; i++)
            {
                var x = start - i;
                var yy = i;
                // Pixels are kept only within 54 pixels of width and the given number of lines, so
                // later strokes keep only their lower-left part; with 38 lines the stroke starting
                // at 85 keeps six pixels, at depths 32 to 37.
                if (x < 54 && yy < lines)
                {
                    canvas[3 + x, y + yy] = 7;
                }
            }
        }
    }
}
