/*
 * Carries a chunk whose caller-supplied tag goes straight to PicChunk.
 */
namespace Jalleren.Content.Formats.Graphics;

public sealed record class PicUnknownChunk(
    ushort UnknownTag,
    int PayloadOffset,
    int PayloadLength) : PicChunk(UnknownTag, PayloadOffset, PayloadLength);
