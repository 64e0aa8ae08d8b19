/*
 * Decodes PNG bytes into an RgbaImage and encodes an RgbaImage back to PNG. Read walks the chunk
 * list, keeping the header fields, palette and transparency table and joining every IDAT payload
 * into one zlib stream, then on IEND hands it all to Decode. Decode inflates that stream in one
 * go, reverses each row's filter with Unfilter against the row reconstructed before it, and packs
 * the samples into ARGB words, either directly or through Pixel. Write emits a header, one IDAT of
 * unfiltered RGBA rows and IEND, each framed by Chunk with a checksum from Crc32.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Jalleren.Rendering;

/// <summary>
/// Reads and writes PNG files in process, per the specification.
/// Interlaced files are refused and animated files decode to their first frame.
/// </summary>
public static class PngCodec
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static RgbaImage Read(string path) => Read(File.ReadAllBytes(path));

    public static RgbaImage Read(ReadOnlySpan<byte> file)
    {
        // Files shorter than the eight-byte signature are refused before any slicing.
        if (file.Length < Signature.Length || !file[..Signature.Length].SequenceEqual(Signature))
            throw new InvalidDataException("not a PNG file");

        int width = 0, height = 0, depth = 0, colorType = -1;
        byte[] palette = [];
        byte[]? transparency = null;

        using var compressed = new MemoryStream();
        int at = Signature.Length;

        while (true)
        {
            // Eight bytes are needed for the length and type fields; the later check adds the data
            // and the four trailing checksum bytes, which are skipped unread.
            if (at + 8 > file.Length) throw new InvalidDataException("PNG ends before IEND");
            int length = BinaryPrimitives.ReadInt32BigEndian(file[at..]);
            string type = Encoding.ASCII.GetString(file.Slice(at + 4, 4));
            if (length < 0 || at + 12 + length > file.Length)
                throw new InvalidDataException($"PNG chunk {type} runs past the end");
            var chunk = file.Slice(at + 8, length);
            at += 12 + length;

            // Chunk types without a case, including any animation frames, are passed over.
            switch (type)
            {
                case "IEND":
                    // If IEND arrives before any IHDR, colorType is still -1, so Decode throws for
                    // an unknown colour type.
                    return Decode(compressed.ToArray(), width, height, depth, colorType, palette, transparency);
                case "IHDR":
                    width = BinaryPrimitives.ReadInt32BigEndian(chunk);
                    height = BinaryPrimitives.ReadInt32BigEndian(chunk[4..]);
                    depth = chunk[8];
                    colorType = chunk[9];
                    if (chunk[12] != 0) throw new InvalidDataException("interlaced PNG files are not supported");
                    // The product is taken as long so it cannot wrap, and the limit is 1 << 26, or
                    // 67,108,864 pixels.
                    if (width <= 0 || height <= 0 || (long)width * height > 1 << 26)
                        throw new InvalidDataException($"PNG size {width}x{height} out of range");
                    break;
                case "PLTE": palette = chunk.ToArray(); break;
                case "tRNS": transparency = chunk.ToArray(); break;
                // IDAT payloads are appended in file order because a single zlib stream may be
                // split across several of them.
                case "IDAT": compressed.Write(chunk); break;
            }
        }
    }

    static RgbaImage Decode(byte[] compressed, int width, int height, int depth,
        int colorType, byte[] palette, byte[]? transparency)
    {
        // Channels per colour type; indexed images carry one index per pixel.
        int channels = colorType switch
        {
            0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4,
            _ => throw new InvalidDataException($"PNG colour type {colorType} unknown"),
        };
        // Greyscale allows depths 1 to 16, palette allows 1 to 8, and every other colour type
        // allows 8 or 16.
        bool ok = colorType == 0 ? depth is 1 or 2 or 4 or 8 or 16
            : colorType == 3 ? depth is 1 or 2 or 4 or 8
            : depth is 8 or 16;
        if (!ok)
            throw new InvalidDataException($"PNG bit depth {depth} invalid for colour type {colorType}");

        int bitsPerLine = width * channels * depth;
        // Rounds partial bytes up: a 5-pixel greyscale row at depth 2 has 10 bits, so (10 + 7) / 8
        // gives 2 bytes.
        int lineBytes = (bitsPerLine + 7) / 8;
        // This is the byte distance to the same channel one pixel to the left, used by the
        // filters. It is clamped to 1 because sub-byte pixels give 0, and RGBA at depth 16 gives
        // 8.
        int pixelBytes = Math.Max(1, channels * depth / 8);

        // Inflate every row into one buffer first.
        var inflated = new byte[(lineBytes + 1) * height];
        // Each row in the buffer is one filter-type byte followed by lineBytes of data.
        // ReadExactly throws if the stream ends before the buffer is full.
        using (var stream = new ZLibStream(new MemoryStream(compressed), CompressionMode.Decompress))
            stream.ReadExactly(inflated);

        // Starts as zeros, so on the first row the "above" and "corner" bytes count as 0.
        var previous = new byte[lineBytes];
        var current = new byte[lineBytes];
        var image = new RgbaImage(width, height);

        for (int row = 0; row < height; row++)
        {
            Unfilter(inflated[row * (lineBytes + 1)], inflated.AsSpan(row * (lineBytes + 1) + 1, lineBytes),
                previous, current, pixelBytes);
            var pixels = image.Argb.AsSpan(row * width, width);

            // Common layouts decode by direct channel reads; the general path below
            // keeps every other bit depth and colour type.
            if (depth == 8 && colorType == 6)
            {
                // The file stores R, G, B, A in that order, and they are moved into the 0xAARRGGBB
                // layout.
                for (int x = 0; x < width; x++)
                    pixels[x] = (uint)(current[x * 4 + 3] << 24 | current[x * 4] << 16 | current[x * 4 + 1] << 8 | current[x * 4 + 2]);
            }
            else if (depth == 8 && colorType == 2 && transparency == null)
            {
                for (int x = 0; x < width; x++)
                    pixels[x] = 0xFF000000u | (uint)(current[x * 3] << 16 | current[x * 3 + 1] << 8 | current[x * 3 + 2]);
            }
            else
            {
                for (int x = 0; x < width; x++)
                    pixels[x] = Pixel(current, x, depth, colorType, palette, transparency);
            }
            (previous, current) = (current, previous);
        }
        return image;
    }

    static void Unfilter(byte filter, ReadOnlySpan<byte> line, byte[] previous, byte[] current, int pixelBytes)
    {
        switch (filter)
        {
            case 0: line.CopyTo(current); break;
            case 1:
                for (int i = 0; i < line.Length; i++)
                    current[i] = (byte)(line[i] + (i >= pixelBytes ? current[i - pixelBytes] : 0));
                break;
            case 2:
                for (int i = 0; i < line.Length; i++)
                    current[i] = (byte)(line[i] + previous[i]);
                break;
            // Filter types 3 and 4, and any unknown type, arrive here. An unknown type throws on
            // the first byte of the row.
            default:
                for (int i = 0; i < line.Length; i++)
                {
                    int left = i >= pixelBytes ? current[i - pixelBytes] : 0;
                    int above = previous[i];
                    int corner = i >= pixelBytes ? previous[i - pixelBytes] : 0;
                    int predictor = filter switch
                    {
                        0 => 0,
                        1 => left,
                        2 => above,
                        3 => (left + above) / 2,
                        4 => Paeth(left, above, corner),
                        _ => throw new InvalidDataException($"PNG row filter {filter} unknown"),
                    };
                    // The byte cast wraps the sum modulo 256, which is how filtered bytes are
                    // defined.
                    current[i] = (byte)(line[i] + predictor);
                }
                break;
        }
    }

    /// <summary>
    /// Picks whichever of left, above or corner is nearest to left + above - corner, preferring a
    /// and then b on ties. For a=10, b=20, c=15 the estimate is 15, with distances 5, 5 and 0, so c
    /// is returned.
    /// </summary>
    static int Paeth(int a, int b, int c)
    {
        int estimate = a + b - c;
        int da = Math.Abs(estimate - a), db = Math.Abs(estimate - b), dc = Math.Abs(estimate - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }

    /// <summary>One sample narrowed to what the value channels need — a palette index needs the whole sample.</summary>
    static int Sample(byte[] row, int index, int depth) => depth switch
    {
        8 => row[index],
        16 => row[index * 2],
        _ => row[index * depth / 8] >> (8 - depth - index * depth % 8) & ((1 << depth) - 1),
    };

    /// <summary>
    /// Unlike Sample, this keeps both bytes of a 16-bit sample, because tRNS keys are compared
    /// against the full value.
    /// </summary>
    static int FullSample(byte[] row, int index, int depth) =>
        depth == 16 ? row[index * 2] << 8 | row[index * 2 + 1] : Sample(row, index, depth);

    /// <summary>The general path: convert one pixel of any colour type and bit depth to ARGB.</summary>
    static uint Pixel(byte[] row, int x, int depth, int colorType,
        byte[] palette, byte[]? transparency)
    {
        uint Argb(int a, int r, int g, int b) => (uint)(a << 24 | r << 16 | g << 8 | b);
        // Stretches greyscale samples below 8 bits to 0–255: 3 at depth 2 becomes 255, and 15 at
        // depth 4 becomes 255. Palette indices are never scaled.
        int Scale(int value) => depth switch
        {
            1 => value * 255, 2 => value * 85, 4 => value * 17, _ => value,
        };

        switch (colorType)
        {
            case 0: // greyscale
            {
                int grey = Scale(Sample(row, x, depth));
                // Greyscale is transparent only when its raw sample exactly matches the two-byte
                // tRNS key. Otherwise it is fully opaque.
                bool clear = transparency != null && transparency.Length >= 2 &&
                    FullSample(row, x, depth) == (transparency[0] << 8 | transparency[1]);
                return Argb(clear ? 0 : 255, grey, grey, grey);
            }
            case 2: // RGB
            {
                // An RGB pixel is transparent only when all three raw samples match the six-byte
                // key.
                bool clear = transparency != null && transparency.Length >= 6 &&
                    FullSample(row, x * 3, depth) == (transparency[0] << 8 | transparency[1]) &&
                    FullSample(row, x * 3 + 1, depth) == (transparency[2] << 8 | transparency[3]) &&
                    FullSample(row, x * 3 + 2, depth) == (transparency[4] << 8 | transparency[5]);
                return Argb(clear ? 0 : 255, Sample(row, x * 3, depth),
                    Sample(row, x * 3 + 1, depth), Sample(row, x * 3 + 2, depth));
            }
            case 3: // palette
            {
                int index = Sample(row, x, depth);
                // The check runs before indexing the palette, so a short or missing PLTE throws
                // this error rather than an index exception.
                if (index * 3 + 2 >= palette.Length)
                    throw new InvalidDataException($"PNG palette index {index} past the palette");
                // Entries past the transparency table are opaque.
                int alpha = transparency != null && index < transparency.Length ? transparency[index] : 255;
                return Argb(alpha, palette[index * 3], palette[index * 3 + 1], palette[index * 3 + 2]);
            }
            case 4: // greyscale + alpha
            {
                int grey = Sample(row, x * 2, depth);
                return Argb(Sample(row, x * 2 + 1, depth), grey, grey, grey);
            }
            default: // RGBA
                return Argb(Sample(row, x * 4 + 3, depth), Sample(row, x * 4, depth),
                    Sample(row, x * 4 + 1, depth), Sample(row, x * 4 + 2, depth));
        }
    }

    /// <summary>Writes <paramref name="image"/> as RGBA, 8 bits per channel.</summary>
    public static void Write(RgbaImage image, string path)
    {
        using var file = File.Create(path);
        Write(image, file);
    }

    public static void Write(RgbaImage image, Stream output)
    {
        output.Write(Signature);
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, image.Width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), image.Height);
        // Bytes 10 to 12 stay zero, which declares default compression, default filtering and no
        // interlacing.
        header[8] = 8; // bit depth
        header[9] = 6; // colour type: RGBA
        Chunk(output, "IHDR", header);

        using var compressed = new MemoryStream();
        // With leaveOpen, the memory stream stays usable after the zlib stream is disposed.
        // Disposing at the end of this block flushes the final compressed data, so it must come
        // before the ToArray call.
        using (var deflate = new ZLibStream(compressed, CompressionLevel.Optimal, leaveOpen: true))
        {
            // Byte 0 is never written and stays zero, so every row carries filter type 0.
            var line = new byte[1 + image.Width * 4];
            for (int y = 0; y < image.Height; y++)
            {
                for (int x = 0; x < image.Width; x++)
                {
                    uint pixel = image.Argb[y * image.Width + x];
                    // Unpacks 0xAARRGGBB into R, G, B, A byte order, with alpha moved from the top
                    // byte to the last.
                    line[1 + x * 4] = (byte)(pixel >> 16);
                    line[2 + x * 4] = (byte)(pixel >> 8);
                    line[3 + x * 4] = (byte)pixel;
                    line[4 + x * 4] = (byte)(pixel >> 24);
                }
                deflate.Write(line); // filter 0
            }
        }
        // All rows go into one IDAT chunk.
        Chunk(output, "IDAT", compressed.ToArray());
        Chunk(output, "IEND", []);
    }

    static void Chunk(Stream output, string type, byte[] data)
    {
        // The length field counts only the data bytes, not the type or the checksum.
        Span<byte> length = stackalloc byte[4];
        BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
        output.Write(length);
        // The type and data are joined in one buffer because the checksum covers both.
        var body = new byte[4 + data.Length];
        Encoding.ASCII.GetBytes(type).CopyTo(body, 0);
        data.CopyTo(body, 4);
        output.Write(body);
        Span<byte> crc = stackalloc byte[4];
        BinaryPrimitives.WriteUInt32BigEndian(crc, Crc32(body));
        output.Write(crc);
    }

    /// <summary>PNG's CRC-32, over the chunk type and data.</summary>
    static uint Crc32(byte[] data)
    {
        // The register starts with all bits set and is inverted on return. Each byte is folded in
        // one bit at a time, lowest bit first.
        uint value = 0xFFFFFFFFu;
        foreach (byte b in data)
        {
            value ^= b;
            for (int i = 0; i < 8; i++)
                value = (value & 1) != 0 ? 0xEDB88320u ^ (value >> 1) : value >> 1;
        }
        return ~value;
    }
}
