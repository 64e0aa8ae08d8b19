/*
 * Reads a one-byte record count followed by that many 360-byte text records. Each record is
 * decoded as ASCII up to its first zero byte. Decode(Stream) buffers the stream and then uses the
 * same byte-array path as DecodeBytes.
 */
namespace Jalleren.Content.Formats.World;

using System.Text;

/// <summary>
/// Decodes fixed-record text descriptions from DARKLAND.SNT.
/// </summary>
public sealed class SaintsDecoder
{
    public const int HeaderSize = 1;
    public const int DescriptionRecordSize = 360;

    public Saints Decode(Stream stream, string name)
    {
        if (stream is null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using MemoryStream memory = new();
        // Reads from the stream's current position to its end.
        stream.CopyTo(memory);
        return DecodeBytes(memory.ToArray(), name);
    }

    public static Saints DecodeBytes(byte[] data, string name)
    {
        if (data is null)
        {
            throw new ArgumentNullException(nameof(data));
        }

        if (data.Length < HeaderSize)
        {
            throw new InvalidDataException("DARKLAND.SNT is too small to contain its count header.");
        }

        // There can be at most 255 records, so the expected length is at most 1 + 255 * 360 =
        // 91801.
        var descriptionCount = data[0];
        var expectedLength = HeaderSize + (descriptionCount * DescriptionRecordSize);

        // Only a short file is rejected. Bytes past the last record are ignored.
        if (data.Length < expectedLength)
        {
            throw new InvalidDataException(
                $"DARKLAND.SNT declares {descriptionCount} saint descriptions but only contains {data.Length} bytes.");
        }

        var descriptions = new SaintDescription[descriptionCount];

        for (var index = 0; index < descriptionCount; index++)
        {
            // The offset includes the header byte: record 2 starts at 1 + 2 * 360 = 721, which is
            // also stored as FileOffset.
            var offset = HeaderSize + (index * DescriptionRecordSize);
            descriptions[index] = new SaintDescription(
                index,
                DecodeNullTerminatedAscii(data, offset, DescriptionRecordSize),
                offset);
        }

        return new Saints(name, descriptions);
    }

    /// <summary>
    /// Stops at the first zero byte or after size bytes. A record with no zero keeps all 360
    /// characters, and bytes above 0x7F decode as '?'.
    /// </summary>
    private static string DecodeNullTerminatedAscii(byte[] data, int offset, int size)
    {
        var length = 0;

        while (length < size && data[offset + length] != 0)
        {
            length++;
        }

        return Encoding.ASCII.GetString(data, offset, length);
    }
}
