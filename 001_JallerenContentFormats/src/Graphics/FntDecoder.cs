/*
 * Decodes a Jalleren FNT container into its fonts, each a fixed-height bitmap cell grid with
 * per-character widths. The file starts with a little-endian font count and one 16-bit pixel-data
 * offset per font. Each offset locates an 8-byte header just before it and a
 * one-byte-per-character width table just before that header. FntDecoder validates these regions
 * against the file length and copies them into FntFont records, which then index single glyph rows
 * out of the copied pixel data.
 */
using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Graphics;

public sealed record Fnt(string AssetName, IReadOnlyList<FntFont> Fonts)
{
    public int FontCount => Fonts.Count;
}

/// <summary>One logical cell grid from an original Jalleren FNT container.</summary>
public sealed record FntFont(
    int Index,
    int WidthTableOffset,
    int HeaderOffset,
    int PixelDataOffset,
    byte StartCharCode,
    byte EndCharCode,
    byte CharacterDataWidth,
    byte Unknown05,
    byte CharacterHeight,
    byte CharacterSpacing,
    byte LineSpacing,
    byte Unknown01,
    byte[] CharacterWidths,
    byte[] PixelData)
{
    /// <summary>
    /// For a range of 32..127 this gives 96; the decoder guarantees EndCharCode is not below
    /// StartCharCode.
    /// </summary>
    public int CharacterCount => EndCharCode - StartCharCode + 1;
    /// <summary>
    /// CharacterDataWidth counts bytes per glyph row, so this is the total byte size of the bitmap
    /// block.
    /// </summary>
    public int PixelDataLength => CharacterCount * CharacterDataWidth * CharacterHeight;

    public bool Contains(byte character) =>
        character >= StartCharCode && character <= EndCharCode;

    public int GetCharacterIndex(byte character) =>
        Contains(character)
            ? character - StartCharCode
            : throw new ArgumentOutOfRangeException(nameof(character), "Character is not present in this font.");

    public int GetCharacterWidth(byte character) =>
        CharacterWidths[GetCharacterIndex(character)];

    /// <summary>
    /// Pixel data is stored row-major across all characters: row 0 of every glyph, then row 1 of
    /// every glyph, and so on. With 96 characters, 1 byte per row, row 2 and character index 3, the
    /// offset is (2*96+3)*1 = 195.
    /// </summary>
    public int GetGlyphRowOffset(byte character, int row)
    {
        if (row < 0 || row >= CharacterHeight)
        {
            throw new ArgumentOutOfRangeException(nameof(row), "Glyph row is outside the font height.");
        }

        return (row * CharacterCount + GetCharacterIndex(character)) * CharacterDataWidth;
    }

    public ReadOnlySpan<byte> GetGlyphRow(byte character, int row)
    {
        int offset = GetGlyphRowOffset(character, row);
        return PixelData.AsSpan(offset, CharacterDataWidth);
    }
}

public sealed class FntDecoder
{
    private const int HeaderSize = 8;

    /// <summary>
    /// Copies the whole stream into memory, then defers to the span overload for all parsing.
    /// </summary>
    public Fnt Decode(string assetName, Stream stream)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        ArgumentNullException.ThrowIfNull(stream);
        using var buffer = new MemoryStream();
        stream.CopyTo(buffer);
        return Decode(assetName, buffer.ToArray());
    }

    /// <summary>
    /// Reads the 16-bit count and offset table, then decodes each font independently. Fonts whose
    /// table entries share an offset produce separate records built from the same bytes.
    /// </summary>
    public Fnt Decode(string assetName, ReadOnlySpan<byte> bytes)
    {
        if (string.IsNullOrWhiteSpace(assetName))
        {
            throw new ArgumentException("Asset name is required.", nameof(assetName));
        }

        if (bytes.Length < 2)
        {
            throw new FntDecodeException($"{assetName} is too short to contain a font count.");
        }

        ushort fontCount = BinaryPrimitives.ReadUInt16LittleEndian(bytes);
        // The count is 2 bytes and each table entry is 2 bytes, so 3 fonts need 8 bytes before any
        // font data can be read.
        int tableSize = checked(2 + fontCount * 2);
        // A count of zero is rejected even though an empty table would fit.
        if (fontCount <= 0)
        {
            throw new FntDecodeException($"{assetName} does not contain any fonts.");
        }
        if (tableSize > bytes.Length)
        {
            throw new FntDecodeException($"{assetName} font offset table extends past the file end.");
        }

        var fonts = new List<FntFont>(fontCount);
        for (int index = 0; index < fontCount; index++)
        {
            ushort pixelDataOffset = BinaryPrimitives.ReadUInt16LittleEndian(bytes[(2 + index * 2)..]);
            fonts.Add(DecodeFont(assetName, index, pixelDataOffset, bytes));
        }

        return new Fnt(assetName, fonts.ToArray());
    }

    /// <summary>
    /// The 8-byte header sits immediately before pixelDataOffset and the width table immediately
    /// before the header. Every failure raises FntDecodeException naming the asset and font index.
    /// </summary>
    private static FntFont DecodeFont(
        string assetName,
        int index,
        int pixelDataOffset,
        ReadOnlySpan<byte> bytes)
    {
        int headerOffset = pixelDataOffset - HeaderSize;
        if (headerOffset < 0 || pixelDataOffset > bytes.Length)
        {
            throw new FntDecodeException(
                $"{assetName} font {index} has an invalid pixel-data offset 0x{pixelDataOffset:X4}.");
        }

        byte start = bytes[headerOffset];
        byte end = bytes[headerOffset + 1];
        if (end < start)
        {
            throw new FntDecodeException($"{assetName} font {index} has an invalid character range.");
        }

        int characterCount = end - start + 1;
        byte characterWidth = bytes[headerOffset + 2];
        byte characterHeight = bytes[headerOffset + 4];
        if (characterWidth == 0 || characterHeight == 0)
        {
            throw new FntDecodeException($"{assetName} font {index} has an empty bitmap geometry.");
        }

        // Example: offset 256 puts the header at 248, and with 96 characters the width table
        // starts at 152. It must start at 2 or later so it stays past the font count.
        int widthTableOffset = headerOffset - characterCount;
        if (widthTableOffset < 2)
        {
            throw new FntDecodeException($"{assetName} font {index} width table overlaps the file header.");
        }

        // The header's width and height bytes were already required to be nonzero, so this length
        // is positive.
        int pixelDataLength = checked(characterCount * characterWidth * characterHeight);
        if (pixelDataOffset + pixelDataLength > bytes.Length)
        {
            throw new FntDecodeException($"{assetName} font {index} pixel data extends past the file end.");
        }

        return new FntFont(
            index,
            widthTableOffset,
            headerOffset,
            pixelDataOffset,
            start,
            end,
            characterWidth,
            bytes[headerOffset + 3],
            characterHeight,
            bytes[headerOffset + 5],
            bytes[headerOffset + 6],
            bytes[headerOffset + 7],
            bytes.Slice(widthTableOffset, characterCount).ToArray(),
            bytes.Slice(pixelDataOffset, pixelDataLength).ToArray());
    }
}

public sealed class FntDecodeException : Exception
{
    public FntDecodeException(string message)
        : base(message)
    {
    }
}
