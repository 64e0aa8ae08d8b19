/*
 * Draws onto a 320×200 indexed-color screen by keeping three per-pixel arrays from the Screen in
 * step: palette index, owner id and packed texel. Plot and Copy set owner and texel along with
 * color, Fill and Clear reset both to zero, and Repaint and Recolor change only color. Images get
 * their owner id from ScreenOwners.IdOf and their texels from ScreenTexel.Pack of source
 * coordinates. Regions and whole screens can be saved and restored with all three arrays, screens
 * also with the palette. A texel of 0 belongs to unowned pixels, and -1 marks an owned pixel whose
 * texel is unknown.
 */
namespace Jalleren.Presentation.Graphics;

using Jalleren.Content.Formats.Graphics;
using Jalleren.Platform;

public sealed class Canvas(Screen screen)
{
    public const int Width = 320, Height = 200;
    public Screen Screen { get; } = screen;
    /// <summary>
    /// The three arrays share the row-major layout y * Width + x, so one index addresses the same
    /// pixel in each.
    /// </summary>
    private readonly byte[] _pixels = screen.Pixels;
    private readonly int[] _owners = screen.Owners;
    private readonly int[] _texels = screen.Texels;

    public byte this[int x, int y]
    {
        // Casting to uint turns negatives into huge values, so one comparison checks both bounds;
        // x = -1 becomes 4294967295 and reads as 0.
        get => (uint)x < Width && (uint)y < Height ? _pixels[y * Width + x] : (byte)0;
        // Writing through the indexer passes owner 0, so the pixel becomes background and loses
        // its texel.
        set => Plot(x, y, value, 0);
    }

    public void Plot(int x, int y, byte color, int owner, int texel = -1)
    {
        if ((uint)x < Width && (uint)y < Height)
        {
            _pixels[y * Width + x] = color;
            _owners[y * Width + x] = owner;
            // Background pixels carry no texture coordinates.
            _texels[y * Width + x] = owner == 0 ? 0 : texel;
        }
    }

    /// <summary>Paint a color over a pixel without touching its ownership or texel.</summary>
    public void Repaint(int x, int y, byte color)
    {
        if ((uint)x < Width && (uint)y < Height) _pixels[y * Width + x] = color;
    }

    public void Clear(byte color)
    {
        Array.Fill(_pixels, color);
        Array.Clear(_owners);
        Array.Clear(_texels);
    }

    public void Fill(int x, int y, int width, int height, byte color)
    {
        // Clips the rectangle to the screen; Fill(-5, 10, 20, 2, c) covers columns 0..14 of rows
        // 10 and 11, and the filled cells become unowned.
        for (int row = Math.Max(0, y); row < Math.Min(Height, y + height); row++)
        {
            int start = Math.Max(0, x), end = Math.Min(Width, x + width);
            if (end <= start) continue;
            _pixels.AsSpan(row * Width + start, end - start).Fill(color);
            _owners.AsSpan(row * Width + start, end - start).Clear();
            _texels.AsSpan(row * Width + start, end - start).Clear();
        }
    }

    public void Outline(int x, int y, int width, int height, byte color)
    {
        // Edges span width + 1 and height + 1 so both x and x + width are drawn; Outline(10, 10,
        // 5, 3, c) touches columns 10..15 and rows 10..13.
        Fill(x, y, width + 1, 1, color); Fill(x, y + height, width + 1, 1, color);
        Fill(x, y, 1, height + 1, color); Fill(x + width, y, 1, height + 1, color);
    }

