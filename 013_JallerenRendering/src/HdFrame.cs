using Jalleren.Platform;

namespace Jalleren.Rendering;

/// <summary>
/// One HD frame as HdRenderer composes it: the output rectangle and the images drawn into it,
/// in order. Item 0 is the 320×200 screen itself, which the host uploads into its own texture.
/// </summary>
public sealed record HdFrame(DisplayRectangle Output, IReadOnlyList<DrawItem> Items)
{
    /// <summary>The screen's own picture: the very first item, matched by reference.</summary>
    public DrawItem Base => Items[0];
}

/// <summary>
/// One image of an HD frame and where it lands; Placement is null for the screen's own
/// pictures and names the drawing a replacement stands for otherwise.
/// </summary>
public sealed record DrawItem(RgbaImage Texture, DisplayRectangle Destination, DrawFilter Filter, AssetPlacement? Placement);

/// <summary>
/// Where an asset's drawing sits on the 320×200 screen, which way it is turned, and which of
/// its texels the screen shows (Owned, one per texel in screen orientation).
/// </summary>
public sealed record AssetPlacement(string Name, int X, int Y, int Width, int Height, bool FlipX, bool FlipY, bool[] Owned)
{
    /// <summary>What the screen's palette made of the drawing's own colours; null when they stand.</summary>
    public PaletteEffect? Effect { get; init; }
}

/// <summary>The integer arithmetic that lays screen corners out in the output.</summary>
public static class FrameCompositor
{
    /// <summary>Division rounding toward minus infinity, so a corner left of the screen stays left.</summary>
    public static long FloorDiv(long a, int b)
    {
        long quotient = a / b;
        return (a % b != 0 && (a < 0) != (b < 0)) ? quotient - 1 : quotient;
    }
}
