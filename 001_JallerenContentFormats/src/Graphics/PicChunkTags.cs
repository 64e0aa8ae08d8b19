/*
 * 16-bit tag values for palette and image chunks.
 */
namespace Jalleren.Content.Formats.Graphics;

public static class PicChunkTags
{
    public const ushort Palette = 0x304D;
    public const ushort Image = 0x3058;
}
