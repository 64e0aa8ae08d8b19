using System.Buffers.Binary;
namespace Jalleren.Core.Battles;

/// <summary>
/// One level's grid image. It holds 40 by 40 four-byte cells and the floor key bytes at 6400.
/// From 8000 on come the header scalars and the door, object, exit and rectangle records, 13308
/// bytes in all.
/// </summary>
public sealed class BattlefieldLevel
{
    public const int Size = 40, CellWidth = 32, CellHeight = 16, ImageSize = 13308;
    public const int MaxDoors = 40, MaxObjects = 55, MaxExits = 6, RecordSize = 14;

    /// <summary>
    /// 1600 cells of 4 bytes fill 0 to 6399. The 1600 floor key bytes fill 6400 to 7999.
    /// </summary>
    private const int FloorBytes = 6400, LevelNumberAt = 8000, ExitCardsAt = 8002;
    private const int PartyStartAt = 8012, DoorCountAt = 8018, DoorsAt = 8020;
    /// <summary>
    /// Each record table ends where the next field starts: 8020 + 40 × 14 = 8580, and 8582 + 55 ×
    /// 14 = 9352. The rectangle records fill the 212 bytes after 13096.
    /// </summary>
    private const int ObjectCountAt = 8580, ObjectsAt = 8582, PartListCountAt = 9352, ExitCountAt = 12214, ExitsAt = 12216, RectangleCountAt = 13094, RectanglesAt = 13096;

    /// <summary>An empty level with every cell void.</summary>
    public BattlefieldLevel() : this(new byte[ImageSize])
    {
        // The array starts zeroed, so only the cells are set to Void. The floor bytes and header
        // stay 0.
        for (int cell = 0; cell < Size * Size; cell++) BinaryPrimitives.WriteUInt32LittleEndian(Image.AsSpan(4 * cell), BattlefieldCell.Void.Bits);
    }

    public BattlefieldLevel(byte[] image)
    {
        // Longer arrays are accepted, and only the first 13308 bytes are used.
        if (image.Length < ImageSize) throw new ArgumentException("A floor image is 0x33FC bytes.", nameof(image));
        // The array is kept, not copied, so edits show in the caller's array.
        Image = image;
    }

    /// <summary>The raw image.</summary>
    public byte[] Image { get; }

    /// <summary>A copy of the level.</summary>
    public BattlefieldLevel Clone() => new((byte[])Image.Clone());

    public BattlefieldCell this[int x, int y]
    {
        // Out-of-range reads return OutsideCell instead of throwing, and out-of-range writes are
        // ignored.
        get => (uint)x < Size && (uint)y < Size
            ? new BattlefieldCell(BinaryPrimitives.ReadUInt32LittleEndian(Image.AsSpan(CellAt(x, y))))
            : OutsideCell(x, y);
        set { if ((uint)x < Size && (uint)y < Size) BinaryPrimitives.WriteUInt32LittleEndian(Image.AsSpan(CellAt(x, y)), value.Bits); }
    }

    /// <summary>The floor tile of a cell: the high nibble of its floor key byte. Out of range is tile 0.</summary>
    public int FloorTile(int x, int y) => FloorByte(x, y) >> 4;

    /// <summary>The tile variation of a cell: the low nibble of its floor key byte.</summary>
    public int FloorDecoration(int x, int y) => FloorByte(x, y) & 15;

    /// <summary>The raw floor key byte: tile in the high nibble, variation in the low.</summary>
    public byte FloorByte(int x, int y) => (uint)x < Size && (uint)y < Size ? Image[FloorBytes + x * Size + y] : (byte)0;
    /// <summary>
    /// The same column-major order as the cells: (2, 3) is byte 6400 + 83 = 6483.
    /// </summary>
    public void SetFloorByte(int x, int y, byte value) { if ((uint)x < Size && (uint)y < Size) Image[FloorBytes + x * Size + y] = value; }

    /// <summary>The level number, image byte 8000.</summary>
    public int LevelNumber { get => Image[LevelNumberAt]; set => Image[LevelNumberAt] = (byte)value; }

    /// <summary>The five exit words at 8002, 8004, 8006, 8008 and 8010.</summary>
    public LevelExitCards ExitCards { get => new(Word(ExitCardsAt), Word(8004), Word(8006), Word(8008), Word(8010)); set { PutWord(ExitCardsAt, value.Won); PutWord(8004, value.Unknown); PutWord(8006, value.Fled); PutWord(8008, value.Lost); PutWord(8010, value.LeftBeforeFight); } }

