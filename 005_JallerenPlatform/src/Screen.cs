namespace Jalleren.Platform;

/// <summary>
/// The whole of the 1992 screen: 320×200, 256 colour indices, and the DAC.
/// Renderers write indices; the 256-entry DAC makes a PALETTE.CHA fade visible without
/// copying the frame buffer.
/// </summary>
public sealed class Screen
{
    /// <summary>
    /// Each per-pixel array holds 320 × 200 = 64000 entries; pixel (x, y) is at y * 320 + x.
    /// </summary>
    public const int Width = 320;
    public const int Height = 200;

    /// <summary>Colour indices, row-major.</summary>
    public byte[] Pixels { get; } = new byte[Width * Height];

    /// <summary>The 256-entry DAC as 0x00RRGGBB. The index→colour mapping.</summary>
    public uint[] Palette { get; } = new uint[256];

    // What each pixel's colour comes from: the asset whose pixels put it there (an id
    // from ScreenOwners), where in that asset, and whether the blit mirrored it.
    // An HD pack maps each (owner, texel) to a high-resolution replacement.
    public int[] Owners { get; } = new int[Width * Height];   // ScreenOwners id; 0 where nobody drew yet
    public int[] Texels { get; } = new int[Width * Height];   // ScreenTexel.Pack; ScreenTexel.Unknown where not drawn from an asset

    /// <summary>Copies both ownership maps to another screen.</summary>
    public void CopyOwnershipTo(Screen other)
    {
        // Both screens have the same fixed size, so this overwrites every entry. Pixels and
        // Palette are not copied.
        Owners.CopyTo(other.Owners, 0);
        Texels.CopyTo(other.Texels, 0);
    }
}
