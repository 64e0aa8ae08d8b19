/*
 * Splits DARKLAND.LOC into fixed 58-byte location records after a 16-bit little-endian count.
 * Decode(Stream) buffers the input and passes it to the span overload, which checks the length and
 * then copies each record into its own DarklandLocation. The whole file is also kept.
 */
namespace Jalleren.Content.Formats.World;

public sealed class DarklandLocationsDecoder
{
    public const int CountOffset = 0;
    public const int RecordsOffset = 2;
    public const int LocationRecordSize = 58;
    public const int ExpectedRecordCount = 414;
    /// <summary>
    /// The expected counts give 414 * 58 + 2 = 24014 bytes.
    /// </summary>
    public const int ExpectedByteCount =
        (ExpectedRecordCount * LocationRecordSize) + RecordsOffset;

    public DarklandLocations Decode(Stream stream, string name)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using MemoryStream memory = new();
        stream.CopyTo(memory);
        return Decode(memory.ToArray(), name);
    }

    public DarklandLocations Decode(ReadOnlySpan<byte> data, string name)
    {
        if (data.Length < RecordsOffset)
        {
            throw new InvalidDataException("DARKLAND.LOC is too small to contain its location count.");
        }

        // The two count bytes are little-endian, so the bytes 0x9E, 0x01 give 414.
        var locationCount = data[CountOffset] | (data[CountOffset + 1] << 8);
        var expectedLength = RecordsOffset + (locationCount * LocationRecordSize);

        // The length must match exactly: trailing bytes are rejected here, not ignored. A count of
        // zero requires exactly 2 bytes.
        if (data.Length != expectedLength)
        {
            throw new InvalidDataException(
                $"DARKLAND.LOC declares {locationCount} location records but contains {data.Length} bytes.");
        }

        // Copied once so the whole file can be kept in the result and each record can be sliced
        // from it.
        var bytes = data.ToArray();
        var locations = new DarklandLocation[locationCount];

        for (var index = 0; index < locationCount; index++)
        {
            var start = RecordsOffset + (index * LocationRecordSize);
            locations[index] = new DarklandLocation(
                index,
                bytes.AsSpan(start, LocationRecordSize).ToArray());
        }

        return new DarklandLocations(name, locations, bytes);
    }
}