    public MapPoint PartyStart { get => new(Word(PartyStartAt), Word(8014)); set { PutWord(PartyStartAt, value.X); PutWord(8014, value.Y); } }
    public int PartyFacing { get => Image[8016]; set => Image[8016] = (byte)value; }
    /// <summary>Signed.</summary>
    public int PartyRoom { get => (sbyte)Image[8017]; set => Image[8017] = (byte)value; }

    public int DoorCount { get => Image[DoorCountAt]; set => Image[DoorCountAt] = (byte)value; }
    /// <summary>
    /// The span aliases the image, so writes to it change the level.
    /// </summary>
    public Span<byte> Door(int index) => Image.AsSpan(DoorsAt + RecordSize * index, RecordSize);

    public int ObjectCount { get => Image[ObjectCountAt]; set => Image[ObjectCountAt] = (byte)value; }

    /// <summary>An object record: position, size, type, id and room.</summary>
    public BattlefieldObject Object(int index)
    {
        Span<byte> r = Image.AsSpan(ObjectsAt + RecordSize * index, RecordSize);
        return new(ReadWord(r, 0), ReadWord(r, 2), r[4], r[5], ReadWord(r, 6), ReadWord(r, 8), ReadWord(r, 10), ReadWord(r, 12));
    }

    public void SetObject(int index, BattlefieldObject o)
    {
        int at = ObjectsAt + RecordSize * index;
        // Width and height keep only their low byte.
        PutWord(at, o.X); PutWord(at + 2, o.Y); Image[at + 4] = (byte)o.Width; Image[at + 5] = (byte)o.Height;
        PutWord(at + 6, o.Type); PutWord(at + 8, o.Word8); PutWord(at + 10, o.Id); PutWord(at + 12, o.Room);
    }

    /// <summary>The part list count, image byte 9352.</summary>
    public int PartListCount { get => Image[PartListCountAt]; set => Image[PartListCountAt] = (byte)value; }

    public int ExitCount { get => Image[ExitCountAt]; set => Image[ExitCountAt] = (byte)value; }
    public Span<byte> Exit(int index) => Image.AsSpan(ExitsAt + RecordSize * index, RecordSize);

    /// <summary>The rectangle records, ten bytes each; the first four words are returned.</summary>
    public int RectangleCount => Image[RectangleCountAt];
    public (int X, int Y, int Width, int Height) Rectangle(int index)
    {
        int at = RectanglesAt + 10 * index;
        // Only the first eight of the ten record bytes are read. Index 2 starts at 13116.
        return (Word(at), Word(at + 2), Word(at + 4), Word(at + 6));
    }

    /// <summary>A raw image byte or word at an offset.</summary>
    public byte GetByte(int at) => Image[at];
    public void SetByte(int at, int value) => Image[at] = (byte)value;
    public short GetWord(int at) => Word(at);
    public void SetWord(int at, int value) => PutWord(at, value);

    /// <summary>Byte <paramref name="k"/> of cell (<paramref name="x"/>, <paramref name="y"/>)'s four-byte record, clamped to the image.</summary>
    public byte CellByte(int x, int y, int k) => Image[Math.Clamp(CellAt(x, y) + k, 0, ImageSize - 1)];
    public void SetCellByte(int x, int y, int k, int value){ int at = CellAt(x, y) + k; if (at >= 0 && at < ImageSize) Image[at] = (byte)value; }

    public bool IsInside(int x, int y) => !this[x, y].IsVoid;

    /// <summary>
    /// Cell (1, 2) starts at (40 + 2) × 4 = 168.
    /// </summary>
    private static int CellAt(int x, int y) => (x * Size + y) * 4; // Cells are stored by column x, then row y

    /// <summary>
    /// A cell outside the grid: the four bytes at its offset wrapped to 16 bits. Bytes past the image read as 0.
    /// </summary>
    private BattlefieldCell OutsideCell(int x, int y)
    {
        // Wrapped to 16 bits: (-1, 0) gives -160, which becomes 65376, past the image, so it reads
        // 0. (40, 0) gives 6400, which reads floor key bytes.
        int at = (ushort)CellAt(x, y);
        uint bits = 0;
        // The four bytes are assembled little-endian, as the grid cells are read.
        for (int i = 3; i >= 0; i--) bits = (bits << 8) | (uint)(at + i < ImageSize ? Image[at + i] : 0);
        return new(bits);
    }

    /// <summary>
    /// Words are signed 16-bit little-endian. PutWord keeps only the low 16 bits of its value.
    /// </summary>
    private short Word(int at) => BinaryPrimitives.ReadInt16LittleEndian(Image.AsSpan(at));
    private static short ReadWord(ReadOnlySpan<byte> r, int at) => BinaryPrimitives.ReadInt16LittleEndian(r[at..]);
    private void PutWord(int at, int value) => BinaryPrimitives.WriteInt16LittleEndian(Image.AsSpan(at), (short)value);
}
