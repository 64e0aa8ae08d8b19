/*
 * Turns the DARKLAND.LST bytes into a DarklandList. There is a three-byte count header, then fixed
 * 46-byte item records, then four null-terminated name tables. A single offset moves forward
 * through the items, the saint names and the formula names in that order. Each table starts where
 * the previous one ended, so the tables must be read in sequence.
 */
namespace Jalleren.Content.Formats.World;

using System.Text;

/// <summary>
/// Decodes gameplay DARKLAND.LST item records and trailing saint/formula name tables.
/// </summary>
public sealed class DarklandListDecoder
{
    /// <summary>
    /// The three header bytes are the item, saint and formula counts, each from 0 to 255.
    /// </summary>
    public const int HeaderSize = 3;
    /// <summary>
    /// The item offsets below are relative to the start of one record. The name uses bytes 0-19 and
    /// the short name bytes 20-29, so the numeric fields fill bytes 30 to 45.
    /// </summary>
    public const int ItemRecordSize = 46;
    public const int ItemNameSize = 20;
    public const int ItemShortNameSize = 10;
    public const int ItemTypeOffset = 30;
    public const int ItemFlagsOffset = 32;
    public const int ItemFlagByteCount = 5;
    public const int ItemWeightOffset = 37;
    public const int ItemQualityOffset = 38;
    public const int ItemRarityOffset = 39;
    public const int ItemUnknown1Offset = 40;
    public const int ItemUnknown2Offset = 42;
    public const int ItemValueOffset = 44;

    /// <summary>
    /// Copies everything from the stream's current position to its end before decoding.
    /// </summary>
    public DarklandList Decode(Stream stream, string name)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return DecodeBytes(memory.ToArray(), name);
    }

    public static DarklandList DecodeBytes(byte[] data, string name)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("DARKLAND.LST is too small to contain its count header.");
        }

        var itemCount = data[0];
        var saintCount = data[1];
        var formulaCount = data[2];
        var offset = HeaderSize;
        // With at most 255 items, the item block is at most 255 * 46 = 11730 bytes, so this
        // product cannot overflow.
        var itemBytes = itemCount * ItemRecordSize;

        // Only the item block is checked here. The string tables check their own bounds while they
        // are read.
        if (data.Length < offset + itemBytes)
        {
            throw new InvalidDataException($"DARKLAND.LST declares {itemCount} item records but only contains {data.Length} bytes.");
        }

        var items = new DarklandItemDefinition[itemCount];

        // The loop index becomes the item code, so codes run from 0 to itemCount - 1 in file
        // order.
        for (var code = 0; code < itemCount; code++)
        {
            items[code] = DecodeItem(data, offset, code);
            offset += ItemRecordSize;
        }

        // The four reads share offset by ref, and their order fixes where each table begins. A
        // count of zero reads no bytes and gives an empty table.
        var saintNames = ReadNullTerminatedStrings(data, ref offset, saintCount, "saint full names");
        var saintShortNames = ReadNullTerminatedStrings(data, ref offset, saintCount, "saint short names");
        var formulaNames = ReadNullTerminatedStrings(data, ref offset, formulaCount, "formula full names");
        var formulaShortNames = ReadNullTerminatedStrings(data, ref offset, formulaCount, "formula short names");

        var saints = new JallerenSaintName[saintCount];

        for (var index = 0; index < saints.Length; index++)
        {
            saints[index] = new JallerenSaintName(index, saintNames[index], saintShortNames[index]);
        }

        var formulas = new DarklandFormulaName[formulaCount];

        for (var index = 0; index < formulas.Length; index++)
        {
            formulas[index] = new DarklandFormulaName(index, formulaNames[index], formulaShortNames[index]);
        }

        // Bytes after the last formula short name are neither checked nor kept.
        return new DarklandList(name, items, saints, formulas);
    }

    /// <summary>
    /// Reads one record at offset. The five flag bytes are copied into a new array, and the 16-bit
    /// fields are little-endian.
    /// </summary>
    private static DarklandItemDefinition DecodeItem(byte[] data, int offset, int code)
    {
        return new DarklandItemDefinition(
            code,
            DecodeFixedString(data, offset, ItemNameSize),
            DecodeFixedString(data, offset + ItemNameSize, ItemShortNameSize),
            ReadUInt16(data, offset + ItemTypeOffset),
            data.Skip(offset + ItemFlagsOffset).Take(ItemFlagByteCount).ToArray(),
            data[offset + ItemWeightOffset],
            data[offset + ItemQualityOffset],
            data[offset + ItemRarityOffset],
            ReadUInt16(data, offset + ItemUnknown1Offset),
            ReadUInt16(data, offset + ItemUnknown2Offset),
            ReadUInt16(data, offset + ItemValueOffset));
    }

    /// <summary>
    /// Reads count strings back to back and leaves offset just past the last terminator. A zero
    /// byte at the start of a string gives an empty string. Running out of data before a string
    /// starts, or before its terminator, throws.
    /// </summary>
    private static IReadOnlyList<string> ReadNullTerminatedStrings(byte[] data, ref int offset, int count, string tableName)
    {
        var strings = new string[count];

        for (var item = 0; item < count; item++)
        {
            if (offset >= data.Length)
            {
                throw new InvalidDataException($"DARKLAND.LST ended while reading {tableName}.");
            }

            var start = offset;

            while (offset < data.Length && data[offset] != 0)
            {
                offset++;
            }

            if (offset >= data.Length)
            {
                throw new InvalidDataException($"DARKLAND.LST has an unterminated string in {tableName}.");
            }

            // Encoding.ASCII decodes bytes above 0x7F as '?'.
            strings[item] = Encoding.ASCII.GetString(data, start, offset - start);
            offset++;
        }

        return strings;
    }

    /// <summary>
    /// Stops at the first zero byte or after size bytes, so a 20-byte name with no zero keeps all
    /// 20 characters.
    /// </summary>
    private static string DecodeFixedString(byte[] data, int offset, int size)
    {
        var length = 0;

        while (length < size && data[offset + length] != 0)
        {
            length++;
        }

        return Encoding.ASCII.GetString(data, offset, length);
    }

    /// <summary>
    /// Little-endian: the bytes 0x34 and 0x12 give 0x1234, which is 4660.
    /// </summary>
    private static int ReadUInt16(byte[] data, int offset)
    {
        return data[offset] | (data[offset + 1] << 8);
    }
}
