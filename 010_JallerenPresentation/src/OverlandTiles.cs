using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Presentation;

/// <summary>The overland's own pictures, each cut out of the sheet its map names.</summary>
public sealed class OverlandTiles
{
    /// <summary>A tile's height in the sheet.</summary>
    const int TileHeight = 12;
    /// <summary>One of the party's sprites: the sheet's pitch of fourteen, the picture cornered at its column's second pixel.</summary>
    const int SpriteSize = 13;

    /// <summary>
    /// Slot code * 16 + mask, for codes 0 to 31 and masks 0 to 15. Code 0 is never cut and stays
    /// null.
    /// </summary>
    readonly IndexedImage?[] _tiles = new IndexedImage[16 * 32];
    /// <summary>
    /// Slot direction * 8 + frame, for ten directions of eight frames.
    /// </summary>
    readonly IndexedImage?[] _party = new IndexedImage[8 * 10];

    /// <summary>Cut the tiles out of the area's two sheets, and the party out of its own sheet.</summary>
    public OverlandTiles(IndexedImage first, IndexedImage second, IndexedImage party)
    {
        // Codes 1 to 15 come from the first sheet and 16 to 31 from the second. Code 20 is band 4
        // of the second sheet, at y = 48.
        for (int code = 1; code < 32; code++)
        {
            (IndexedImage sheet, int band) = code < 16 ? (first, code) : (second, code - 16);
            // The mask picks the 16-pixel column, so mask 5 starts at x = 80.
            for (int mask = 0; mask < 16; mask++) _tiles[code * 16 + mask] = Cut(sheet, mask * 16, band * TileHeight, 16, TileHeight);
        }
        // The party's sprites: ten rows of eight, fourteen pixels apart.
        for (int column = 0; column < 10; column++) for (int row = 0; row < 8; row++)
            _party[column * 8 + row] = Cut(party, row * 14 + 1, column * 14 + 1, SpriteSize, SpriteSize);
    }

    /// <summary>A tile's edge, by the masks its class draws with.</summary>
    public IndexedImage? Tile(int code, int mask) => _tiles[code * 16 + mask];

    /// <summary>
    /// Frames run 0 to 7. A direction above 9 draws as 9.
    /// </summary>
    public IndexedImage? Party(int direction, int frame) => _party[Math.Min(direction, 9) * 8 + frame];

    /// <summary>A town or castle, fifty and up, out of the tiles of code twenty-eight.</summary>
    public IndexedImage? Icon(int code) => _tiles[448 + Math.Min(15, code - 50)];

    static IndexedImage? Cut(IndexedImage sheet, int x, int y, int width, int height)
    {
        byte[] pixels = new byte[width * height];
        for (int line = 0; line < height; line++) for (int column = 0; column < width; column++)
        {
            int sheetX = x + column, sheetY = y + line;
            // Pixels past the sheet's right or bottom edge come out as 0, the see-through colour.
            pixels[line * width + column] = sheetX < sheet.Width && sheetY < sheet.Height ? sheet.Pixels[sheetY * sheet.Width + sheetX] : (byte)0;
        }
        return new IndexedImage(width, height, pixels);
    }
}
