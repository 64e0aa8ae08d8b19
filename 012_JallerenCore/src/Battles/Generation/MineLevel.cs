using System.Buffers.Binary;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// One generated mine level's image viewed as its typed fields: the 40x40 cell grid, the floor
/// bytes, the object table, the part lists, the exits, piles, chests, floor items and spots.
/// Grid coordinates are <c>[x][y]</c>: <c>4 * (40 * x + y)</c>. Every accessor that takes a grid
/// position or part index is bounds-checked.
/// </summary>
internal sealed class MineLevel
{
    public MineLevel(BattlefieldLevel level) => Level = level;

    public BattlefieldLevel Level { get; }

    public byte[] Image => Level.Image;

    /// <summary>The floor bytes follow the 1600 32-bit grid cells.</summary>
    private const int HeightsAt = 6400;
    private const int ObjectCountAt = 8580;

    /// <summary>The signed mine level number.</summary>
    public int Number
    {
        // Signed, so a stored 255 reads as -1. The setter keeps only the low 8 bits.
        get => (sbyte)Image[8000];
        set => Image[8000] = (byte)value;
    }
    private const int ObjectsAt = ObjectCountAt + 2;
    private const int PartListsAt = 9354;
    /// <summary>
    /// Thirty 16-bit list starts sit between the list count and the part cells. The 1400 part cells
    /// end at 12213, just before the exit count at 12214.
    /// </summary>
    private const int PartCellsAt = PartListsAt + 60;
    private const int ExitsAt = 12216;
    /// <summary>
    /// Each count byte sits two bytes before its array. The 84 bytes from the exits at 12216 to the
    /// pile count at 12300 hold six 14-byte exits. In the same way, eight 44-byte piles, twenty
    /// chests and twenty floor items fit before the next count.
    /// </summary>
    private const int PilesAt = 12302;
    private const int ChestsAt = 12654;
    private const int FloorItemsAt = 12854;
    private const int RectanglesAt = 13096;
    /// <summary>
    /// The start rectangle takes the first 8 bytes, and words follow at +30 and +32. Door spots
    /// start at +40, and five 10-byte spots fit before the wall-gap spots.
    /// </summary>
    private const int DoorSpotsAt = RectanglesAt + 30 + 10;
    private const int WallGapSpotsAt = DoorSpotsAt + 50;

    /// <summary>The number of part-cell entries; indices outside 0..1399 read as 0.</summary>
    public const int PartCellWords = 1400;

