using System.Numerics;

namespace Jalleren.Rendering;

/// <summary>How an image is sampled when drawn scaled; nearest keeps pixel art crisp.</summary>
public enum DrawFilter { Nearest, Linear }

/// <summary>
/// An image in memory: its size and pixels as one packed 0xAARRGGBB
/// word each.
/// </summary>
public sealed class RgbaImage
{
    public RgbaImage(int width, int height, uint[]? argb = null)
    {
        // Zero width or height is allowed and gives an empty pixel array.
        ArgumentOutOfRangeException.ThrowIfNegative(width);
        ArgumentOutOfRangeException.ThrowIfNegative(height);
        if (argb != null && argb.Length != width * height)
            throw new ArgumentException($"{width}x{height} needs {width * height} pixels, not {argb.Length}.", nameof(argb));
        Width = width;
        Height = height;
        // A passed array is kept as is, not copied, so later writes through it change the image.
        Argb = argb ?? new uint[width * height];
    }

    public int Width { get; }
    public int Height { get; }

    /// <summary>Packed 0xAARRGGBB words, row by row.</summary>
    public uint[] Argb { get; }

    /// <summary>Bumps on every change, so a cached upload knows to refresh.</summary>
    public int Version { get; private set; }

    /// <summary>Where the last change sits; null after a whole-image change.</summary>
    public (int X, int Y, int Width, int Height)? LastChange { get; private set; }

    /// <summary>Every pixel changed — the next upload sends the whole image.</summary>
    public void Changed()
    {
        Version++;
        LastChange = null;
    }

    /// <summary>A region of the image changed — the next upload sends only these pixels.</summary>
    public void Changed(int x, int y, int width, int height)
    {
        Version++;
        // The new region replaces any earlier one rather than merging with it.
        LastChange = (x, y, width, height);
    }
}
