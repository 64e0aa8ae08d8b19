/*
 * Checks PngCodec against PNG files built by hand with Png: a write-then-read round trip, the
 * undoing of row filters, low bit depths with palettes and transparency, 16-bit grey keys, and the
 * exceptions for malformed files. Png writes the signature, IHDR, any extra chunks, the image data
 * split over two IDAT chunks, and IEND.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using Jalleren.Rendering;

namespace Jalleren.Tests.Rendering;

public class PngCodecTests
{
    /// <summary>A PNG file as the specification lays it out; the reader does not check CRCs, so they stay zero.</summary>
    internal static byte[] Png(int width, int height, byte depth, byte colourType, byte[] rows, byte interlace = 0,
        params (string Type, byte[] Data)[] before)
    {
        var file = new MemoryStream();
        file.Write([137, 80, 78, 71, 13, 10, 26, 10]);
        void Chunk(string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteInt32BigEndian(length, data.Length);
            file.Write(length);
            file.Write(Encoding.ASCII.GetBytes(type));
            file.Write(data);
            file.Write(new byte[4]);
        }
        // IHDR holds width and height big-endian, then depth and colour type. Compression and
        // filter bytes stay zero, and interlace comes last.
        var header = new byte[13];
        BinaryPrimitives.WriteInt32BigEndian(header, width);
        BinaryPrimitives.WriteInt32BigEndian(header.AsSpan(4), height);
        (header[8], header[9], header[12]) = (depth, colourType, interlace);
        Chunk("IHDR", header);
        foreach (var (type, data) in before) Chunk(type, data);
        var compressed = new MemoryStream();
        // Disposing the ZLibStream flushes the final block, so the compressed bytes are complete
        // before ToArray.
        using (var zlib = new ZLibStream(compressed, CompressionLevel.Fastest, leaveOpen: true)) zlib.Write(rows);
        // Split in two IDAT chunks, as encoders may.
        byte[] all = compressed.ToArray();
        // The first two bytes are the zlib header, so the reader must join the data of all IDAT
        // chunks before inflating.
        Chunk("IDAT", all[..2]);
        Chunk("IDAT", all[2..]);
        Chunk("IEND", []);
        return file.ToArray();
    }

    [Fact]
    public void WrittenImageReadsBackPixelForPixel()
    {
        var image = new RgbaImage(3, 2, [0xFF102030, 0x80FFFFFF, 0x00000000, 0xFF000000, 0x01020304, 0xFFFEFDFC]);
        var file = new MemoryStream();

        PngCodec.Write(image, file);

        Assert.Equal(image.Argb, PngCodec.Read(file.ToArray()).Argb);
    }

    [Fact]
    public void GreyRowsUndoSubAverageAndPaethFilters()
    {
        byte[] rows = [1, 10, 20, 3, 15, 25, 4, 5, 10];

        // Each 2-pixel row starts with its filter byte. Sub gives 10, then 10+20 = 30. Average
        // gives 15+(0+10)/2 = 20, then 25+(20+30)/2 = 50. Paeth picks the pixel above for both,
        // giving 5+20 = 25 and 10+50 = 60.
        RgbaImage image = PngCodec.Read(Png(2, 3, 8, 0, rows));

        Assert.Equal(new uint[] { 0xFF0A0A0A, 0xFF1E1E1E, 0xFF141414, 0xFF323232, 0xFF191919, 0xFF3C3C3C }, image.Argb);
    }

    [Fact]
    public void TwoBitPaletteRowsWithUpFilterAndTransparencyDecode()
    {
        byte[] palette = [0, 0, 0, 255, 0, 0, 0, 255, 0, 0, 0, 255];
        byte[] rows = [0, 0x1B, 0x00, 2, 0xE4, 0xC0];

        // The palette has four RGB entries. tRNS makes entry 0 clear and entry 1 half alpha, and
        // the tEXt chunk is skipped. Row 0 packs indices 0, 1, 2, 3, 0. The Up filter adds 0xE4 to
        // 0x1B and 0xC0 to 0, so row 1 is all index 3.
        RgbaImage image = PngCodec.Read(Png(5, 2, 2, 3, rows, 0, ("PLTE", palette), ("tRNS", [0, 128]), ("tEXt", [65])));

        Assert.Equal(new uint[] { 0x00000000, 0x80FF0000, 0xFF00FF00, 0xFF0000FF, 0x00000000,
                                  0xFF0000FF, 0xFF0000FF, 0xFF0000FF, 0xFF0000FF, 0xFF0000FF }, image.Argb);
    }

    [Fact]
    public void SixteenBitGreyKeepsTheHighByteAndMatchesItsKeyAtFullWidth()
    {
        byte[] rows = [0, 0x12, 0x34, 0x12, 0x35];

        // The key 0x1234 matches only the first pixel. 0x1235 shares its high byte but stays
        // opaque.
        RgbaImage image = PngCodec.Read(Png(2, 1, 16, 0, rows, 0, ("tRNS", [0x12, 0x34])));

        Assert.Equal(new uint[] { 0x00121212, 0xFF121212 }, image.Argb);
    }

    /// <summary>
    /// Each file breaks one rule. [..^12] drops the 12-byte IEND chunk, and [..^2] cuts into its
    /// CRC. Three row bytes fall short of the 2 × 3 needed, and the empty reason accepts any
    /// message.
    /// </summary>
    public static TheoryData<byte[], string> BrokenFiles() => new()
    {
        { [1, 2, 3], "not a PNG file" },
        { Png(1, 1, 8, 0, [0, 0], interlace: 1), "interlaced" },
        { Png(1, 1, 4, 2, [0, 0]), "bit depth 4 invalid" },
        { Png(1, 1, 8, 5, [0, 0]), "colour type 5" },
        { Png(0, 1, 8, 0, [0]), "out of range" },
        { Png(1, 1, 8, 3, [0, 1], 0, ("PLTE", [1, 2, 3])), "palette index 1" },
        { Png(1, 1, 8, 0, [7, 0]), "row filter 7" },
        { Png(2, 2, 8, 0, [0, 0, 0]), "" },
        { Png(1, 1, 8, 0, [0, 0])[..^12], "before IEND" },
        { Png(1, 1, 8, 0, [0, 0])[..^2], "runs past the end" },
    };

    [Theory]
    [MemberData(nameof(BrokenFiles))]
    public void BrokenFilesAreRefused(byte[] file, string reason)
    {
        var error = Assert.ThrowsAny<Exception>(() => PngCodec.Read(file));
        Assert.True(error is InvalidDataException or EndOfStreamException, error.GetType().Name);
        Assert.Contains(reason, error.Message);
    }
}
