/*
 * Pulls one data section out of an MZ executable and reads values from it by real-mode
 * segment:offset addresses. Load finds the image start from the header, reads a table location,
 * entry count and stride from words at fixed offsets in the image, and copies the first entry
 * whose segment range contains the requested segment. The accessors then turn each segment:offset
 * into an index into that copy and throw when it falls outside.
 */
using System.Buffers.Binary;
using System.Globalization;

namespace Jalleren.Content.Formats.Executable;

public sealed class ProgramData
{
    private readonly byte[] _image;
    private readonly int _loadSegment;
    private ProgramData(byte[] image, int loadSegment) { _image = image; _loadSegment = loadSegment; }
    public static ProgramData Load(byte[] exe, int segment = 0x290E)
    {
        int Word(int offset) => BinaryPrimitives.ReadUInt16LittleEndian(exe.AsSpan(offset, 2));
        if (exe.Length < 64 || exe[0] != 'M' || exe[1] != 'Z') throw new InvalidDataException("DARKLAND.EXE is not an MZ program.");
        // Header size and the header's initial CS value (offset 22) are both in 16-byte
        // paragraphs.
        int headerBytes = Word(8) * 16, imageBase = headerBytes + Word(22) * 16;
        int objects = Word(imageBase + Word(imageBase + 0xB58)), table = imageBase + Word(imageBase + 0xB5A), align = Word(imageBase + 0xB5C);
        for (int i = 0; i < objects; i++)
        {
            // Start is a 24-bit paragraph value shifted to bytes, plus four bytes per count at
            // +10, rounded up to 16: paragraph 0x100 with count 3 gives 0x101B, then 0x1010.
            int h = table + i * align, body = (((Word(h + 4) | ((Word(h + 6) & 0xFF) << 16)) << 4) + 4 * Word(h + 10) + 15) & ~15;
            // The length is clipped to the file end, and an entry is skipped unless its +12 word
            // is FFFF and its base is at or below the segment with the segment below base plus
            // size.
            int length = Math.Min(Word(h + 16) << 4, exe.Length - body); if (Word(h + 12) != 0xFFFF || Word(h) > segment || segment >= Word(h) + Word(h + 8) || length <= 0) continue;
            return new ProgramData(exe.AsSpan(body, length).ToArray(), Word(h));
        }
        throw new InvalidDataException("DARKLAND.EXE has no data section for frame " + segment.ToString("X4", CultureInfo.InvariantCulture) + ".");
    }
    /// <summary>
    /// With load segment 0x290E, address 2910:0004 maps to (2 × 16) + 4 = 0x24.
    /// </summary>
    private int Linear(int segment, int offset) { int linear = (segment - _loadSegment) * 16 + offset; return linear < 0 || linear >= _image.Length ? throw new InvalidDataException($"{segment:X4}:{offset:X4} is outside the data section.") : linear; }
    public ReadOnlySpan<byte> Bytes(int segment, int offset, int length) => _image.AsSpan(Linear(segment, offset), length);
    public sbyte SByte(int segment, int offset) => (sbyte)_image[Linear(segment, offset)];
    public short Int16(int segment, int offset) => BinaryPrimitives.ReadInt16LittleEndian(_image.AsSpan(Linear(segment, offset)));
    /// <summary>
    /// Reads up to the next zero byte, or to the image end when none follows.
    /// </summary>
    public string String(int segment, int offset) { int start = Linear(segment, offset), end = Array.IndexOf(_image, (byte)0, start); return System.Text.Encoding.Latin1.GetString(_image, start, (end < 0 ? _image.Length : end) - start); }
    public IReadOnlyList<string> StringTable(int segment, int offset, int count)
    {
        var strings = new string[count];
        // Each entry is a 4-byte far pointer: offset word first, then segment word.
        for(int i = 0; i < count; i++) { ushort text = (ushort)Int16(segment, offset + 4 * i), stringSegment = (ushort)Int16(segment, offset + 4 * i + 2); strings[i] = String(stringSegment, text); }
        return strings;
    }
}
