namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Unpacks a cabinet member. A member is packed the way a PIC image's pixels are: its first byte
/// is the LZW mode (the widest code, in bits), the rest the LZW codes of a run-length coded
/// stream; both stages are <see cref="PicDecoder"/>'s own.
/// </summary>
public static class CatMemberDecoder
{
    /// <summary>The unpacked member, cut to at most <paramref name="maxLength"/> bytes (the game's buffer).</summary>
    public static byte[] Decode(byte[] stored, int maxLength)
    {
        if (stored.Length == 0)
            throw new InvalidDataException("CAT member is empty: it has no LZW mode byte.");
        var (lzw, count) = PicDecoder.LzwDecompress(stored.AsSpan(1), stored[0]);
        var unpacked = PicDecoder.RleDecode(lzw, count);
        return unpacked.GetRange(0, Math.Min(unpacked.Count, maxLength)).ToArray();
    }
}
