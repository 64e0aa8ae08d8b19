/*
 * Holds a sprite stored as one run of pixels per row, each run with its own starting column, and
 * decodes it from a byte span at a given offset. Recolored produces copies through a colour table.
 * Empty is the single shared sprite used for absent images.
 */
namespace Jalleren.Content.Formats.Battles;

public sealed class RowRunSprite
{
    private readonly (int StartColumn, byte[] Pixels)[] _rows;

    private RowRunSprite(int width, int height, (int StartColumn, byte[] Pixels)[] rows, string? assetName)
    {
        Width = width;
        Height = height;
        _rows = rows;
        AssetName = assetName;
    }

    public int Width { get; }
    public int Height { get; }
    public string? AssetName { get; }

    public int RowCount => _rows.Length;

    public bool IsEmpty => _rows.All(static r => r.Pixels.Length == 0);

    /// <summary>
    /// The returned pixel array is the sprite's own, so writing to it changes the sprite.
    /// </summary>
    public (int StartColumn, byte[] Pixels) Row(int row) => _rows[row];

    public static RowRunSprite Decode(ReadOnlySpan<byte> data, int offset, string? assetName = null)
    {
        if (offset < 0 || offset + 2 > data.Length)
        {
            throw new InvalidDataException("Row-run sprite header lies outside its data.");
        }

        // The header is the width minus one, then the height. For example, bytes 03 01 give width
        // 4 and height 1.
        var width = data[offset] + 1;
        var height = data[offset + 1];
        var rows = new (int StartColumn, byte[] Pixels)[height];
        var p = offset + 2;

        for (var i = 0; i < height; i++)
        {
            if (p + 2 > data.Length)
            {
                throw new InvalidDataException("Row-run sprite is truncated.");
            }

            // Each row is a pixel count, a start column, then the pixels. For example, 02 05 AA BB
            // is a row of two pixels starting at column 5, and the next row begins four bytes
            // later.
            var n = data[p];
            var x = data[p + 1];
            p += 2;
            if (p + n > data.Length)
            {
                throw new InvalidDataException("Row-run sprite row is truncated.");
            }

            rows[i] = (x, data[p..(p + n)].ToArray());
            p += n;
        }

        return new RowRunSprite(width, height, rows, assetName);
    }

    /// <summary>
    /// A copy with every non-zero pixel's colour replaced through
    /// <c>table</c>.
    /// </summary>
    public RowRunSprite Recolored(System.ReadOnlySpan<byte> table)
    {
        var rows = new (int, byte[])[_rows.Length];
        for (var i = 0; i < rows.Length; i++)
        {
            var pixels = _rows[i].Pixels.ToArray();
            for (var c = 0; c < pixels.Length; c++)
                if (pixels[c] != 0) pixels[c] = table[pixels[c]];
            rows[i] = (_rows[i].StartColumn, pixels);
        }
        return new RowRunSprite(Width, Height, rows, AssetName);
    }

    /// <summary>
    /// It has zero size and no rows, so IsEmpty is true.
    /// </summary>
    public static RowRunSprite Empty { get; } = new(0, 0, Array.Empty<(int, byte[])>(), null);
}
