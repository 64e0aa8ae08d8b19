/*
 * Keeps castle generation state for five levels in one 64 KB byte image, split into fixed tables.
 * Word accessors read and write signed 16-bit little-endian values. Link and wall accessors use
 * single bytes. Clear resets every level's tables to their starting values.
 */
namespace Jalleren.Core.Battles.Generation;

// Castle-level work state. Room tables and castle tables are words;
// links and walls are bytes.
internal sealed class CastleWork
{
    public const int Levels = 5;
    public const int MaxRooms = 30;
    public const int Cells = 40;
    public const int MaxStairs = 4;

    private const int RoomsAt = 0; // 30 rooms x 4 words x 5 levels
    /// <summary>
    /// Each offset adds the byte size of the table before it, so strips start at 1200, links at
    /// 2300, walls at 7105 and stairs at 47405, and the last table ends at 47645, inside the image.
    /// </summary>
    private const int StripsAt = RoomsAt + Levels * MaxRooms * 4 * 2;
    private const int StairStateAt = StripsAt + Levels * 16 * 5 * 2;
    private const int LinksAt = StairStateAt + Levels * MaxRooms * 2;
    private const int WallsAt = LinksAt + Levels * (MaxRooms + 1) * (MaxRooms + 1);
    private const int CellKindAt = WallsAt + Levels * Cells * Cells;
    private const int RoomKindAt = CellKindAt + Levels * Cells * Cells * 2;
    private const int MarksAt = RoomKindAt + Levels * MaxRooms * 2;
    private const int StairsAt = MarksAt + Levels * Cells * Cells * 2;

    private readonly byte[] _memory = new byte[64 * 1024];

    /// <summary>
    /// The address and its high byte are masked separately, so a word at 0xffff takes its high byte
    /// from 0. The short cast sign-extends the result, so two 0xff bytes read as -1.
    /// </summary>
    public int Word(int at)
    {
        at &= 0xffff;
        return (short)(_memory[at] | (_memory[(at + 1) & 0xffff] << 8));
    }

    public void SetWord(int at, int value)
    {
        at &= 0xffff;
        _memory[at] = (byte)value;
        _memory[(at + 1) & 0xffff] = (byte)(value >> 8);
    }

    /// <summary>
    /// Shift binds more loosely than the additions, so the word index is doubled into a byte
    /// offset. For level 1, room 2, field 3 this gives (32*4+3)*2 = 262. No table offset is added
    /// because rooms start at 0.
    /// </summary>
    public int Room(int level, int room, int field) =>
        Word((level * MaxRooms + room) * 4 + field << 1);

    public void SetRoom(int level, int room, int field, int value) =>
        SetWord((level * MaxRooms + room) * 4 + field << 1, value);

    public int Strip(int level, int slot, int field) =>
        Word(StripsAt + (((level * 16 + slot) * 5 + field) << 1));

    public void SetStrip(int level, int slot, int field, int value) =>
        SetWord(StripsAt + (((level * 16 + slot) * 5 + field) << 1), value);

    /// <summary>
    /// Treats a level's 16 strips of 5 words as one run of 80 words, so index slot*5+field reaches
    /// the same word as Strip.
    /// </summary>
    public int StripWord(int level, int index) =>
        Word(StripsAt + (level * 16 * 5 + index << 1));

    public void SetStripWord(int level, int index, int value) =>
        SetWord(StripsAt + (level * 16 * 5 + index << 1), value);

    public int StairState(int level, int room) =>
        Word(StairStateAt + (level * MaxRooms + room << 1));

    public void SetStairState(int level, int room, int value) =>
        SetWord(StairStateAt + (level * MaxRooms + room << 1), value);

    /// <summary>
    /// Each level has a 31 by 31 byte matrix, so a and b may run from 0 to 30.
    /// </summary>
    public int Link(int level, int a, int b) =>
        _memory[LinksAt + (level * (MaxRooms + 1) + a) * (MaxRooms + 1) + b];

    public void SetLink(int level, int a, int b, int value) =>
        _memory[LinksAt + (level * (MaxRooms + 1) + a) * (MaxRooms + 1) + b] = (byte)value;

    /// <summary>
    /// Cell indices are flat across levels: level L covers L*1600 to L*1600+1599, the range Clear
    /// walks.
    /// </summary>
    public int Walls(int cell) => _memory[(WallsAt + cell) & 0xffff];

    public void SetWalls(int cell, int value) =>
        _memory[(WallsAt + cell) & 0xffff] = (byte)value;

    public int Kind(int cell) => Word(CellKindAt + cell * 2);

    public void SetKind(int cell, int value) => SetWord(CellKindAt + cell * 2, value);

    public int Mark(int cell) => Word(MarksAt + cell * 2);

    public void SetMark(int cell, int value) => SetWord(MarksAt + cell * 2, value);

    public int RoomKind(int level, int room) =>
        Word(RoomKindAt + (level * MaxRooms + room) * 2);

    public void SetRoomKind(int level, int room, int value) =>
        SetWord(RoomKindAt + (level * MaxRooms + room) * 2, value);

    public int StairWord(int level, int stair, int field) =>
        Word(StairsAt + ((level * MaxStairs + stair) * 6 + field) * 2);

    public void SetStairWord(int level, int stair, int field, int value) =>
        SetWord(StairsAt + ((level * MaxStairs + stair) * 6 + field) * 2, value);

    /// <summary>
    /// Room fields and strip fields 0 to 3 become -1, and strip field 4 becomes 8. Links, walls,
    /// marks, cell kinds, room kinds and stair state become 0.
    /// </summary>
    public void Clear()
    {
        for (var level = 0; level < Levels; level++)
        {
            for (var a = 0; a < MaxRooms + 1; a++)
            for (var b = 0; b < MaxRooms + 1; b++)
                SetLink(level, a, b, 0);
            for (var room = 0; room < MaxRooms; room++)
            {
                for (var field = 0; field < 4; field++) SetRoom(level, room, field, -1);
                SetRoomKind(level, room, 0);
                SetStairState(level, room, 0);
            }
            for (var cell = level * Cells * Cells; cell < (level + 1) * Cells * Cells; cell++)
            {
                SetWalls(cell, 0);
                SetMark(cell, 0);
                SetKind(cell, 0);
            }
            for (var slot = 0; slot < 16; slot++)
            {
                for (var field = 0; field < 4; field++) SetStrip(level, slot, field, -1);
                SetStrip(level, slot, 4, 8);
            }
            // Of each stair's six words, only fields 0, 1, 2 and 4 are written; fields 3 and 5
            // keep their values.
            for (var stair = 0; stair < MaxStairs; stair++)
            {
                SetStairWord(level, stair, 4, 0);
                SetStairWord(level, stair, 2, -1);
                SetStairWord(level, stair, 1, -1);
                SetStairWord(level, stair, 0, -1);
            }
        }
    }
}
