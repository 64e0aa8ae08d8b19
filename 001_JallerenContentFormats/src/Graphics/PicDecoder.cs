namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Decodes Jalleren PIC streams into an <see cref="IndexedImage"/> plus its palette.
/// A PIC file is a list of chunks: palette chunks (tag 0x304D) set palette entries,
/// image chunks (tag 0x3058) hold the LZW- and RLE-compressed indexed pixels.
/// </summary>
public sealed class PicDecoder
{
    /// <summary>
    /// Decodes a PIC stream. <paramref name="fallbackPalette"/> supplies the colors the
    /// file's palette chunk doesn't set (the standard VGA palette if omitted).
    /// </summary>
    public Pic Decode(string assetName, Stream stream, Palette256? fallbackPalette = null)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        ArgumentNullException.ThrowIfNull(stream);
        // The span overload needs every byte at once. The stream is read from its current position
        // to the end and left open.
        using var copy = new MemoryStream();
        stream.CopyTo(copy);
        return Decode(assetName, copy.ToArray(), fallbackPalette);
    }

    /// <summary>
    /// Decodes a PIC stream. Each chunk starts with a little-endian tag and payload
    /// length, followed by the payload. An image chunk holds width, height and an LZW
    /// mode byte, then the pixels, LZW-compressed over RLE.
    /// </summary>
    public Pic Decode(string assetName, ReadOnlySpan<byte> data, Palette256? fallbackPalette = null)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        PicPaletteChunk? palette = null;
        PicImageChunk? imageChunk = null;
        IndexedImage? image = null;
        var chunks = new List<PicChunk>();

        var offset = 0;
        // Chunks are packed back to back; the loop ends without error only when the last payload
        // ends exactly at the end of the data.
        while (offset < data.Length)
        {
            if (offset + 4 > data.Length)
            {
                throw new PicDecodeException($"PIC chunk header extends past end of {assetName}.");
            }

            var tag = ReadU16(data, offset);
            var length = ReadU16(data, offset + 2);

            offset += 4;

            if (offset + length > data.Length)
            {
                throw new PicDecodeException($"PIC chunk 0x{tag:X4} extends past end of {assetName}.");
            }

            var payload = data.Slice(offset, length);

            // A later palette or image chunk replaces the earlier one, but every chunk stays in
            // the list in file order.
            if (tag == 0x304D)
            {
                palette = DecodePalette(offset, length, payload);
                chunks.Add(palette);
            }
            else if (tag == 0x3058)
            {
                (image, imageChunk) =
                    DecodeImageChunk(assetName, offset, length, payload);
                chunks.Add(imageChunk);
            }
            else
            {
                chunks.Add(new PicUnknownChunk(tag, offset, length));
            }

            offset += length;
        }

        // An image chunk is required; a missing palette chunk leaves the fallback palette in
        // force.
        if (image is null || imageChunk is null)
        {
            throw new PicDecodeException($"{assetName} did not contain a PIC image chunk.");
        }

        var decodedPalette = MergePalette(palette, fallbackPalette ?? Palette256.DefaultVga);
        return new Pic(assetName, image, decodedPalette, chunks.ToArray(), palette, imageChunk);
    }

    private static PicPaletteChunk DecodePalette(int payloadOffset, int payloadLength, ReadOnlySpan<byte> data)
    {
        // Palette chunk payload: <startIndex, endIndex, RGB×3 per entry>. Each channel
        // is one of the 64 intensity steps of the 6-bit VGA DAC.
        if (data.Length < 2)
        {
            throw new PicDecodeException("PIC palette chunk is too short.");
        }

        int start = data[0];
        int end = data[1];
        if (end < start)
        {
            throw new PicDecodeException("PIC palette chunk has an invalid index range.");
        }

        // For example, start 0 and end 255 need 2 + 256 × 3 = 770 bytes; bytes past that are
        // ignored.
        var expected = 2 + ((end - start + 1) * 3);
        if (data.Length < expected)
        {
            throw new PicDecodeException("PIC palette chunk is truncated.");
        }

        var entries = new Rgb24?[256];
        var cursor = 2;
        for (var i = start; i <= end; i++)
        {
            entries[i] = new Rgb24(
                ExpandVgaDacChannel(data[cursor++]),
                ExpandVgaDacChannel(data[cursor++]),
                ExpandVgaDacChannel(data[cursor++]));
        }

        return new PicPaletteChunk(payloadOffset, payloadLength, start, end, entries);
    }

    private static byte ExpandVgaDacChannel(byte value)
    {
        if (value > 63)
        {
            throw new PicDecodeException($"PIC palette channel 0x{value:X2} exceeds the 6-bit VGA DAC range.");
        }

        // The top two bits are copied into the low two, so 0 maps to 0 and 63 to 255; 32 gives
        // 130.
        return (byte)((value << 2) | (value >> 4));
    }

    private static (IndexedImage Image, PicImageChunk Chunk) DecodeImageChunk(
        string assetName,
        int payloadOffset,
        int payloadLength,
        ReadOnlySpan<byte> data)
    {
        if (data.Length < 5)
        {
            throw new PicDecodeException("PIC image chunk is too short.");
        }

        var width = ReadU16(data, 0);
        var height = ReadU16(data, 2);
        var mode = data[4];
        var compressed = data[5..];

        var (lzw, lzwCount) = LzwDecompress(compressed, mode);
        var decoded = RleDecode(lzw, lzwCount);

        // Both dimensions are 16-bit, so the product can exceed int. checked then throws
        // OverflowException, not PicDecodeException.
        var expected = checked(width * height);
        if (decoded.Count < expected)
        {
            throw new PicDecodeException($"PIC image decoded {decoded.Count} pixels, expected {expected}.");
        }

        // Pixels beyond width × height are dropped, and the list is copied only when it is longer.
        var pixels = decoded.Count == expected
            ? decoded
            : decoded.GetRange(0, expected);
        var image = new IndexedImage(width, height, pixels, assetName);
        return (image, new PicImageChunk(
            payloadOffset,
            payloadLength,
            width,
            height,
            mode,
            compressed.Length,
            lzwCount,
            decoded.Count));
    }

    private static Palette256 MergePalette(PicPaletteChunk? primary, Palette256 fallback)
    {
        if (primary is null)
        {
            return fallback;
        }

        var entries = new Rgb24[256];
        for (var i = 0; i < entries.Length; i++)
        {
            entries[i] = primary.Entries[i] ?? fallback[i];
        }

        return new Palette256(entries);
    }

    /// <summary>
    /// Splits the LZW bitstream into codes. Codes are 8 + bits wide, starting at 9; the
    /// width grows each time the dictionary doubles and starts over at 9 when it would
    /// exceed <paramref name="mode"/>.
    /// </summary>
    private static List<int> LzwBytesToIndexes(ReadOnlySpan<byte> data, int mode)
    {
        var codes = new List<int>();
        var pos = 0;
        var buffer = 0;
        var bitCount = 0;
        var bits = 1;
        var threshold = 1;
        var maxDictSize = 256;
        var dictSize = 0;

        while (pos < data.Length || bitCount >= 8 + bits)
        {
            // Fill until a full code is buffered, then peel one code. Trailing bits
            // that cannot fill a code are ignored.
            while (bitCount < 8 + bits && pos < data.Length)
            {
                buffer |= data[pos++] << bitCount;
                bitCount += 8;
            }

            if (bitCount >= 8 + bits)
            {
                // This masks the low 8 + bits bits: threshold 1 gives 0x1FF and 3 gives 0x3FF.
                // Codes are read least significant bit first.
                var code = (buffer & ((threshold << 8) & 0xFF00 | 0xFF)) & 0xFFFF;
                buffer >>= 8;
                bitCount -= 8;
                buffer >>= bits;
                bitCount -= bits;

                dictSize++;
                if (dictSize == maxDictSize)
                {
                    dictSize = 0;
                    bits++;
                    threshold = (threshold << 1) | 1;
                    maxDictSize <<= 1;
                    // The width resets in step with the decoder's dictionary. Mode 11 reads 256
                    // codes at 9 bits, 512 at 10 and 1024 at 11, which is 1792 in all and matches
                    // 1 + 2048 − 257.
                    if (8 + bits > mode)
                    {
                        dictSize = 0;
                        bits = 1;
                        threshold = 1;
                        maxDictSize = 256;
                    }
                }

                codes.Add(code);
            }
        }

        return codes;
    }

    /// <summary>
    /// Decompresses Jalleren' LZW variant. Codes 0-255 are literals, 256 is the empty
    /// string, 257 and up are dictionary entries; the dictionary starts over after
    /// 1 &lt;&lt; <paramref name="mode"/> entries.
    /// </summary>
    internal static (byte[] Output, int Count) LzwDecompress(ReadOnlySpan<byte> data, int mode)
    {
        var codes = LzwBytesToIndexes(data, mode);
        // Every code after the first adds at most one dictionary entry, so the tables
        // never need more slots than the stream has codes.
        var capacity = Math.Max(Math.Min(1 << mode, codes.Count + 257), 257);
        var maxCodes = 1 << mode;

        var last = new byte[capacity];
        var length = new int[capacity];
        var prev = new int[capacity];
        var firstL = new byte[capacity];

        // Codes 0-255 are one-byte literals; 256 and unused entries keep length 0.
        for (var i = 0; i < 256; i++)
        {
            last[i] = (byte)i;
            firstL[i] = (byte)i;
            length[i] = 1;
        }

        var output = new byte[Math.Max(256, data.Length * 4)];
        var count = 0;

        void Write(int code)
        {
            var cLength = length[code];

            if (count + cLength > output.Length)
            {
                Array.Resize(ref output, Math.Max(output.Length * 2, count + cLength));
            }

            // An entry stores only its last byte and its prefix code, so a string is written back
            // to front along the prefix chain.
            for (var i = count + cLength - 1; i >= count; i--)
            {
                output[i] = last[code];
                code = prev[code];
            }

            count += cLength;
        }

        for (var index = 0; index < codes.Count; index++)
        {
            var dictIndex = 257;
            // Each dictionary run starts at 257 and takes its first code as a literal, using only
            // its low 8 bits.
            int code = (byte)codes[index];
            Write(code);

            // When dictIndex reaches maxCodes, the outer loop starts a new run with an empty
            // dictionary.
            while (dictIndex < maxCodes && index < codes.Count - 1)
            {
                index++;
                var incomingCode = codes[index];

                if (incomingCode < dictIndex)
                {
                    // Below dictIndex only code 256 has length 0. This throws
                    // ArgumentOutOfRangeException, not PicDecodeException.
                    if (length[incomingCode] == 0)
                    {
                        throw new ArgumentOutOfRangeException(nameof(data),
                            "PIC LZW code 256 (the empty string) used as a string.");
                    }

                    // The new entry is the previous string plus the first byte of the incoming
                    // one.
                    Write(incomingCode);
                    (prev[dictIndex], last[dictIndex], length[dictIndex], firstL[dictIndex]) =
                        (code, firstL[incomingCode], length[code] + 1, firstL[code]);
                }
                else if (incomingCode == dictIndex)
                {
                    // The code being defined: the previous string plus its own first byte.
                    (prev[dictIndex], last[dictIndex], length[dictIndex], firstL[dictIndex]) =
                        (code, firstL[code], length[code] + 1, firstL[code]);
                    Write(incomingCode);
                }
                else
                {
                    // Code beyond the dictionary: return the output decoded so far.
                    return (output, count);
                }

                dictIndex++;
                code = incomingCode;
            }
        }

        return (output, count);
    }

    /// <summary>
    /// Reverses Jalleren' RLE variant. The escape byte 144 (0x90) means: literal
    /// if followed by 0, else the previous byte repeated until it appears that many times.
    /// </summary>
    internal static List<byte> RleDecode(byte[] codedData, int codedCount)
    {
        if (codedCount == 0)
        {
            return [];
        }

        // The first byte is always copied as is, so a repeat marker always has a previous byte.
        var output = new List<byte>(codedCount * 2) { codedData[0] };
        for (var i = 1; i < codedCount; i++)
        {
            if (codedData[i] != 144)
            {
                output.Add(codedData[i]);
                continue;
            }

            if (i + 1 >= codedCount)
            {
                throw new PicDecodeException("PIC RLE stream ended after repeat marker.");
            }

            if (codedData[i + 1] == 0)
            {
                output.Add(codedData[i]);
                i++;
                continue;
            }

            // The count is the total run length, so n − 1 copies are added. 0x41 0x90 0x05 yields
            // five 0x41, and a count of 1 adds nothing.
            var repeatCount = codedData[i + 1];
            i++;
            var previous = output[^1];
            for (var repeat = 0; repeat < repeatCount - 1; repeat++)
            {
                output.Add(previous);
            }
        }

        return output;
    }

    /// <summary>
    /// This is a little-endian 16-bit read; callers check the bounds, otherwise the span indexer
    /// throws.
    /// </summary>
    private static ushort ReadU16(ReadOnlySpan<byte> data, int offset) =>
        (ushort)(data[offset] | (data[offset + 1] << 8));
}
