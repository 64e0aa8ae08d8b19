using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;

namespace Jalleren.Platform;

/// <summary>
/// The text screen's font: 256 glyphs, 8 pixels to a row, indexed by the character byte as the
/// VGA BIOS holds them (code page 437). It is read from a file, as the settings' textFont and
/// --text-font name one: a BIOS font dump (256 glyphs × 16 rows, 4096 bytes), its base64, or a
/// Linux console font (PSF 1 or 2, gzip-compressed or not). With no file named, the console
/// fonts of Debian's console-data package stand in for the BIOS's own.
/// </summary>
public sealed class TextFont
{
    /// <summary>The glyph rows of the text screen's font: one per scan line of a 16-line cell.</summary>
    public const int Height = 16;

    /// <summary>The text screen's font when none is named: the console font in code page 437 order.</summary>
    private const string SystemFont = "/usr/share/consolefonts/default8x16.psf.gz";

    /// <summary>
    /// The 8x8 font of the graphics console: code page 865, which differs from 437 in three
    /// glyphs outside ASCII only (the graphics console prints ASCII messages).
    /// </summary>
    private const string SystemSmallFont = "/usr/share/consolefonts/cp865-8x8.psf.gz";

    private static readonly Lazy<TextFont> Small = new(() => LoadOrBlank(SystemSmallFont, 8));

    private readonly byte[] _glyphs;
    private readonly int _rows;

    private TextFont(byte[] glyphs, int rows)
    {
        _glyphs = glyphs;
        _rows = rows;
    }

    /// <summary>One row of a glyph, its leftmost pixel in bit 7.</summary>
    public byte Row(byte character, int row) => _glyphs[character * _rows + row];

    /// <summary>One row of the graphics console's 8x8 glyph, its leftmost pixel in bit 7.</summary>
    public static byte SmallRow(byte character, int row) => Small.Value.Row(character, row);

    /// <summary>
    /// The font named by <paramref name="path"/>, else by JALLEREN_TEXT_FONT, else the system's
    /// console font; where none is installed the glyphs are blank and the screen shows only its
    /// colours and cursor.
    /// </summary>
    public static TextFont FromEnvironment(string? path) =>
        (path ?? Environment.GetEnvironmentVariable("JALLEREN_TEXT_FONT")) is { Length: > 0 } named
            ? Load(named)
            : LoadOrBlank(SystemFont, Height);

    /// <summary>Reads an 8x16 font file.</summary>
    /// <exception cref="InvalidDataException">The file holds no 8x16 font of 256 characters.</exception>
    public static TextFont Load(string path) => Load(path, Height);

    private static TextFont LoadOrBlank(string path, int rows) =>
        File.Exists(path) ? Load(path, rows) : new TextFont(new byte[256 * rows], rows);

    private static TextFont Load(string path, int rows)
    {
        byte[] data = File.ReadAllBytes(path);
        // A .psf.gz as the console-setup and console-data packages install it.
        if (data is [0x1F, 0x8B, ..])
        {
            using var unpacked = new MemoryStream();
            using (var gzip = new GZipStream(new MemoryStream(data), CompressionMode.Decompress))
                gzip.CopyTo(unpacked);
            data = unpacked.ToArray();
        }

        int size = 256 * rows;
        int start = 0, height = rows, width = 8, count = 256;
        if (data is [0x36, 0x04, var mode, var charSize, ..])
        {
            // PSF 1: mode bit 0 makes it 512 glyphs; the glyphs, one byte a row, follow the 4-byte header.
            start = 4;
            height = charSize;
            count = (mode & 1) != 0 ? 512 : 256;
        }
        else if (data is [0x72, 0xB5, 0x4A, 0x86, ..] && data.Length >= 32)
        {
            // PSF 2: header size, glyph count, height and width as 32-bit words after version and flags.
            var header = data.AsSpan();
            start = BinaryPrimitives.ReadInt32LittleEndian(header[8..]);
            count = BinaryPrimitives.ReadInt32LittleEndian(header[16..]);
            height = BinaryPrimitives.ReadInt32LittleEndian(header[24..]);
            width = BinaryPrimitives.ReadInt32LittleEndian(header[28..]);
        }
        else if (data.Length != size)
        {
            // Not a dump either: its base64, or nothing the screen can use.
            var decoded = new byte[data.Length];
            if (Convert.TryFromBase64String(Encoding.ASCII.GetString(data).Trim(), decoded, out int length) && length == size)
                data = decoded[..size];
        }

        if (width != 8 || height != rows || count < 256 || start < 0 || data.Length - start < size)
            throw new InvalidDataException(
                $"text font {path}: not an 8x{rows} font of 256 characters (a {size}-byte BIOS font dump, its base64, or a PSF console font)");
        return new TextFont(data[start..(start + size)], rows);
    }
}
