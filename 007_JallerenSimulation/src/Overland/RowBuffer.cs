using Jalleren.Content.Formats.Maps;

namespace Jalleren.Simulation.Overland;

/// <summary>
/// The view area's sliding row buffer (<c>mapreadlevel</c>).
/// </summary>
/// <remarks>
/// Each slot holds one run-length encoded map row as read from the file; a move only rereads the
/// rows that the new position needs.
/// </remarks>
public sealed class RowBuffer
{
    /// <summary><c>readsize = 105 * 2</c> — one row with its strip, as stored in the file.</summary>
    public const int SlotSize = 210;

    /// <summary>The number of row slots the buffer holds.</summary>
    public const int Slots = 131;

    /// <summary>The size of the whole block.</summary>
    public const int BlockSize = 30000;

    private readonly WorldMapData _file;
    private readonly byte[] _block = new byte[BlockSize];
    /// <summary>
    /// -1 means no row is loaded; Open returns the buffer to that state.
    /// </summary>
    public int Top { get; private set; } = -1;

    public RowBuffer(WorldMapData file)
    {
        _file = file;
    }

    public byte this[int offset] => _block[offset];

    /// <summary><c>firstmaprows := false</c> — the next fetch rereads everything.</summary>
    public void Open(int top)
    {
        Array.Clear(_block);
        Top = -1;
        // With old -1, Load reads all 131 rows into slots 0 onward.
        Load(top, -1);
    }

    /// <summary>
    /// Keeps the rows both positions share, slides them into place, and rereads the rest from the file.
    /// </summary>
    public void Load(int top, int old)
    {
        if (old == top) return;

        int first, count, slot;
        if (old == -1)
        {
            first = top;
            count = Slots;
            slot = 0;
        }
        else if (old < top)
        {
            // Moving down: the rows slide up and the file is read from the slot after the shift.
            var shift = top - old;
            // Array.Copy handles the overlapping ranges. top and old must differ by at most Slots,
            // or the copy length goes negative.
            Array.Copy(_block, shift * SlotSize, _block, 0, (Slots - shift) * SlotSize);
            slot = shift;
            count = Slots - shift;
            first = top + shift;
        }
        else
        {
            // Moving up: the rows slide down and the rows that enter at the top are read.
            var shift = old - top;
            Array.Copy(_block, 0, _block, shift * SlotSize, (Slots - shift) * SlotSize);
            first = top;
            count = shift;
            slot = 0;
        }
        Top = top;

        // The file starts with 4-byte little-endian row offsets from byte 4, so row 10's offset is
        // at bytes 44 to 47. Only the first row's offset is read; the rest are taken to follow it
        // back to back.
        var start = first * 4 + 4;
        var position = _file.FileByte(start) | _file.FileByte(start + 1) << 8
            | _file.FileByte(start + 2) << 16 | _file.FileByte(start + 3) << 24;

        for (var row = slot; row < slot + count; row++)
        {
            var column = 0;
            var cell = 0;
            while (column < _file.Width)
            {
                // A byte's top three bits are the run length (0 to 7) and the low five the cell
                // value: 0x65 is three cells of 5. Each row must encode in SlotSize bytes.
                var val = _file.FileByte(position++);
                _block[row * SlotSize + cell] = (byte)val;
                column += val >> 5;
                cell++;
            }
        }
    }

    /// <summary>
    /// Decodes the cells of one slot from <c>column - 1</c> on into <paramref name="cells"/>; cells
    /// that are not reached stay 0.
    /// </summary>
    public void Decode(int slot, int column, Span<byte> cells)
    {
        cells.Clear();
        var decoded = 0;
        var at = 0;
        var index = slot * SlotSize;
        // At most the cells from column - 1 to column + 17 are decoded, and fewer when cells is
        // shorter.
        while (column + 18 > at)
        {
            // A slot that runs to the end of the block stops early, leaving the remaining cells 0.
            if ((uint)index >= BlockSize) return;
            var val = _block[index];
            for (var count = val >> 5; count > 0 && decoded < cells.Length; count--)
            {
                // At column 0 the test starts at -1, so every cell of the row lands in the output.
                if (column - 1 <= at) cells[decoded++] = (byte)(val & 0x1F);
                at++;
            }
            if (decoded == cells.Length) return;
            index++;
        }
    }
}
