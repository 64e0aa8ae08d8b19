namespace Jalleren.Content.Formats.Graphics;

/// <summary>
/// Represents a native-resolution decoded `PAN/*.MAS` asset.
///
/// Frame dimensions are intentionally retained by the individual frames because
/// Jalleren sprite strips and portraits do not share one universal frame size.
/// </summary>
/// <param name="AssetName">Logical asset name, e.g. `PAN/MONDY.MAS`.</param>
/// <param name="Header">Parsed header metadata.</param>
/// <param name="Palette">Palette used to produce modern RGBA colors.</param>
/// <param name="Frames">Decoded frames.</param>
public sealed record Pan(
    string AssetName,
    PanHeader Header,
    Palette256 Palette,
    IReadOnlyList<PanFrame> Frames)
{
    /// <summary>
    /// This reports the slot count from the header, not Frames.Count.
    /// </summary>
    public int FrameCount => Header.FrameCount;
}

/// <summary>
/// Header values parsed from a `PAN/*.MAS` asset.
/// </summary>
/// <param name="Magic">Magic number.</param>
/// <param name="FrameCount">Number of decoded frame slots in the file.</param>
/// <param name="RecordTableOffset">Byte offset of the frame-record offset table.</param>
/// <param name="PaletteOffset">Byte offset of the 768-byte VGA palette.</param>
/// <param name="FirstRecordOffset">Byte offset of the first frame compression record.</param>
/// <param name="LogicalStreamLength">Logical frame-data stream length.</param>
public sealed record PanHeader(
    int Magic,
    int FrameCount,
    int RecordTableOffset,
    int PaletteOffset,
    int FirstRecordOffset,
    int LogicalStreamLength);

/// <summary>
/// Metadata for one row-compressed frame inside a `PAN/*.MAS` asset.
///
/// These offsets are into the logical frame-data stream; they are not absolute
/// file offsets.
/// </summary>
/// <param name="Index">Zero-based frame slot index.</param>
/// <param name="LogicalRecordStartOffset">Logical stream offset where this frame's record starts.</param>
/// <param name="LogicalRecordEndOffset">Logical stream offset after this frame's record.</param>
public sealed record PanFrameRecord(
    int Index,
    int LogicalRecordStartOffset,
    int LogicalRecordEndOffset)
{
    /// <summary>
    /// This is the record's byte length within the logical stream. For example, start 120 and end
    /// 450 give 330. Equal offsets give 0, and an end before the start gives a negative value.
    /// </summary>
    public int LogicalRecordLength =>
        LogicalRecordEndOffset - LogicalRecordStartOffset;
}
