namespace Jalleren.Content;

/// <summary>
/// A card's texts: the blocks of its message file (.MSG, read by
/// <see cref="Formats.Text.MsgCardDocumentParser"/>) or of a mod's card. <see cref="Bytes"/> is
/// the file as read, which the text variables address by offset; a mod's card has none.
/// </summary>
public sealed record MessageFile(string Name, IReadOnlyList<MessageBlock> Blocks)
{
    public byte[]? Bytes { get; init; }
}

/// <summary>
/// One text block of a card: where its window interior starts (<see cref="X"/>, <see cref="Y"/>),
/// how wide it is, and the text's raw bytes with their control codes.
/// </summary>
public sealed record MessageBlock(int X, int Y, int Width, byte[] Text);
