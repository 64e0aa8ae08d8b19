using System.IO;
using System.Text;

namespace Jalleren.Content.Formats.World;

/// <summary>
/// Decodes DARKLAND.CTY city descriptions.
/// </summary>
public sealed class DarklandCitiesDecoder
{
    /// <summary>
    /// One byte containing the record count.
    /// </summary>
    public const int CountOffset = 0;

    /// <summary>
    /// Records begin immediately after the count byte.
    /// </summary>
    public const int RecordsOffset = 1;

    /// <summary>
    /// Fixed size of each complete city record.
    /// </summary>
    public const int CityRecordSize = 622;

    /// <summary>
    /// Fixed size of every C-string field in a city record.
    /// </summary>
    public const int FixedStringSize = 32;

    /// <summary>
    /// Reads and decodes an entire DARKLAND.CTY stream.
    /// </summary>
    /// <param name="stream">Readable stream containing DARKLAND.CTY.</param>
    /// <param name="name">Asset name preserved on the typed result.</param>
    /// <returns>The typed city records.</returns>
    public DarklandCities Decode(Stream stream, string name)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using MemoryStream buffer = new();
        // The whole stream is buffered so the span decoder works on any readable stream, seekable
        // or not.
        stream.CopyTo(buffer);
        return Decode(buffer.ToArray(), name);
    }

    /// <summary>
    /// Decodes a complete DARKLAND.CTY payload.
    /// </summary>
    /// <param name="data">Payload containing one byte count and fixed 622-byte city records.</param>
    /// <param name="name">Asset name preserved on the typed result.</param>
    /// <returns>The typed city records.</returns>
    public DarklandCities Decode(ReadOnlySpan<byte> data, string name)
    {
        if (data.Length < 1)
        {
            throw new InvalidDataException("DARKLAND.CTY is too small to contain its city count.");
        }

        byte count = data[CountOffset];
        // The count is a single byte, so at most 255 records: 1 + 255 * 622 = 158611 bytes, well
        // inside int range.
        int expectedSize = 1 + (count * CityRecordSize);
        // Only a short file is rejected; bytes past the last declared record are ignored. A count
        // of zero yields an empty list.
        if (data.Length < expectedSize)
        {
            throw new InvalidDataException($"DARKLAND.CTY declares {count} city records but only contains {data.Length} bytes.");
        }

        DarklandCity[] cities = new DarklandCity[count];
        for (int index = 0; index < count; index++)
        {
            // Record 2 starts at 1 + 2 * 622 = 1245.
            int offset = RecordsOffset + (index * CityRecordSize);
            cities[index] = DecodeCity(data, offset, index);
        }

        return new DarklandCities(name, cities);
    }

    /// <summary>
    /// Decodes one complete 622-byte DARKLAND.CTY record.
    /// </summary>
    /// <param name="record">Complete record bytes.</param>
    /// <param name="index">Zero-based city index.</param>
    /// <returns>The typed city record.</returns>
    public static DarklandCity DecodeRecord(ReadOnlySpan<byte> record, int index)
    {
        if (record.Length != CityRecordSize)
        {
            throw new InvalidDataException("A city record must contain622 bytes.");
        }

        // The span is exactly one record, so fields are read from offset 0.
        return DecodeCity(record, 0, index);
    }

    private static DarklandCity DecodeCity(ReadOnlySpan<byte> data, int offset, int index)
    {
        return new DarklandCity(
            index,
            data.Slice(offset, CityRecordSize).ToArray(),
            ReadString(data, offset),
            ReadString(data, offset + FixedStringSize),
            DecodeCityData(data, offset + 64),
            ReadString(data, offset + 110),
            ReadString(data, offset + 142),
            ReadString(data, offset + 206),
            ReadString(data, offset + 238),
            ReadString(data, offset + 270),
            ReadString(data, offset + 302),
            ReadString(data, offset + 334),
            ReadString(data, offset + 366),
            ReadString(data, offset + 398),
            ReadString(data, offset + 430),
            ReadString(data, offset + 462),
            ReadString(data, offset + 494),
            ReadString(data, offset + 526),
            ReadString(data, offset + 558),
            ReadString(data, offset + 590));
    }

    private static DarklandCityData DecodeCityData(ReadOnlySpan<byte> data, int offset)
    {
        return new DarklandCityData(
            ReadUInt16(data, offset),
            ReadUInt16(data, offset + 2),
            ReadUInt16(data, offset + 4),
            ReadUInt16(data, offset + 6),
            ReadUInt16(data, offset + 8),
            [
                ReadUInt16(data, offset + 10),
                ReadUInt16(data, offset + 12),
                ReadUInt16(data, offset + 14),
                ReadUInt16(data, offset + 16)
            ],
            ReadUInt16(data, offset + 24),
            ReadUInt16BigEndian(data, offset + 30));
    }

    private static string ReadString(ReadOnlySpan<byte> data, int offset)
    {
        int length = 0;
        // Stops at the first NUL or after 32 bytes, so a field filling all 32 bytes is read whole
        // without a terminator.
        while (length < FixedStringSize && data[offset + length] != 0)
        {
            length++;
        }

        return Encoding.ASCII.GetString(data.Slice(offset, length));
    }

    private static int ReadUInt16(ReadOnlySpan<byte> data, int offset) => data[offset] | (data[offset + 1] << 8);

    /// <summary>
    /// Unlike the other scalar fields, Contents is stored high byte first: 0x12, 0x34 give 0x1234.
    /// </summary>
    private static int ReadUInt16BigEndian(ReadOnlySpan<byte> data, int offset) => (data[offset] << 8) | data[offset + 1];
}
