namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Represents a raw 256-color Jalleren/VGA palette before it is expanded into
/// modern RGBA colors.
/// </summary>
public sealed class RawPalette
{
    /// <summary>
    /// Number of RGB bytes per color.
    /// </summary>
    public const int BytesPerColor = 3;

    /// <summary>
    /// Total number of palette bytes.
    /// </summary>
    public const int ByteLength = Palette256.ColorCount * BytesPerColor;

    /// <summary>
    /// Every caller passes a 768-byte array.
    /// </summary>
    private RawPalette(byte[] colors)
    {
        Colors = colors;
    }

    /// <summary>
    /// Gets packed RGB bytes. Entry 0 starts at index 0.
    /// </summary>
    public byte[] Colors { get; }

    /// <summary>
    /// Gets an empty placeholder palette for placeholder/null fallback assets.
    /// These palettes still satisfy the 768-byte invariant.
    /// </summary>
    public static RawPalette Empty { get; } =
        new(new byte[ByteLength]);

    /// <summary>
    /// Creates a palette from packed R, G, and B byte triplets.
    /// </summary>
    /// <param name="colors">A byte sequence of exactly 768 bytes.</param>
    public static RawPalette FromRgbTriplets(byte[] colors)
    {
        if (colors is null)
        {
            throw new ArgumentNullException(nameof(colors));
        }

        // 768 = 256 entries × 3 bytes. Entry n occupies bytes 3n to 3n+2, so entry 255 ends at
        // byte 767.
        if (colors.Length != ByteLength)
        {
            throw new ArgumentException(
                $"A Jalleren 256-color palette must contain {ByteLength} bytes.",
                nameof(colors));
        }

        // The input is copied so that later writes to the caller's array don't change this
        // palette.
        var values = new byte[ByteLength];
        colors.AsSpan().CopyTo(values);

        return new RawPalette(values);
    }
}
