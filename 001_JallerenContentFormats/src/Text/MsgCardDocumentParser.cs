/*
 * Splits an MSG entry payload into cards without decoding any text. The first byte is a card count
 * read as signed, and each card is a 5-byte layout followed by text that ends at a zero byte.
 * ParseEntryPayload moves a single scanner offset through the payload, builds each layout and its
 * clamped scanner values, and passes the card's text slice to ParseCard. ParseCard records each
 * text byte below 0x20 along with its kind. Bytes after the last terminator go to the document
 * unparsed.
 */
namespace Jalleren.Content.Formats.Text;

/// <summary>
/// Derived at the document start state, reading the card count byte as signed.
/// </summary>
public sealed record MsgDocumentScannerValues(
    short SignedCardCount,
    int ScannedCardCount,
    int ScannerConsumedLength
);

/// <summary>Raw card layout values plus derived offsets. No text decoding is applied.</summary>
public sealed record MsgCard(
    int Index,
    MsgCardLayout Layout,
    MsgCardScannerValues ScannerValues,
    int LayoutOffset,
    int TextOffset,
    int TerminatorOffset,
    byte[] RawTextBytes,
    IReadOnlyList<MsgCardRawLowTextByte> RawLowTextBytes
);

/// <summary>Raw 5-byte card entry exposed by name. No coordinate clamping.</summary>
public sealed record MsgCardLayout(
    byte TextY,
    ushort TextX,
    ushort TextMaxX,
    byte[] RawBytes
);

/// <summary>Card entry values with the text position clamped to the scanner bounds.</summary>
public sealed record MsgCardScannerValues(
    byte BoundedTextY,
    ushort BoundedTextX,
    ushort TextMaxX,
    ushort TextOffset
);

/// <summary>
/// Raw-text byte below 0x20 as the scanner reads it, with its card-relative and whole-payload offsets.
/// </summary>
public readonly record struct MsgCardRawLowTextByte(
    int CardRelativeOffset,
    int PayloadOffset,
    byte Value,
    MsgCardRawLowTextByteKind Kind
);

public static class MsgCardDocumentParser
{
    /// <summary>
    /// Layout is TextY (1 byte), then TextX and TextMaxX as little-endian 16-bit words, 1 + 2 + 2
    /// bytes.
    /// </summary>
    private const int CardLayoutLength = 5;
    private const ushort ScannerLowerBound = 0;
    /// <summary>
    /// Upper bounds passed to MsgScannerBounds.ClampSignedWord for TextY and TextX; TextMaxX is
    /// kept as read.
    /// </summary>
    private const ushort ScannerTextYUpperBound = 200;
    private const ushort ScannerTextXUpperBound = 320;

    /// <summary>
    /// Low bytes with a kind of their own; any other byte below 0x20 is tagged UnknownBelow20.
    /// </summary>
    private const byte Byte06 = 0x06;
    private const byte Byte0A = 0x0A;
    private const byte Byte10 = 0x10;
    private const byte Byte14 = 0x14;
    private const byte Byte15 = 0x15;
    private const byte Byte16 = 0x16;
    private const byte Byte1D = 0x1D;

    public static MsgCardDocument ParseEntryPayload(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);
        // Needed because the count byte at index 0 is read unconditionally.
        if (payload.Length == 0)
        {
            throw new InvalidDataException("MSG payload is empty.");
        }

