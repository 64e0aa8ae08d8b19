/*
 * Chunk records that each pass their fixed tag and payload location to the PicChunk base, adding
 * parsed header fields.
 */
namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Entries are nullable, so a palette slot may hold no colour.
/// </summary>
public sealed record class PicPaletteChunk(
    int PayloadOffset,
    int PayloadLength,
    int StartIndex,
    int EndIndex,
    IReadOnlyList<Rgb24?> Entries) : PicChunk(0x304D, PayloadOffset, PayloadLength);

public sealed record class PicImageChunk(
    int PayloadOffset,
    int PayloadLength,
    int Width,
    int Height,
    int Mode,
    int CompressedLength,
    int LzwDecodedLength,
    int RleDecodedLength) : PicChunk(0x3058, PayloadOffset, PayloadLength);