    public uint Cell(int x, int y)
    {
        // Only the flat offset is checked, so y 40 at x 0 reaches cell [1][0]. x 2, y 3 gives 4 *
        // 83 = 332, and 6396 is the last cell, [39][39].
        int off = 4 * (40 * x + y);
        return off < 0 || off > 6396
            ? 0u
            : BinaryPrimitives.ReadUInt32LittleEndian(Image.AsSpan(off));
    }
    public void SetCell(int x, int y, uint value)
    {
        int off = 4 * (40 * x + y);
        if (off >= 0 && off <= 6396)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(Image.AsSpan(off), value);
        }
    }
    /// <summary>
    /// Both go through the checked accessors, so an out-of-grid position is a no-op.
    /// </summary>
    public void OrCell(int x, int y, uint bits) => SetCell(x, y, Cell(x, y) | bits);
    public void AndCell(int x, int y, uint mask) => SetCell(x, y, Cell(x, y) & mask);

    /// <summary>The floor byte at <c>[x][y]</c>; 0 outside the floor band.</summary>
    public byte Floor(int x, int y)
    {
        // Floor bytes span 6400..7999, one per cell, ending just before the level number at 8000.
        // x 2, y 3 reads 6483.
        int off = HeightsAt + 40 * x + y;
        return off < HeightsAt || off >= 8000 ? (byte)0 : Image[off];
    }
    public void SetFloor(int x, int y, byte value)
    {
        int off = HeightsAt + 40 * x + y;
        if (off >= HeightsAt && off < 8000)
        {
            Image[off] = value;
        }
    }

    /// <summary>The party's start position on the level.</summary>
    public int StartX
    {
        get => Word(8012);
        set => PutWord(8012, value);
    }
    public int StartY
    {
        get => Word(8014);
        set => PutWord(8014, value);
    }

    /// <summary>The connecting-level door records.</summary>
    public int DoorCount => Image[8018];
    /// <summary>
    /// Record indices are not range-checked against DoorCount or the other counts, so callers keep
    /// them below the matching count.
    /// </summary>
    public DoorRecord Door(int index) => new(Image, 8020 + 14 * index);

    public int ObjectCount
    {
        // Counts are single bytes, so a value of 256 is stored as 0.
        get => Image[ObjectCountAt]; set => Image[ObjectCountAt] = (byte)value;
    }
    /// <summary>One scene object read through the level's typed record.</summary>
    public BattlefieldObject Object(int index) => Level.Object(index);
    /// <summary>Writes one scene object back through the level's typed record.</summary>
    public void SetObject(int index, BattlefieldObject value) => Level.SetObject(index, value);

    public int PartListCount
    {
        get => Image[PartListsAt - 2];
        set => Image[PartListsAt - 2] = (byte)value;
    }
    public int PartListStart(int index) => Word(PartListsAt + 2 * index);
    public void SetPartListStart(int index, int value) => PutWord(PartListsAt + 2 * index, value);

    /// <summary>
    /// The part entries as 16-bit indices; 0 is an empty entry (<see cref="PartCellWords"/> entries).
    /// </summary>
    public int PartCell(int index) =>
        index is < 0 or >= PartCellWords ? 0 : Word(PartCellsAt + 2 * index);
    public void SetPartCell(int index, int value)
    {
        if (index is >= 0 and < PartCellWords)
        {
            PutWord(PartCellsAt + 2 * index, value);
        }
    }

    public int ExitCount
    {
        get => Image[ExitsAt - 2];
        set => Image[ExitsAt - 2] = (byte)value;
    }
    public ExitRecord Exit(int index) => new(Image, ExitsAt + 14 * index);
    public void CopyExit(int to, int from) =>
        Image.AsSpan(ExitsAt + 14 * from, 14).CopyTo(Image.AsSpan(ExitsAt + 14 * to, 14));
    /// <summary>
    /// Returns a copy, and edits to it reach the image only through SetExitBytes.
    /// </summary>
    public byte[] ExitBytes(int index) => Image.AsSpan(ExitsAt + 14 * index, 14).ToArray();
    /// <summary>
    /// CopyTo throws if bytes is longer than 14. A shorter array leaves the record's remaining
    /// bytes unchanged.
    /// </summary>
    public void SetExitBytes(int index, byte[] bytes) =>
        bytes.CopyTo(Image.AsSpan(ExitsAt + 14 * index, 14));

    public int PileCount
    {
        get => Image[PilesAt - 2];
        set => Image[PilesAt - 2] = (byte)value;
    }
    public PileRecord Pile(int index) => new(Image, PilesAt + 44 * index);
    public ChestRecord Chest(int index) => new(Image, ChestsAt + 10 * index);

    public FloorItemRecord FloorItem(int index) => new(Image, FloorItemsAt + 12 * index);

    public int RectangleCount
    {
        get => Image[RectanglesAt - 2];
        set => Image[RectanglesAt - 2] = (byte)value;
    }
    public void SetStartRectangle(int x, int y, int width, int height)
    {
        PutWord(RectanglesAt, x);
        PutWord(RectanglesAt + 2, y);
        PutWord(RectanglesAt + 4, width);
        PutWord(RectanglesAt + 6, height);
    }
    public (int X, int Y, int Width, int Height) StartRectangle =>
        (Word(RectanglesAt), Word(RectanglesAt + 2), Word(RectanglesAt + 4), Word(RectanglesAt + 6));

    public int PileCountLess1
    {
        set => PutWord(RectanglesAt + 30, value);
    }

    public int Turn
    {
        set => PutWord(RectanglesAt + 32, value);
    }
    public DoorSpotRecord DoorSpot(int index) => new(Image, DoorSpotsAt + 10 * index);
    public WallGapRecord WallGap(int index) => new(Image, WallGapSpotsAt + 10 * index);

    /// <summary>
    /// Words are signed 16-bit, so 0xFFFF reads as -1. Writing 40000 stores -25536, because the
    /// cast keeps only the low 16 bits.
    /// </summary>
    private int Word(int at) => BinaryPrimitives.ReadInt16LittleEndian(Image.AsSpan(at));
    private void PutWord(int at, int value) =>
        BinaryPrimitives.WriteInt16LittleEndian(Image.AsSpan(at), (short)value);
}

