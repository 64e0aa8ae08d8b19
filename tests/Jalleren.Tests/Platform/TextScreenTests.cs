/*
 * Builds 8x16 fonts in several file formats from one glyph table and checks that TextFont loads
 * each one to the same rows and refuses the wrong ones. It also checks that TextModeRaster renders
 * a TextScreen into a 720 by 400 ARGB buffer of nine-dot, sixteen-row cells. The frame number
 * passed to Render decides whether blinking text and the cursor show.
 */
using System.IO.Compression;
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class TextScreenTests
{
    /// <summary>256 glyphs of 16 rows, blank but for the top row of 'A' (dots 0 and 7) and of 0xC4 (dot 7).</summary>
    private static byte[] Glyphs()
    {
        var glyphs = new byte[4096];
        glyphs['A' * 16] = 0x81;
        glyphs[0xC4 * 16] = 0x01;
        return glyphs;
    }

    private static byte[] Gzip(byte[] data)
    {
        using var packed = new MemoryStream();
        // The gzip stream is disposed before ToArray so that its trailer is flushed into the
        // buffer.
        using (var gzip = new GZipStream(packed, CompressionLevel.Fastest)) gzip.Write(data);
        return packed.ToArray();
    }

    private static string FontFile(TempFolder temp, string format)
    {
        byte[] psf2Header = [0x72, 0xB5, 0x4A, 0x86, 0, 0, 0, 0, 32, 0, 0, 0, 0, 0, 0, 0, 0, 1, 0, 0, 16, 0, 0, 0, 16, 0, 0, 0, 8, 0, 0, 0];
        byte[] data = format switch
        {
            "psf1.gz" => Gzip([0x36, 0x04, 0x02, 16, .. Glyphs()]),
            "psf2" => [.. psf2Header, .. Glyphs()],
            "dump" => Glyphs(),
            _ => System.Text.Encoding.ASCII.GetBytes(Convert.ToBase64String(Glyphs()) + "\n"),
        };
        string path = temp.Combine("font." + format);
        File.WriteAllBytes(path, data);
        return path;
    }

    [Fact]
    public void TextScreenIsDrawnInNineDotCellsWithBlinkAndCursor()
    {
        using var temp = new TempFolder();
        TextFont font = TextFont.Load(FontFile(temp, "psf1.gz"));
        var screen = new TextScreen { CursorRow = 2, CursorColumn = 3 };
        screen.Put(0, 0, 'A', 0x1E);
        screen.Put(0, 1, 0xC4, 0x1E);
        screen.Put(1, 0, 'A', 0x9E);
        var argb = new uint[720 * 400];

        // A cell's pixels start at row * 16 * 720 + column * 9, so argb[9 + 7] is column 1's
        // eighth dot and argb[9 + 8] its ninth.
        TextModeRaster.Render(screen, font, 0, argb);
        const uint yellow = 0xFFFFFF55, blue = 0xFF0000AA, grey = 0xFFAAAAAA, black = 0xFF000000;
        Assert.Equal([yellow, blue, yellow, blue], new[] { argb[0], argb[1], argb[7], argb[8] });
        Assert.Equal([yellow, yellow], new[] { argb[9 + 7], argb[9 + 8] });      // line drawing fills the ninth dot
        Assert.Equal(yellow, argb[16 * 720]);
        // The cursor at row 2, column 3 starts at pixel row 32 and x 27. It covers scanlines 13
        // and 14 across all nine dots (x 35 is the ninth) but not scanline 15.
        Assert.Equal([grey, grey, black], new[] { argb[(32 + 13) * 720 + 27], argb[(32 + 14) * 720 + 35], argb[(32 + 15) * 720 + 27] });

        TextModeRaster.Render(screen, font, 300, argb);                          // frame 21: blink off, cursor on
        // The cell with attribute 0x9E now shows only its background, while the cell with 0x1E
        // still shows its glyph.
        Assert.Equal([blue, yellow, grey], new[] { argb[16 * 720], argb[0], argb[(32 + 13) * 720 + 27] });
    }

    [Theory]
    [InlineData("psf2")]
    [InlineData("dump")]
    [InlineData("base64")]
    public void EveryFontFormatGivesTheSameGlyphs(string format)
    {
        using var temp = new TempFolder();
        TextFont font = TextFont.FromEnvironment(FontFile(temp, format));
        // The base64 file goes through FromEnvironment like the others and gives the same rows.
        Assert.Equal([0x81, 0, 0x01], new[] { font.Row((byte)'A', 0), font.Row((byte)'A', 1), font.Row(0xC4, 0) });
    }

    [Fact]
    public void MissingOrBadFontFileIsRefused()
    {
        using var temp = new TempFolder();
        File.WriteAllBytes(temp.Combine("8x8.psf"), [0x36, 0x04, 0x00, 8, .. new byte[2048]]);

        Assert.Throws<FileNotFoundException>(() => TextFont.Load(temp.Combine("none.psf")));
        // The 8x8 file is read but refused for its size, unlike the missing file, which fails
        // before any reading.
        var bad = Assert.Throws<InvalidDataException>(() => TextFont.Load(temp.Combine("8x8.psf")));
        Assert.Contains("not an 8x16 font", bad.Message);
    }
}