    public void CopyFrom(SavedScreen page, int x, int y, int width, int height)
    {
        for (int row = Math.Max(0, y); row < Math.Min(Height, y + height); row++)
        {
            int start = Math.Max(0, x), end = Math.Min(Width, x + width);
            if (end <= start) continue;
            // Uses the canvas stride for the page, so the page is read as a full-screen buffer;
            // its palette is not copied.
            Array.Copy(page.Pixels, row * Width + start, _pixels, row * Width + start, end - start);
            if (page.Owners is { } owners)
            {
                Array.Copy(owners, row * Width + start, _owners, row * Width + start, end - start);
                // Owners are copied first because CopyTexels reads them when the page has no
                // texels.
                CopyTexels(page.Texels, row * Width + start, end - start);
            }
            else
            {
                _owners.AsSpan(row * Width + start, end - start).Clear();
                _texels.AsSpan(row * Width + start, end - start).Clear();
            }
        }
    }

    public void Draw(IndexedImage image, int x, int y, bool transparent = false)
        => Copy(image.Pixels, [], [], ScreenOwners.IdOf(image.AssetName, image.Width, image.Height), image.Width, image.Height, x, y, transparent);

    public void Draw(ReadOnlySpan<byte> pixels, int width, int height, int x, int y, bool transparent = false)
        => Copy(pixels, [], [], 0, width, height, x, y, transparent);

    private void Copy(ReadOnlySpan<byte> pixels, ReadOnlySpan<int> owners, ReadOnlySpan<int> texels, int owner, int width, int height,
        int x, int y, bool transparent)
    {
        for (int row = 0; row < height; row++)
        {
            int destY = y + row;
            if ((uint)destY >= Height) continue;
            for (int column = 0; column < width; column++)
            {
                int destX = x + column;
                byte color = pixels[row * width + column];
                if ((uint)destX >= Width || (transparent && color == 0)) continue;
                _pixels[destY * Width + destX] = color;
                // An empty owners span means one owner for the whole source; otherwise each cell
                // brings its own saved owner.
                int texelOwner = owners.IsEmpty ? owner : owners[row * width + column];
                _owners[destY * Width + destX] = texelOwner;
                // Unowned pixels carry no texel; an owned pixel from a source without texels is marked unknown.
                _texels[destY * Width + destX] = texelOwner == 0 ? 0
                    : owners.IsEmpty ? ScreenTexel.Pack(column, row, false, false) : (texels.IsEmpty ? -1 : texels[row * width + column]);
            }
        }
    }

    /// <summary>Draw a sprite image mirrored horizontally and/or vertically.</summary>
    public void DrawMirrored(IndexedImage image, int x, int y, bool flipX, bool flipY)
    {
        int id = ScreenOwners.IdOf(image.AssetName, image.Width, image.Height);
        for (int row = 0; row < image.Height; row++)
        {
            // With flipY and Height 8, destination row 0 reads source row 7; the texel records the
            // source coordinates plus the flip flags.
            int sourceRow = flipY ? image.Height - 1 - row : row;
            for (int column = 0; column < image.Width; column++)
            {
                int sourceColumn = flipX ? image.Width - 1 - column : column;
                byte color = image.Pixels[sourceRow * image.Width + sourceColumn];
                // Color 0 is always skipped here, so a mirrored sprite is always drawn
                // transparently.
                if (color != 0)
                    Plot(x + column, y + row, color, id, ScreenTexel.Pack(sourceColumn, sourceRow, flipX, flipY));
            }
        }
    }

    public void DrawPicture(Pic picture, int x = 0, int y = 0, bool transparent = false)
    {
        // The picture's palette is applied before drawing, and SetOwnColors then gets the updated
        // Screen.Palette.
        UsePalette(picture);
        Draw(picture.Image, x, y, transparent);
        ScreenOwners.SetOwnColors(ScreenOwners.IdOf(picture.Image.AssetName), picture.Image.Pixels, Screen.Palette);
    }

    public void UsePalette(Pic picture)
    {
        // Only indices from StartIndex to EndIndex that exist in Entries and are non-null change;
        // all other palette slots keep their colors.
        if (picture.EmbeddedPalette is { } chunk)
            for (int i = chunk.StartIndex; i <= chunk.EndIndex && i < chunk.Entries.Count; i++)
                if (chunk.Entries[i] is { } rgb) SetColor(i, rgb);
    }