/// <summary>One array record over the level's byte buffer.</summary>
internal readonly struct ImageRecord(byte[] image, int at)
{
    /// <summary>
    /// The struct holds the image reference, so a copied record reads and writes the same bytes as
    /// the original.
    /// </summary>
    public int Word(int offset) =>
        BinaryPrimitives.ReadInt16LittleEndian(image.AsSpan(at + offset));
    public void SetWord(int offset, int value) =>
        BinaryPrimitives.WriteInt16LittleEndian(image.AsSpan(at + offset), (short)value);
    public byte Byte(int offset) => image[at + offset];
    public sbyte SByte(int offset) => (sbyte)image[at + offset];
    public void SetByte(int offset, int value) => image[at + offset] = (byte)value;
}

/// <summary>A connecting-level door.</summary>
internal readonly struct DoorRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);

    public int Flag => _r.Word(0);

    /// <summary>The door's first cell.</summary>
    public int FirstX => _r.Byte(8);
    public int FirstY => _r.Byte(9);
}

/// <summary>
/// One level exit: a transfer zone and its arrival position on the target level.
/// </summary>
internal readonly struct ExitRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);
    public int X { get => _r.Word(0); set => _r.SetWord(0, value); }
    public int Y { get => _r.Word(2); set => _r.SetWord(2, value); }
    public int Width { get => _r.Byte(4); set => _r.SetByte(4, value); }
    public int Height { get => _r.Byte(5); set => _r.SetByte(5, value); }

    /// <summary>The target level index.</summary>
    public int TargetLevel { get => _r.SByte(6); set => _r.SetByte(6, value); }

    /// <summary>The target-level room.</summary>
    public int ArrivalRoom { get => _r.SByte(7); set => _r.SetByte(7, value); }

    /// <summary>The arrival position on the target level.</summary>
    public int ArrivalX { get => _r.Word(8); set => _r.SetWord(8, value); }
    public int ArrivalY { get => _r.Word(10); set => _r.SetWord(10, value); }

    /// <summary>The arrival facing and the target exit.</summary>
    public int Facing { get => _r.SByte(12); set => _r.SetByte(12, value); }
    public int TargetExit { get => _r.SByte(13); set => _r.SetByte(13, value); }
}

/// <summary>One pile record (44-byte stride).</summary>
internal readonly struct PileRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);

    private const int EntriesAt = 20;
    private const int EntrySize = 6;

    public int X { get => _r.Word(0); set => _r.SetWord(0, value); }
    public int Y { get => _r.Word(2); set => _r.SetWord(2, value); }
    public int Width { get => _r.Byte(4); set => _r.SetByte(4, value); }
    public int Height { get => _r.Byte(5); set => _r.SetByte(5, value); }
    public int CellX { get => _r.Byte(6); set => _r.SetByte(6, value); }
    public int CellY { get => _r.Byte(7); set => _r.SetByte(7, value); }
    public int Flags { get => _r.Byte(8); set => _r.SetByte(8, value); }
    public int Byte9 { get => _r.SByte(9); set => _r.SetByte(9, value); }
    public int ByteA { get => _r.SByte(10); set => _r.SetByte(10, value); }
    public int Entries { get => _r.Byte(11); set => _r.SetByte(11, value); }
    public int Id { get => _r.SByte(12); set => _r.SetByte(12, value); }
    public int Amount { get => _r.Word(16); set => _r.SetWord(16, value); }
    public void SetEntry(int i, int type, int byte2, int byte3, int count, int weight)
    {
        // Entries begin at byte 20 and take six bytes each, so i 0..3 fit within the 44-byte
        // stride. i 4 writes into the next pile.
        int b = EntriesAt + EntrySize * i;
        _r.SetWord(b, type);
        _r.SetByte(b + 2, byte2);
        _r.SetByte(b + 3, byte3);
        _r.SetByte(b + 4, count);
        _r.SetByte(b + 5, weight);
    }

    /// <summary>Copies the placement fields (position, size and cell) from another pile.</summary>
    public void CopyPlaceFrom(PileRecord other)
    {
        // Only bytes 0..7 are copied, so flags, id, amount and entries stay as they were.
        _r.SetWord(0, other._r.Word(0));
        _r.SetWord(2, other._r.Word(2));
        _r.SetByte(4, other._r.Byte(4));
        _r.SetByte(5, other._r.Byte(5));
        _r.SetByte(6, other._r.Byte(6));
        _r.SetByte(7, other._r.Byte(7));
    }
}

/// <summary>One mine chest record (10-byte stride).</summary>
internal readonly struct ChestRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);
    public int Id { get => _r.Word(0); set => _r.SetWord(0, value); }
    public int Byte2 { set => _r.SetByte(2, value); }
    public int Byte3 { set => _r.SetByte(3, value); }
    public int Grade { set => _r.SetByte(6, value); }
    public int Byte8 { set => _r.SetByte(8, value); }
    public int Byte9 { set => _r.SetByte(9, value); }
}

