/*
 * Pic holds a decoded picture, its merged palette, every parsed chunk, and the palette and image
 * chunks it came from.
 */
namespace Jalleren.Content.Formats.Graphics;

public sealed record Pic(
    string AssetName,
    IndexedImage Image,
    Palette256 Palette,
    IReadOnlyList<PicChunk> Chunks,
    PicPaletteChunk? EmbeddedPalette,
    PicImageChunk ImageChunk)
{
    public bool HasEmbeddedPalette => EmbeddedPalette is not null;
    public int Mode => ImageChunk.Mode;
}

public abstract record PicChunk(ushort Tag, int PayloadOffset, int PayloadLength);
