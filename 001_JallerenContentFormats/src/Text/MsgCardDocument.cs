/*
 * Immutable record pairing parsed message cards with the declared count, scanner values and the
 * undecoded payload and trailing bytes.
 */
namespace Jalleren.Content.Formats.Text;

public sealed record MsgCardDocument(
    byte DeclaredCardCount,
    MsgDocumentScannerValues ScannerValues,
    byte[] RawPayload,
    IReadOnlyList<MsgCard> Cards,
    byte[] TrailingBytes);