/// <summary>One mine floor item record (12-byte stride).</summary>
internal readonly struct FloorItemRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);
    /// <summary>
    /// Bytes 8..11 are the record's last four, so i runs 0..3. i 4 reaches the next record.
    /// </summary>
    public int Cell(int i) => _r.Byte(8 + i);
    public void SetCell(int i, int value) => _r.SetByte(8 + i, value);
}

/// <summary>One connecting-level door spot (10-byte stride).</summary>
internal readonly struct DoorSpotRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);
    public int Byte0 { set => _r.SetByte(0, value); }
    public int Facing { get => _r.SByte(5); set => _r.SetByte(5, value); }
    public int X { get => _r.Word(6); set => _r.SetWord(6, value); }
    public int Y { get => _r.Word(8); set => _r.SetWord(8, value); }
}

/// <summary>One wall-gap/staircase spot (10-byte stride).</summary>
internal readonly struct WallGapRecord(byte[] image, int at)
{
    private readonly ImageRecord _r = new(image, at);
    public int Byte0 { set => _r.SetByte(0, value); }
    public int Byte1 { get => _r.Byte(1); set => _r.SetByte(1, value); }
    public int Byte2 { get => _r.Byte(2); set => _r.SetByte(2, value); }
    public int Byte3 { get => _r.SByte(3); set => _r.SetByte(3, value); }
    public int X { get => _r.Word(4); set => _r.SetWord(4, value); }
    public int Y { get => _r.Word(6); set => _r.SetWord(6, value); }
    public int Facing { get => _r.SByte(8); set => _r.SetByte(8, value); }
}

/// <summary>
/// The generator's per-level occupancy table. Each level's 40x40 band starts at a fixed
/// 160-byte margin, so an index past a band's end reaches into the next level's band; reads
/// and writes outside the whole table are ignored.
/// </summary>
internal sealed class MineFlags
{
    public const int Levels = 16;
    private const int Margin = 160;
    /// <summary>
    /// The table holds 160 + 16 * 1600 + 160 = 25,920 bytes, a margin on both sides of the sixteen
    /// bands, so a neighbour step off level 0 or level 15 still lands inside the array.
    /// </summary>
    private readonly byte[] _flags = new byte[25_920];

    /// <summary>
    /// Reads the byte at level <paramref name="level"/>, column <paramref name="x"/>, row
    /// <paramref name="y"/>; 0 outside the table.
    /// </summary>
    public byte this[int level, int x, int y]
    {
        get
        {
            // Level 2, x 3, y 5 gives 160 + 3200 + 120 + 5 = 3485. Only the flat offset is
            // checked, so y 40 reaches [x + 1][0] of the same level.
            int off = Margin + level * 1600 + 40 * x + y;
            return off >= 0 && off < _flags.Length ? _flags[off] : (byte)0;
        }
        set
        {
            int off = Margin + level * 1600 + 40 * x + y;
            if (off >= 0 && off < _flags.Length)
            {
                _flags[off] = value;
            }
        }
    }

    /// <summary>OR-marks the byte at <paramref name="level"/>, <paramref name="x"/>, <paramref name="y"/>.</summary>
    public void Or(int level, int x, int y, int bits) => this[level, x, y] = (byte)(this[level, x, y] | bits);

    public void OccupyAround(int level, int x, int y)
    {
        for (int px = x - 1; px <= x + 1; px++)
        {
            for (int py = y - 1; py <= y + 1; py++)
            {
                // Sets bit 2 on the 3x3 block around the cell. At a band edge it marks the margin
                // or the neighbouring level's band.
                Or(level, px, py, 2);
            }
        }
    }

    /// <summary>
    /// Bounds are inclusive. x0 &gt; x1 or y0 &gt; y1 marks nothing.
    /// </summary>
    public void OccupyBlock(int level, int x0, int x1, int y0, int y1)
    {
        for (int px = x0; px <= x1; px++)
        {
            for (int py = y0; py <= y1; py++)
            {
                Or(level, px, py, 2);
            }
        }
    }
}

internal readonly record struct MineGroupPlan(
    int Type1, int Quality1, int Count1, int Reinforcement1, int Leader1,
    int Type2, int Quality2, int Count2, int Reinforcement2, int Leader2, bool Posted);
