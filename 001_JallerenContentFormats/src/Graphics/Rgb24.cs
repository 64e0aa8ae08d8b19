namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Represents one 24-bit RGB color value.
/// </summary>
/// <param name="R">Red component.</param>
/// <param name="G">Green component.</param>
/// <param name="B">Blue component.</param>
public readonly record struct Rgb24(byte R, byte G, byte B)
{
    /// <summary>
    /// Gets fully black RGB color value.
    /// </summary>
    public static Rgb24 Black { get; } = new(0, 0, 0);
}
