namespace Jalleren.Platform;

/// <summary>
/// Where within an asset a screen pixel came from, packed the way the presenter transports it:
/// column and row over 12 bits each (assets are at most 320×200), the mirror in bits 24 and 25.
/// An HD pack replaces a sprite by its (asset, column, row, flip), so one asset drawn at
/// two scales stays distinguishable. A pixel already on screen when ownership began is
/// <see cref="Unknown"/>; the translation refuses to guess.
/// </summary>
public static class ScreenTexel
{
    /// <summary>
    /// The flips sit above the two 12-bit fields, so they never overlap a position.
    /// </summary>
    private const int FlipXBit = 1 << 24;
    private const int FlipYBit = 1 << 25;
    /// <summary>
    /// No position known, such as a pixel already on screen when ownership began.
    /// </summary>
    public const int Unknown = -1;

    /// <summary>
    /// Out-of-range values wrap rather than throw: column 4096 packs as 0 and -1 as 4095. Pack(5,
    /// 3, flipX: true) = 5 + 12288 + 16777216 = 16789509.
    /// </summary>
    public static int Pack(int column, int row, bool flipX = false, bool flipY = false)
        => (column & 0xFFF) | ((row & 0xFFF) << 12) | (flipX ? FlipXBit : 0) | (flipY ? FlipYBit : 0);

    /// <summary>
    /// Unpack(Unknown) yields (4095, 4095, true, true), so test for Unknown before unpacking.
    /// </summary>
    public static (int Column, int Row, bool FlipX, bool FlipY) Unpack(int texel)
        => (texel & 0xFFF, (texel >> 12) & 0xFFF, (texel & FlipXBit) != 0, (texel & FlipYBit) != 0);
}
