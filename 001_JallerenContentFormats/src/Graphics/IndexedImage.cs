/*
 * Holds one palette-indexed frame as a flat width-by-height byte array, with dimensions and pixel
 * count validated at construction.
 */
namespace Jalleren.Content.Formats.Graphics;

/// <summary>One palette-indexed image frame.</summary>
public sealed class IndexedImage
{
    public const int OriginalVgaWidth = 320;
    public const int OriginalVgaHeight = 200;
    private readonly byte[] _pixels;

    public IndexedImage(
        int width,
        int height,
        IEnumerable<byte> pixels,
        string? assetName = null)
    {
        ArgumentNullException.ThrowIfNull(pixels);
        if (width <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Frame width must be positive.");
        }

        if (height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(height), "Frame height must be positive.");
        }

        // ToArray takes a private copy, so later changes to the source sequence do not affect the
        // image.
        _pixels = pixels.ToArray();
        // Checked multiplication makes oversized dimensions throw instead of wrapping to a wrong
        // expected count.
        if (_pixels.Length != checked(width * height))
        {
            throw new ArgumentException(
                "Indexed frame pixel count must equal width multiplied by height.",
                nameof(pixels));
        }

        Width = width;
        Height = height;
        AssetName = assetName;
    }

    public int Width { get; }
    public int Height { get; }
    public ReadOnlySpan<byte> Pixels => _pixels;
    public string? AssetName { get; }

    /// <summary>Creates an image filled with palette index 0, sized to the original VGA screen by default.</summary>
    public static IndexedImage Blank(int width = OriginalVgaWidth, int height = OriginalVgaHeight)
    {
        // Non-positive dimensions fail before an image is returned, either while allocating here
        // or in the constructor's checks.
        var pixels = new byte[checked(width * height)];
        return new IndexedImage(width, height, pixels);
    }
}