        var cards = new List<MsgCard>();
        // Reading as sbyte makes 0x7F give 127 but 0x80 give -128 and 0xFF give -1.
        short signedCount = (sbyte)payload[0];
        // A negative count scans no cards, so 0xFF yields SignedCardCount -1, ScannedCardCount 0
        // and a consumed length of 1.
        var scannedCount = Math.Max(signedCount, (short)0);
        var scannerOffset = 1;
        for (var i = 0; i < scannedCount; i++)
        {
            // For example, a 5-byte payload with count 1 needs offsets 1..5, and 1 + 5 > 5 throws.
            if (scannerOffset + CardLayoutLength > payload.Length)
            {
                throw new InvalidDataException($"MSG card {i} layout is truncated.");
            }

            var layoutOffset = scannerOffset;
            var layout = new MsgCardLayout(
                payload[scannerOffset],
                ReadUInt16LittleEndian(payload, scannerOffset + 1),
                ReadUInt16LittleEndian(payload, scannerOffset + 3),
                payload[new Range(scannerOffset, scannerOffset + CardLayoutLength)]);
            scannerOffset += CardLayoutLength;

            var textOffset = scannerOffset;
            // Searches from the text start, so a zero right after the layout gives an empty text;
            // a start equal to the payload length finds nothing and throws below.
            var terminatorOffset = Array.IndexOf(payload, (byte)0, scannerOffset);
            if (terminatorOffset < 0)
            {
                throw new InvalidDataException($"MSG card {i} text is not null-terminated.");
            }

            cards.Add(ParseCard(
                payload[new Range(scannerOffset, terminatorOffset)],
                layout,
                new MsgCardScannerValues((byte)MsgScannerBounds.ClampSignedWord(layout.TextY, ScannerLowerBound, ScannerTextYUpperBound), MsgScannerBounds.ClampSignedWord(layout.TextX, ScannerLowerBound, ScannerTextXUpperBound), layout.TextMaxX, (ushort)textOffset),
                i,
                layoutOffset,
                textOffset,
                terminatorOffset));
            // The next card's layout begins right after this card's zero byte, which also makes
            // scannerOffset the total consumed length once the loop ends.
            scannerOffset = terminatorOffset + 1;
        }

        // When the last terminator is the final byte, the remaining slice is empty.
        return new MsgCardDocument(
            payload[0],
            new MsgDocumentScannerValues(signedCount, scannedCount, scannerOffset),
            payload.ToArray(),
            cards,
            payload[scannerOffset..]);
    }

    /// <summary>
    /// Here payload is only the card's text slice, so index i is card-relative and textOffset + i
    /// maps it back into the whole payload.
    /// </summary>
    private static MsgCard ParseCard(
        byte[] payload,
        MsgCardLayout layout,
        MsgCardScannerValues scannerValues,
        int cardIndex,
        int layoutOffset,
        int textOffset,
        int terminatorOffset)
    {
        var rawLowTextBytes = new List<MsgCardRawLowTextByte>();
        for (var i = 0; i < payload.Length; i++)
        {
            TrackRawLowTextByte(payload[i], i, textOffset + i, rawLowTextBytes);
        }

        return new MsgCard(
            cardIndex,
            layout,
            scannerValues,
            layoutOffset,
            textOffset,
            terminatorOffset,
            payload.ToArray(),
            rawLowTextBytes);
    }

    private static ushort ReadUInt16LittleEndian(byte[] payload, int offset)
    {
        // Low byte first: bytes 0x40, 0x01 give 0x0140, which is 320.
        return (ushort)(payload[offset] | (payload[offset + 1] << 8));
    }

    private static void TrackRawLowTextByte(byte value, int cardRelativeOffset, int payloadOffset, List<MsgCardRawLowTextByte> rawLowTextBytes)
    {
        // The zero terminator never reaches this check, since the text slice stops before it.
        if (value >= 0x20)
        {
            return;
        }

        rawLowTextBytes.Add(new MsgCardRawLowTextByte(cardRelativeOffset, payloadOffset, value, value switch
        {
            Byte06 => MsgCardRawLowTextByteKind.Byte06,
            Byte0A => MsgCardRawLowTextByteKind.Byte0A,
            Byte10 => MsgCardRawLowTextByteKind.Byte10,
            Byte14 => MsgCardRawLowTextByteKind.Byte14,
            Byte15 => MsgCardRawLowTextByteKind.Byte15,
            Byte16 => MsgCardRawLowTextByteKind.Byte16,
            Byte1D => MsgCardRawLowTextByteKind.Byte1D,
            _ => MsgCardRawLowTextByteKind.UnknownBelow20,
        }));
    }
}
