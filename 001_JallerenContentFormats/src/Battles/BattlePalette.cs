using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// The 256-entry palette a battlefield and its creatures are drawn with:
/// index 13 a constant 49/49/49, bytes 48-95, 360-491 and 729-764 the
/// common colours, 240-359 the party colours, and 492-704 the chosen
/// background's 213-byte band. Every other byte from 48 on is 255.
/// </summary>
public static class BattlePalette
{
    /// <summary>
    /// Colour index times three gives the byte offset, so 80 is byte 240 and 164 is byte 492.
    /// </summary>
    public const int PartyColorsStart = 80;        // byte 240
    public const int BackgroundStart = 164;        // byte 492
    private const int BackgroundBytes = 213;

    public static IReadOnlyDictionary<int, Rgb24> Colors(
        byte[] commonColors, byte[] backgroundPalettes,
        int background, ReadOnlySpan<byte> partyColors)
    {
        var buffer = new byte[256 * 3];
        // Bytes 0 to 47 stay zero, but only index 13 of the first sixteen colours is ever emitted.
        buffer.AsSpan(16 * 3).Fill(255);
        commonColors.AsSpan(0, 48).CopyTo(buffer.AsSpan(48));
        commonColors.AsSpan(48, 132).CopyTo(buffer.AsSpan(360));
        commonColors.AsSpan(180, 36).CopyTo(buffer.AsSpan(729));
        partyColors[..Math.Min(120, partyColors.Length)].CopyTo(buffer.AsSpan(240));
        // A background whose band would run past the table leaves bytes 492 to 704 at 255.
        var band = BackgroundBytes * background;
        if (band + BackgroundBytes <= backgroundPalettes.Length)
            backgroundPalettes.AsSpan(band, BackgroundBytes).CopyTo(buffer.AsSpan(492));
        // Index 13 is a fixed 49/49/49 rather than read from the buffer.
        var colors = new Dictionary<int, Rgb24>
            { [13] = new(Expand(49), Expand(49), Expand(49)) };
        // Indices 0 to 12, 14 and 15 are never put in the dictionary.
        for (var i = 16; i < 256; i++)
            colors[i] = new Rgb24(Expand(buffer[3 * i]), Expand(buffer[3 * i + 1]), Expand(buffer[3 * i + 2]));
        return colors;
    }

    /// <summary>
    /// Widens a 6-bit channel to 8 bits by repeating its top bits: 63 becomes 255, 49 becomes 199.
    /// Bits 6 and 7 of the input are dropped.
    /// </summary>
    public static byte Expand(byte value) => (byte)(((value & 0x3f) << 2) | ((value & 0x3f) >> 4));
}
