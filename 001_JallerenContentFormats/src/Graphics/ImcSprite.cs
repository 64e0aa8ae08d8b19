/*
 * Parses an IMC character-frame resource into metadata, a frame offset table and a row-run
 * payload. A directional frame is found through a table of 16-bit entries in 16-byte units,
 * indexed by frame and one of eight directions. Decode checks that the declared payload size
 * matches exactly what follows the table. WithPaletteTranslation builds a recolored copy that
 * shares the metadata and offsets.
 */
using System.Buffers.Binary;
using System.Linq;

namespace Jalleren.Content.Formats.Graphics;

/// <summary>IMC character-frame container read from a decoded resource.</summary>
public sealed class ImcSprite
{
    public const int DirectionCount = 8;

    /// <summary>
    /// Every byte before the payload, including the header and the frame offset table.
    /// </summary>
    private readonly byte[] metadata;
    private readonly byte[] payload;
    /// <summary>
    /// Byte offsets into payload, indexed frame * DirectionCount + direction; also exposed
    /// read-only through FrameByteOffsets.
    /// </summary>
    private readonly int[] frameOffsets;

    private ImcSprite(
        byte[] metadata,
        byte[] payload,
        int[] frameOffsets,
        int frameCount)
    {
        this.metadata = metadata;
        this.payload = payload;
        this.frameOffsets = frameOffsets;
        FrameByteOffsets = Array.AsReadOnly(frameOffsets);
        FrameCount = frameCount;
    }

    public int FrameCount { get; }
    public ReadOnlySpan<byte> Metadata => metadata;
    public ReadOnlySpan<byte> Payload => payload;
    public IReadOnlyList<int> FrameByteOffsets { get; }

    /// <summary>
    /// Layout: a 26-byte fixed header, then an optional 20-byte table when the 16-bit value at
    /// offset 24 is not 0xFFFF. Next come 38 bytes with a signed frame count at +34 and the payload
    /// size at +36, then frameCount*8 offset entries, then the payload.
    /// </summary>
    public static ImcSprite Decode(ReadOnlySpan<byte> decoded)
    {
        const int fixedHeader = 26;
        const int rotationTable = 20;
        const int directionsAndCounts = 38;

        if (decoded.Length < fixedHeader)
        {
            throw new InvalidDataException("IMC metadata header is truncated.");
        }

        bool hasRotationTable =
            BinaryPrimitives.ReadUInt16LittleEndian(decoded[24..]) != ushort.MaxValue;
        int metadata = fixedHeader + (hasRotationTable ? rotationTable : 0);
        if (decoded.Length - metadata < directionsAndCounts)
        {
            throw new InvalidDataException("IMC direction metadata is truncated.");
        }

        // Reading the byte as signed makes values 128 to 255 negative, so they are rejected below.
        int frameCount = (sbyte)decoded[metadata + 34];
        if (frameCount <= 0)
        {
            throw new InvalidDataException("IMC requires a supported positive frame count.");
        }

        int payloadSize = BinaryPrimitives.ReadUInt16LittleEndian(decoded[(metadata + 36)..]);
        int tableOffset = metadata + 38;
        // Example: without the optional table, metadata is 26 and the table starts at 64; 2 frames
        // give 16 entries, so data starts at 96 and the payload must be exactly length minus 96
        // bytes.
        int dataOffset = tableOffset + frameCount * DirectionCount * sizeof(ushort);
        if (dataOffset > decoded.Length || decoded.Length - dataOffset != payloadSize)
        {
            throw new InvalidDataException("IMC frame table and declared payload do not match the decoded resource.");
        }

        var frameOffsets = new int[frameCount * DirectionCount];
        for (int i = 0; i < frameOffsets.Length; i++)
        {
            // Entries count 16-byte units, so an entry of 3 means byte 48 of the payload.
            int offset = BinaryPrimitives.ReadUInt16LittleEndian(decoded[(tableOffset + i * 2)..]) * 16;
            if (offset > payloadSize - 2)
            {
                throw new InvalidDataException("IMC frame offset lies outside its row-run payload.");
            }

            frameOffsets[i] = offset;
        }

        return new ImcSprite(
            decoded[..dataOffset].ToArray(),
            decoded[dataOffset..].ToArray(),
            frameOffsets,
            frameCount);
    }

    /// <summary>
    /// The unsigned casts reject negative arguments in the same comparison. The returned span runs
    /// from the frame's start to the end of the payload, not just to the next frame.
    /// </summary>
    public ReadOnlySpan<byte> GetFrameBytes(int frame, int direction)
    {
        if ((uint)frame >= (uint)FrameCount)
        {
            throw new ArgumentOutOfRangeException(nameof(frame));
        }

        if ((uint)direction >= DirectionCount)
        {
            throw new ArgumentOutOfRangeException(nameof(direction));
        }

        return Payload[FrameByteOffsets[frame * DirectionCount + direction]..];
    }

    /// <summary>Returns a copy whose payload bytes from offset 4 onward are mapped through the translation table.</summary>
    public ImcSprite WithPaletteTranslation(ReadOnlySpan<byte> translation)
    {
        if (translation.Length != 256)
        {
            throw new ArgumentException("IMC color translation requires 256 entries.", nameof(translation));
        }

        if (Payload.Length <= 4)
        {
            throw new InvalidDataException("IMC palette translation requires a nonempty payload suffix.");
        }

        byte[] translated = Payload.ToArray();
        for (int i = 4; i < translated.Length; i++)
        {
            translated[i] = translation[translated[i]];
        }

        // Only the payload is a new array; metadata and frameOffsets are the same arrays as this
        // instance's.
        return new ImcSprite(metadata, translated, frameOffsets, FrameCount);
    }
}
