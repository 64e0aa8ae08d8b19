/*
 * Parses a combat creature's animation member into a signed header, optional step tables,
 * per-facing widths and foot offsets, and a flat array of frames with eight facings each. Decode
 * reads the fixed fields by moving a byte cursor, whose position depends on header word 12.
 * ImcSprite supplies the raw frame bytes, and RowRunSprite turns them into sprites. Frame finds a
 * sprite at frame × 8 + facing, and Recolored builds a copy that shares every array except the
 * frames.
 */
using System.Buffers.Binary;
using Jalleren.Content.Formats.Graphics;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// A combat creature's IMC animation: a thirteen-word header, two ten-byte
/// step tables when the last header word is not -1, a height word, eight
/// widths and eight foot offsets, then each frame's eight facings.
/// </summary>
public sealed class CombatAnimation
{
    /// <summary>
    /// Holds eight entries per frame, so facing d of frame f sits at f × 8 + d.
    /// </summary>
    private readonly RowRunSprite[] _frames;

    private CombatAnimation(
        short[] header,
        sbyte[] stepX,
        sbyte[] stepY,
        int height,
        int[] widths,
        int[] footX,
        RowRunSprite[] frames,
        int frameCount)
    {
        Header = header;
        StepX = stepX;
        StepY = stepY;
        Height = height;
        Widths = widths;
        FootX = footX;
        _frames = frames;
        FrameCount = frameCount;
    }

    public short[] Header { get; }

    public int HalfWidth => Header[0];
    public int HalfHeight => Header[1];
    public int SizeClass => Header[4];
    /// <summary>
    /// Any non-zero word counts here, whereas LeavesLoot needs exactly 1.
    /// </summary>
    public bool CanMiss => Header[6] != 0;
    public bool LeavesLoot => Header[7] == 1;
    public int CorpseKind => Header[8];
    public int BaseY => Header[9];
    public int CursorY => Header[10];

    public sbyte[] StepX { get; }
    public sbyte[] StepY { get; }

    public int Height { get; }
    public int[] Widths { get; }
    public int[] FootX { get; }

    public int FrameCount { get; }

    public RowRunSprite Frame(int frame, int facing)
    {
        // An out-of-range frame or facing returns the shared Empty sprite instead of throwing.
        if (frame < 0 || frame >= FrameCount || facing is < 0 or >= 8)
            return RowRunSprite.Empty;
        return _frames[frame * 8 + facing];
    }

    public static CombatAnimation Decode(byte[] decoded, string? assetName = null)
    {
        var decodedFrames = ImcSprite.Decode(decoded);

        var header = new short[13];
        for (var i = 0; i < header.Length; i++)
            header[i] = BinaryPrimitives.ReadInt16LittleEndian(decoded.AsSpan(2 * i));

        var cursor = 26;
        var stepX = Array.Empty<sbyte>();
        var stepY = Array.Empty<sbyte>();
        // When the step tables are present, everything after them moves 20 bytes later: the height
        // word is at byte 46 instead of 26.
        if (header[12] != -1)
        {
            stepX = decoded.AsSpan(cursor, 10).ToArray().Select(static b => (sbyte)b).ToArray();
            stepY = decoded.AsSpan(cursor + 10, 10).ToArray().Select(static b => (sbyte)b).ToArray();
            cursor += 20;
        }

        var height = BinaryPrimitives.ReadUInt16LittleEndian(decoded.AsSpan(cursor));
        var widths = new int[8];
        var footX = new int[8];

        for (var i = 0; i < 8; i++)
        {
            widths[i] = BinaryPrimitives.ReadUInt16LittleEndian(decoded.AsSpan(cursor + 2 + 2 * i));
            // The (sbyte) cast keeps only the low byte of header word 11, read as signed. For
            // example, 0x00FE gives -2, so a stored 10 becomes a foot offset of -12.
            footX[i] = (sbyte)header[11] - BinaryPrimitives.ReadUInt16LittleEndian(decoded.AsSpan(cursor + 18 + 2 * i));
        }

        var frames = new RowRunSprite[decodedFrames.FrameCount * 8];
        for (var index = 0; index < frames.Length; index++)
            frames[index] = RowRunSprite.Decode(
                decodedFrames.GetFrameBytes(index / 8, index % 8),
                0,
                assetName is null ? null : $"{assetName}#{index / 8}.{index % 8}");

        return new CombatAnimation(header, stepX, stepY, height, widths, footX, frames, decodedFrames.FrameCount);
    }

    /// <summary>
    /// A copy with every non-zero pixel passed through <c>table</c>.
    /// </summary>
    public CombatAnimation Recolored(System.ReadOnlySpan<byte> table)
    {
        var frames = new RowRunSprite[_frames.Length];
        for (var i = 0; i < frames.Length; i++)
            frames[i] = _frames[i].Recolored(table);
        // Only the frames are new; the header, step, width and foot arrays are the same instances
        // as the source's.
        return new CombatAnimation(Header, StepX, StepY, Height, Widths, FootX, frames, FrameCount);
    }
}
