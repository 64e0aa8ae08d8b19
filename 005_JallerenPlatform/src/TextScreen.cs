namespace Jalleren.Platform;

/// <summary>
/// The 80x25 text-mode page that IVideo.PresentText shows: one character byte and one
/// attribute byte per cell, indexed row * 80 + column, and the cursor's cell. The start-up
/// banner and the DOS exit screen write into it; hosts rasterise it.
/// </summary>
public sealed class TextScreen
{
    private const int Columns = 80;
    private const int Rows = 25;

    /// <summary>The attribute of a cleared cell: light grey on black, as DOS leaves the screen.</summary>
    private const byte BlankAttribute = 0x07;

    public TextScreen() => Clear();

    /// <summary>The character of each cell, row by row.</summary>
    public byte[] Characters { get; } = new byte[Columns * Rows];

    /// <summary>The colour attribute of each cell: background in the high nibble, foreground in the low.</summary>
    public byte[] Attributes { get; } = new byte[Columns * Rows];

    public int CursorRow { get; set; }

    public int CursorColumn { get; set; }

    /// <summary>Writes one cell; the character keeps its low byte.</summary>
    public void Put(int row, int column, int character, byte attribute)
    {
        Characters[row * Columns + column] = (byte)character;
        Attributes[row * Columns + column] = attribute;
    }

    /// <summary>Blanks the page to spaces in the DOS attribute and homes the cursor, as a mode set does.</summary>
    public void Clear()
    {
        Array.Fill(Characters, (byte)' ');
        Array.Fill(Attributes, BlankAttribute);
        CursorRow = 0;
        CursorColumn = 0;
    }
}