    public void UsePalette(Palette256 palette) { for (int i = 0; i < 256; i++) SetColor(i, palette[i]); }
    /// <summary>
    /// Packs to opaque ARGB, so R 0x12, G 0x34, B 0x56 becomes 0xFF123456.
    /// </summary>
    public void SetColor(int index, Rgb24 rgb) => Screen.Palette[index] = 0xFF00_0000u | (uint)rgb.R << 16 | (uint)rgb.G << 8 | rgb.B;

    /// <summary>Rewrites a region's pixels from one palette index to another.</summary>
    public void Recolor(int x, int y, int width, int height, byte from, byte to)
    {
        // Changes only colors; owners and texels stay as they were.
        for (int row = Math.Max(0, y); row < Math.Min(Height, y + height); row++)
            for (int column = Math.Max(0, x); column < Math.Min(Width, x + width); column++)
            {
                ref byte pixel = ref _pixels[row * Width + column];
                if (pixel == from) pixel = to;
            }
    }

    public SavedRegion Save(int x, int y, int width, int height)
    {
        var pixels = new byte[width * height];
        var owners = new int[width * height];
        var texels = new int[width * height];
        for (int row = 0; row < height; row++)
            for (int column = 0; column < width; column++)
            {
                pixels[row * width + column] = this[x + column, y + row];
                owners[row * width + column] = OwnerAt(x + column, y + row);
                // OwnerAt returns 0 off-screen, so a nonzero owner means the index is in bounds;
                // cells outside the screen save as color 0, owner 0, texel 0.
                texels[row * width + column] = owners[row * width + column] == 0 ? 0 : _texels[(y + row) * Width + x + column];
            }
        return new SavedRegion(x, y, width, height, pixels, owners, texels);
    }

    public void Restore(SavedRegion region)
        => Copy(region.Pixels, region.Owners, region.Texels, 0, region.Width, region.Height, region.X, region.Y, false);

    public void RestoreTransparent(SavedRegion region)
        => Copy(region.Pixels, region.Owners, region.Texels, 0, region.Width, region.Height, region.X, region.Y, true);

    /// <summary>
    /// Clones every array, so later drawing cannot change the snapshot.
    /// </summary>
    public SavedScreen SaveScreen() => new((byte[])_pixels.Clone(), (uint[])Screen.Palette.Clone(), (int[])_owners.Clone(), (int[])_texels.Clone());
    public void Restore(SavedScreen saved)
    {
        // Copies whole arrays from index 0, so the saved arrays must be at least screen-sized.
        saved.Pixels.CopyTo(_pixels, 0); saved.Palette.CopyTo(Screen.Palette, 0);
        if (saved.Owners is { } owners)
        {
            owners.CopyTo(_owners, 0);
            CopyTexels(saved.Texels, 0, _texels.Length);
        }
        else { Array.Clear(_owners); Array.Clear(_texels); }
    }

    /// <summary>Copies a page's texels or, where the page has none, marks owned pixels as unknown
    /// and unowned ones as carrying no texel.</summary>
    private void CopyTexels(int[]? texels, int start, int length)
    {
        if (texels is not null) Array.Copy(texels, start, _texels, start, length);
        else for (int index = start; index < start + length; index++)
            _texels[index] = _owners[index] == 0 ? 0 : -1;
    }

    private int OwnerAt(int x, int y) => (uint)x < Width && (uint)y < Height ? _owners[y * Width + x] : 0;
}

public sealed record SavedRegion(int X, int Y, int Width, int Height, byte[] Pixels, int[]? Owners = null, int[]? Texels = null);
public sealed record SavedScreen(byte[] Pixels, uint[] Palette, int[]? Owners = null, int[]? Texels = null);
public sealed record OptionArea(int Option, OptionKind Kind, int Y, int Height);
