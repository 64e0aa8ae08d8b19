using Jalleren.Content.Formats.Graphics;
using Jalleren.Core.Characters;
using Jalleren.Platform;

namespace Jalleren.Presentation;

// The buy/sell page: the background picture, the party panel, the left hand
// menu and the two four row item lists, and the mouse tests over them.
public sealed partial class BuySellPage
{
    // The shades of the one font: ordinary, faded and highlighted.
    public const byte Ink = 8;
    public const byte Faded = 7;
    public const byte Lit = 9;

    public const int MenuX = 80;
    public const int MenuY = 27;
    public const int RowHeight = 8;
    public const int Rows = 4;
    public const int UpperX = 85;
    public const int UpperY = 85;
    public const int LowerX = 117;
    public const int LowerY = 147;

    GameUi _ui;
    PartyPanel _panel;
    Pic _picture;

    public BuySellPage(GameUi ui, PartyPanel panel)
    {
        _ui = ui;
        _panel = panel;
    }

    public GameUi Ui => _ui;
    /// <summary>
    /// The page draws onto the game's single canvas.
    /// </summary>
    public Graphics.Canvas Canvas => _ui.Canvas;

    // The item codes of the listing most recently shown.
    public int[] BarterListing => _ui.BarterListing;

    public void ShowMessage(string text) => new MessageBox(_ui).Show(text, 1000);

    // The picture goes up right of the party panel, then the panel over it.
    public void DrawBackground(Party party, bool drawParty = true)
    {
        // The picture and its palette are set before Restore, so the copy uses the new picture's
        // pixels and colours.
        _picture = _ui.Assets.Picture("buysell");
        _ui.Canvas.UsePalette(_picture);
        Restore(60, 0, 260, 200);
        if (drawParty) DrawParty(party);
    }

    public void DrawParty(Party party) => _panel.Draw(_ui.Canvas, party);

    // Copies the picture's own pixels back over a rectangle.
    public void Restore(int x, int y, int width, int height)
    {
        // Restore falls back to loading the picture when nothing has been drawn yet. It clips to
        // the picture's bounds, so a rectangle past its edge is cut short.
        var image = (_picture ?? _ui.Assets.Picture("buysell")).Image;
        for (int row = y; row < y + height && row < image.Height; row++)
            for (int column = x; column < x + width && column < image.Width; column++)
                _ui.Canvas[column, row] = image.Pixels[row * image.Width + column];
    }

    // Prints text; a code with the top bit set switches the colour, and
    // 0xFF goes back to the colour given.
    public void Text(int x, int y, string text, byte color)
    {
        byte current = color;
        foreach (byte glyph in Jalleren.Presentation.Graphics.TextPainter.Encode(text))
        {
            if ((glyph & 0x80) != 0)
            {
                // The low seven bits pick the colour. A value of 0x7F means the colour passed in.
                current = (glyph & 0x7f) == 0x7f ? color : (byte)(glyph & 0x7f);
                continue;
            }
            // Each character advances x by the width the font returns.
            x += _ui.Text.DrawCharacter(_ui.Canvas, x, y, glyph, current);
        }
    }

    public void Recolor(int x, int y, int width, int height, byte from, byte to)
        => _ui.Canvas.Recolor(x, y, width, height, from, to);

    public void Light(int x, int y, int width, int height = RowHeight)
        => Recolor(x, y, width, height, Ink, Lit);

    public void Unlight(int x, int y, int width, int height = RowHeight)
        => Recolor(x, y, width, height, Lit, Ink);

    // The line of the left hand menu under (x,y), or null where it is not.
    public static int? MenuLineAt(int x, int y)
        => x <= MenuX || x >= MenuX + 150 || y <= MenuY || y >= MenuY + 5 * RowHeight
            ? null : (y - MenuY) / RowHeight;

    // The row of each list under (x,y), or null where it is not.
    public static int? UpperRowAt(int x, int y)
        => x <= UpperX - 3 || x >= UpperX + 182 || y <= UpperY || y >= UpperY + Rows * RowHeight
            ? null : (y - UpperY) >> 3;

    public static int? LowerRowAt(int x, int y)
        => x <= LowerX - 3 || x >= LowerX + 167 || y <= LowerY || y >= LowerY + Rows * RowHeight
            ? null : (y - LowerY) >> 3;

    // Each list's arrow buttons.
    public static bool OnUpperUpArrow(int x, int y) => y > 76 && y < 85 && x > 82 && x < 267;
    public static bool OnUpperDownArrow(int x, int y) => y > 117 && y < 126 && x > 82 && x < 267;
    public static bool OnLowerUpArrow(int x, int y) => y > 138 && y < 147 && x > 114 && x < 299;
    public static bool OnLowerDownArrow(int x, int y) => y > 179 && y < 188 && x > 114 && x < 299;

    // The party member whose portrait is under (x,y).
    public static int? MemberAt(int x, int y) => x >= 60 ? null : y / 40;

    // The left button is down over the test.
    public bool Held(System.Func<int, int, bool> at)
        => _ui.Mouse.Left && at(_ui.Mouse.X, _ui.Mouse.Y);

    public int? HeldRow(System.Func<int, int, int?> at)
        => _ui.Mouse.Left ? at(_ui.Mouse.X, _ui.Mouse.Y) : null;

    public void WaitForRelease() => _ui.WaitForButtonRelease();

    public int KeyAfterTheMouse(int mouseKey, System.Action redrawIfDirty = null)
        => _ui.KeyAfterTheMouse(mouseKey, redrawIfDirty, true);

    // One menu line's raw key, for a caller whose dispatch is not its
    // keyboard's own table.
    public static int MenuKey(int line, System.Collections.Generic.IReadOnlyList<int> keys)
        => line is >= 0 and var l && l < keys.Count ? keys[l] : 0;

    // Both letter cases give the same result.
    public static bool Is(int key, char letter)
        => key == Keys.ForCharacter(char.ToUpperInvariant(letter))
            || key == Keys.ForCharacter(char.ToLowerInvariant(letter));
}
