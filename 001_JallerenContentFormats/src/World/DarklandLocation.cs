/*
 * Keeps one location record as raw bytes and reads single bytes or little-endian 16-bit values
 * from it, with bounds checks.
 */
namespace Jalleren.Content.Formats.World;

public sealed record DarklandLocation(int Index, byte[] RawBytes)
{
    public int ReadByte(int offset)
    {
        if (offset < 0 || offset >= RawBytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return RawBytes[offset];
    }

    public int ReadUInt16(int offset)
    {
        // Both bytes must lie inside the record: for a 58-byte record the largest valid offset is
        // 56.
        if (offset < 0 || offset + 1 >= RawBytes.Length)
        {
            throw new ArgumentOutOfRangeException(nameof(offset));
        }

        return RawBytes[offset] | (RawBytes[offset + 1] << 8);
    }
}
