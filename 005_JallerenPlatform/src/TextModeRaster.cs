namespace Jalleren.Platform;

/// <summary>
/// Draws the 80x25 text page as the VGA's text mode shows it: 720x400 pixels, cells 9 dots wide
/// and 16 lines high, the 16 text colours, blinking characters and the blinking underline cursor,
/// both timed by the VGA's 70 Hz frame count.
/// </summary>
public static class TextModeRaster
{
    private const int Width = 720, Columns = 80, Rows = 25, CellWidth = 9;

    /// <summary>The cursor's scan lines in a 16-line cell, as the BIOS sets them for text mode 3.</summary>
    private const int CursorTop = 13, CursorBottom = 14;

    /// <summary>The VGA's text colours, as ARGB.</summary>
    private static readonly uint[] Colours =
    [
        0xFF000000, 0xFF0000AA, 0xFF00AA00, 0xFF00AAAA, 0xFFAA0000, 0xFFAA00AA, 0xFFAA5500, 0xFFAAAAAA,
        0xFF555555, 0xFF5555FF, 0xFF55FF55, 0xFF55FFFF, 0xFFFF5555, 0xFFFF55FF, 0xFFFFFF55, 0xFFFFFFFF,
    ];

    /// <summary>
    /// Fills <paramref name="argb"/> (720x400, row by row) with the page as it looks
    /// <paramref name="milliseconds"/> into the run.
    /// </summary>
    public static void Render(TextScreen screen, TextFont font, long milliseconds, Span<uint> argb)
    {
        // The cursor turns every 8 frames and blinking characters every 16.
        long frames = milliseconds * 70 / 1000;
        bool cursorShown = frames / 8 % 2 == 0, blinkShown = frames / 16 % 2 == 0;
        for (int row = 0; row < Rows; row++)
            for (int column = 0; column < Columns; column++)
            {
                int cell = row * Columns + column;
                byte character = screen.Characters[cell], attribute = screen.Attributes[cell];
                // Bit 7 is blink, not a bright background, as DOS leaves the VGA.
                uint ink = Colours[attribute & 0x0F], paper = Colours[attribute >> 4 & 0x07];
                uint glyphInk = (attribute & 0x80) != 0 && !blinkShown ? paper : ink;
                bool cursor = cursorShown && row == screen.CursorRow && column == screen.CursorColumn;
                // The ninth dot repeats the eighth for the line-drawing characters, else it is paper.
                bool lineDrawing = character is >= 0xC0 and <= 0xDF;
                for (int line = 0; line < TextFont.Height; line++)
                {
                    int bits = font.Row(character, line) << 1;
                    if (lineDrawing) bits |= bits >> 1 & 1;
                    bool underline = cursor && line is >= CursorTop and <= CursorBottom;
                    var pixels = argb.Slice((row * TextFont.Height + line) * Width + column * CellWidth, CellWidth);
                    for (int dot = 0; dot < CellWidth; dot++)
                        pixels[dot] = underline ? ink : (bits & 0x100 >> dot) != 0 ? glyphInk : paper;
                }
            }
    }
}
