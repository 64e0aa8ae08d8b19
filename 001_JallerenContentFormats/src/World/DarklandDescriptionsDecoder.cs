/*
 * Splits a description file into fixed 80-byte text records after one leading header byte, keeping
 * each record's raw bytes alongside its ASCII text. The stream overload copies all input into
 * memory and passes it to the span overload, which does the validation and slicing.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Jalleren.Content.Formats.World;

public sealed class DarklandDescriptionsDecoder
{
    public const int RecordsOffset = 1;
    public const int DescriptionRecordSize = 80;

    public DarklandDescriptions Decode(Stream stream, string name)
    {
        if (stream == null)
        {
            throw new ArgumentNullException(nameof(stream));
        }

        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Decode(buffer.ToArray(), name);
    }

    public DarklandDescriptions Decode(ReadOnlySpan<byte> data, string name)
    {
        // A one-byte file passes this check and yields zero records.
        if (data.Length < 1)
        {
            throw new InvalidDataException("DARKLAND.DSC is too small to contain its header byte.");
        }

        // The header byte is skipped, not interpreted; for 161 bytes the payload is 160, giving
        // records at offsets 1 and 81.
        var payloadLength = data.Length - RecordsOffset;
        if (payloadLength % DescriptionRecordSize != 0)
        {
            throw new InvalidDataException($"DARKLAND.DSC payload length {payloadLength} is not a multiple of {DescriptionRecordSize}.");
        }

        var count = payloadLength / DescriptionRecordSize;
        var records = new DarklandDescription[count];
        for (var index = 0; index < count; index++)
        {
            var offset = RecordsOffset + index * DescriptionRecordSize;
            records[index] = new DarklandDescription(
                index,
                data.Slice(offset, DescriptionRecordSize).ToArray(),
                ReadString(data, offset));
        }

        return new DarklandDescriptions(name, records);
    }

    private static string ReadString(ReadOnlySpan<byte> data, int offset)
    {
        var length = 0;
        // Text ends at the first zero byte or, if there is none, after all 80 bytes.
        while (length < DescriptionRecordSize && data[offset + length] != 0)
        {
            length++;
        }

        return Encoding.ASCII.GetString(data.Slice(offset, length));
    }
}
