namespace Jalleren.Simulation.Overland;

/// <summary>
/// The windowed view's cell buffer: 19 columns by 50 rows of decoded map cells with the icons of
/// the map's icon list painted on top, followed by <see cref="After"/> further bytes. Where the
/// marker stands is <see cref="CellBuffer.MarkerCell(int, int, int, int)"/>'s.
/// </summary>
public sealed class CellBuffer
{
    /// <summary>Columns of the view.</summary>
    public const int Columns = 19;

    /// <summary>Rows of the view.</summary>
    public const int Rows = 50;

    /// <summary>The bytes that follow the 19 × 50 cells.</summary>
    public const int After = 70;

    private readonly WorldMap _map;
    private readonly byte[] _bytes;

    public CellBuffer(WorldMap map)
    {
        _map = map;
        // 19 × 50 + 70 = 1020 bytes, the bound the indexer checks.
        _bytes = new byte[Columns * Rows + After];
    }

    /// <summary>
    /// The cell at <paramref name="index"/>; outside 0..1019 nothing.
    /// </summary>
    public int this[int index]
    {
        // Reads outside the buffer give 0 instead of throwing, so CampWatch's 10 × 10 scan can
        // reach past the edges. A column above 18 reads into the next row.
        get => index is >= 0 and < 1020 ? _bytes[index] : 0;
    }

    public int this[int row, int column] => this[row * Columns + column];

    /// <summary>
    /// Fills the buffer with the decoded map rows for the view, then stamps the icons of the map's
    /// icon list that fall inside it.
    /// </summary>
    public void Fill(int viewColumn, int viewTop, int viewRows)
    {
        // Column and top are both at least 1. Buffer row i takes map row top + i - 1.
        int column = Math.Max(viewColumn, 1);
        int top = Math.Max(viewRows, 1);
        int bottom = viewTop + top - 1;

        for (int i = 0; i < Rows; i++)
        {
            _map.Rows.Decode(top + i - 1, column, _bytes.AsSpan(i * Columns, Columns));
        }

        foreach ((int cellColumn, int cellTop, int icon) in _map.IconList)
        {
            if (cellTop >= bottom && cellColumn >= column - 1 && cellColumn <= column + 18 && cellTop <= bottom + Rows)
            {
                // For example, with column 5 an icon at cellColumn 4 lands in buffer column 0.
                _bytes[(cellTop - bottom) * Columns + cellColumn - column + 1] = (byte)icon;
            }
        }
    }

    /// <summary>
    /// Like <see cref="Fill(int, int, int)"/>, but first reloads the map rows when they do not start at
    /// <paramref name="viewTop"/>.
    /// </summary>
    public void FillFresh(int viewColumn, int viewTop, int viewRows)
    {
        // The rows are reloaded only when they start elsewhere.
        if (_map.Rows.Top != viewTop)
        {
            _map.Rows.Load(viewTop, -1);
        }

        Fill(viewColumn, viewTop, viewRows);
    }

    /// <summary>The bytes after the cells.</summary>
    public ReadOnlySpan<byte> AfterBytes => _bytes.AsSpan(Columns * Rows);

    /// <summary>
    /// The cell the marker's top-left corner is drawn in: the row from <paramref name="markerY"/>,
    /// the column from <paramref name="markerX"/>, shifted by half a column on odd rows of the view
    /// that is <paramref name="viewRows"/> tall at <paramref name="viewTop"/>.
    /// </summary>
    public static (int Row, int Column) MarkerCell(int markerX, int markerY, int viewTop, int viewRows)
    {
        // For example, markerY 5 gives row 4. markerX 40 gives column 4 on even parity ((40 + 24)
        // / 16) and 3 on odd ((40 + 16) / 16).
        int row = (markerY + 11) / 4;
        int column = ((row + viewTop + viewRows - 1) % 2 != 0 ? markerX + 16 : markerX + 24) / 16;

        return (row, column);
    }

    /// <summary>The encounter odds around a camp: the party's size, a nearby cell of type 29 within ten cells, and the terrain at the camp.</summary>
    public int CampWatch(int partySize, int row, int column)
    {
        // Each party member adds 3.
        int odds = partySize * 3;

        int beside = 0;

        for (int i = 0; i < 10; i++)
        {
            for (int j = 0; j < 10; j++)
            {
                // Only the first 29 counts, scanning column by column from the camp's corner.
                if (this[row + j, column + i] == 29)
                {
                    // i and j become distances from offset 5. Setting i to 99 ends the outer loop.
                    // For example, offsets (8, 2) give 3 and 3, so beside is 3.
                    i = i > 5 ? i - 5 : Math.Abs(i - 5);
                    j = j > 5 ? j - 5 : Math.Abs(j - 5);
                    beside = Math.Min(j, i);
                    i = 99;
                    break;
                }
            }
        }

        // A 29 at offset 5 on either axis gives 0 and adds nothing, the same as no 29 at all.
        if (beside != 0)
        {
            // Nearer adds more: beside 1 adds 5, beside 5 adds 1.
            odds += Math.Abs(beside - 6);
        }

        switch (this[row, column])
        {
            case 4 or 5 or 15 or 19: odds -= 1; break;
            case 16 or 20: odds -= 2; break;
            case 17 or 21: odds -= 3; break;
            case 22: odds -= 5; break;
            case 23: odds -= 6; break;
        }

        if (this[row, column] == 24)
        {
            odds++;
        }

        // Types 8 and 9 add 2.
        if (this[row, column] is >= 8 and <= 9)
        {
            odds += 2;
        }

        return odds;
    }
}
