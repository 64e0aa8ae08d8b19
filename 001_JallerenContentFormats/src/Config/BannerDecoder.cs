/*
 * Decodes a banner resource made of a 20-entry table of little-endian 16-bit offsets followed by
 * the entries' bytes. Each slice runs from its offset to the next offset or the end of the data,
 * is cut at its first zero byte, and is split into text tokens and attribute tokens. The Banner
 * and BannerEntry records expose filtered views of the entries (display rows, rows 1–10,
 * diagnostics) and the joined text of each entry.
 */
using System.Buffers.Binary;
using System.IO;

namespace Jalleren.Content.Formats.Config;

public sealed record Banner(IReadOnlyList<int> Offsets, IReadOnlyList<BannerEntry> Entries)
{
    public const int Current48307EntryCount = 20;
    /// <summary>
    /// DisplayRows is entries 0–13, since DecodeEntry gives DisplayRow to those indices and
    /// DiagnosticString to 14–19.
    /// </summary>
    public IReadOnlyList<BannerEntry> DisplayRows => Entries.Where(entry => entry.Kind == BannerEntryKind.DisplayRow).ToArray();
    public IReadOnlyList<BannerEntry> Current48307StartupBannerRows => Entries.Where(entry => entry.Index is >= 1 and <= 10).ToArray();
    public IReadOnlyList<BannerEntry> Diagnostics => Entries.Where(entry => entry.Kind == BannerEntryKind.DiagnosticString).ToArray();
}

public sealed record BannerEntry(int Index, int Offset, BannerEntryKind Kind, IReadOnlyList<BannerToken> Tokens,
    bool HasNullTerminator, IReadOnlyList<byte> Bytes)
{
    public string Text => string.Concat(Tokens.OfType<BannerTextToken>().Select(token => token.Text));
    public string DisplayText => StripDosTerminators(Text);
    public IReadOnlyList<byte> AttributeChanges => Tokens.OfType<BannerAttributeToken>().Select(token => token.Attribute).ToArray();
    /// <summary>
    /// Set only when the payload starts with an FF escape, for example FF 1F 41 gives 0x1F; a
    /// leading text token gives null.
    /// </summary>
    public byte? InitialAttribute => Tokens.FirstOrDefault() is BannerAttributeToken token ? token.Attribute : null;

    private static string StripDosTerminators(string text)
    {
        // The "\r\n$" form is tested first, so "HI\r\n$" becomes "HI"; checking a bare '$' first
        // would leave "HI\r\n".
        if (text.EndsWith("\r\n$", StringComparison.Ordinal)) return text[..^3];
        if (text.EndsWith('$')) return text[..^1];
        return text;
    }
}

public abstract record BannerToken;
public sealed record BannerTextToken(string Text) : BannerToken;
public sealed record BannerAttributeToken(byte Attribute) : BannerToken;

public sealed class BannerDecoder
{
    public const string DefaultResourceName = "BANNER.DAT";

    public Banner Decode(Stream stream)
    {
        if (stream is null) throw new ArgumentNullException(nameof(stream));
        // The whole stream is buffered so the span overload can index any offset directly.
        using var memory = new MemoryStream();
        stream.CopyTo(memory);
        return Decode(memory.ToArray());
    }

    public Banner Decode(ReadOnlySpan<byte> bytes)
    {
        int entryCount = Banner.Current48307EntryCount;
        int tableLength = entryCount * 2;
        // Twenty offsets at two bytes each need 40 bytes of table before any entry data can start.
        if (bytes.Length < tableLength) throw new BannerDecodeException($"BANNER.DAT is too short for the {entryCount}-entry offset table.");

        int[] offsets = new int[entryCount];
        for (int i = 0; i < offsets.Length; i++)
        {
            // Little-endian: bytes 28 00 give 40, the lowest offset accepted, just past the table.
            offsets[i] = bytes[i * 2] | (bytes[i * 2 + 1] << 8);
            if (offsets[i] < tableLength || offsets[i] >= bytes.Length)
                throw new BannerDecodeException($"BANNER.DAT entry {i} points outside the file: 0x{offsets[i]:X4}.");
            // Strictly increasing offsets give every slice at least one byte and keep slices from
            // overlapping.
            if (i > 0 && offsets[i] <= offsets[i - 1])
                throw new BannerDecodeException("BANNER.DAT offsets must be strictly increasing.");
        }

        var entries = new BannerEntry[entryCount];
        for (int i = 0; i < entries.Length; i++)
        {
            int start = offsets[i];
            int end = i + 1 < offsets.Length ? offsets[i + 1] : bytes.Length;
            entries[i] = DecodeEntry(i, start, bytes[start..end]);
        }
        return new Banner(offsets, entries);
    }

    private static BannerEntry DecodeEntry(int index, int offset, ReadOnlySpan<byte> bytes)
    {
        // Bytes after the first zero inside a slice are dropped, and the stored Bytes exclude the
        // terminator.
        int terminator = bytes.IndexOf((byte)0);
        bool hasNull = terminator >= 0;
        var payload = hasNull ? bytes[..terminator] : bytes;
        var tokens = DecodeTokens(payload);
        var kind = index <= 13 ? BannerEntryKind.DisplayRow : BannerEntryKind.DiagnosticString;
        return new BannerEntry(index, offset, kind, tokens, hasNull, payload.ToArray());
    }

    private static IReadOnlyList<BannerToken> DecodeTokens(ReadOnlySpan<byte> bytes)
    {
        var tokens = new List<BannerToken>();
        var text = new List<char>();
        for (int i = 0; i < bytes.Length; i++)
        {
            // FF is an escape whose next byte is always taken as an attribute, even another FF,
            // because ++i skips it as text.
            if (bytes[i] == 0xFF)
            {
                FlushText(tokens, text);
                if (i + 1 >= bytes.Length) throw new BannerDecodeException("BANNER.DAT attribute escape FF is missing its attribute byte.");
                tokens.Add(new BannerAttributeToken(bytes[++i]));
            }
            else text.Add(DecodeCp437(bytes[i]));
        }
        FlushText(tokens, text);
        return tokens;
    }

    /// <summary>
    /// Text is flushed only when characters are pending, so no empty text token appears between
    /// adjacent attributes.
    /// </summary>
    private static void FlushText(List<BannerToken> tokens, List<char> text)
    {
        if (text.Count == 0) return;
        tokens.Add(new BannerTextToken(new string(text.ToArray())));
        text.Clear();
    }

    /// <summary>
    /// Only printable ASCII, tab, LF, CR and the listed line and shade bytes are mapped; every
    /// other byte becomes U+FFFD.
    /// </summary>
    private static char DecodeCp437(byte value) => value switch
    {
        >= 32 and <= 126 => (char)value,
        0x09 => '\t', 0x0A => '\n', 0x0D => '\r',
        0xB3 => '│', 0xBA => '║', 0xBB => '╗', 0xBC => '╝', 0xC8 => '╚', 0xC9 => '╔', 0xCD => '═',
        0xD9 => '┘', 0xDA => '┌', 0xBF => '┐', 0xC0 => '└', 0xC4 => '─',
        0xB0 => '░', 0xB1 => '▒', 0xB2 => '▓',
        _ => '�'
    };
}

public sealed class BannerDecodeException(string message) : Exception(message);
