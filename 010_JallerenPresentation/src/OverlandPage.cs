using Jalleren.Content.Formats.Graphics;
using Jalleren.Platform;
using Jalleren.Presentation.Graphics;
using Jalleren.Simulation.Overland;

namespace Jalleren.Presentation;

/// <summary>The overland page: a map, and the party standing on it.</summary>
public sealed class OverlandPage
{
    /// <summary>The map starts past the panel on the left.</summary>
    public const int Left = 60;
    /// <summary>The map's area on the page.</summary>
    const int AreaY = 16, AreaWidth = 260, AreaHeight = 184;
    /// <summary>The first row's top on the page.</summary>
    const int BufferCrop = 8;
    const int PatchWidth = 56;
    const int PatchHeight = 51;

    readonly Canvas _canvas;
    /// <summary>The map's own rows, as the map drew them, so the party can be laid round a cell's terrain.</summary>
    CellBuffer? _cells;
    /// <summary>
    /// Field initialisers run before the constructor body, so _page is already set here although it
    /// is declared below.
    /// </summary>
    public OverlandPage()
    {
        _canvas = new Canvas(_page);
    }

    readonly Screen _page = new();
    public Screen Screen => _page;

    /// <summary>How far the party's feet stand in a cell, by its row's feet (TRANSZ16TO19).</summary>
    public static readonly sbyte[] Lift16To19 =
    [
        0, 0, 1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 0, 0,
        1, 1, 2, 2, 3, 3, 3, 3, 3, 3, 2, 3, 2, 2, 1, 1,
        1, 1, 2, 2, 2, 2, 2, 2, 2, 2, 1, 1, 2, 2, 1, 1,
        0, 0, 0, 1, 1, 2, 2, 1, 1, 2, 2, 1, 1, 1, 0, 0,
    ];

    /// <summary>How far the party's feet stand in a cell, by its row's feet (TRANSZ20TO23).</summary>
    public static readonly sbyte[] Lift20To23 =
    [
        0, 0, 1, 1, 2, 2, 2, 3, 3, 2, 2, 2, 1, 1, 0, 0,
        1, 1, 2, 2, 3, 4, 5, 6, 7, 5, 4, 3, 2, 2, 1, 1,
        1, 1, 2, 2, 2, 3, 3, 4, 4, 4, 3, 2, 2, 1, 1, 1,
        0, 0, 0, 1, 1, 2, 2, 2, 2, 2, 2, 1, 1, 1, 0, 0,
    ];

    /// <summary>How far the party's feet stand in a cell on a river, marsh or chasm, by its row's feet (TRANSZWATER).</summary>
    public static readonly sbyte[] LiftRiverMarshFord =
    [
        0, 0, -1, -1, -2, -2, -2, -1, 0, 0, -1, -2, -1, -1, 0, 0,
        -1, -1, -2, -2, -3, -2, -2, -1, -1, -2, -2, -3, -2, -2, -1, -1,
        -1, -1, -2, -2, -2, -1, -1, -2, -2, -2, -1, -1, -2, -2, -1, -1,
        0, 0, 0, -1, -1, -2, -2, -1, -1, -2, -2, -1, -1, -1, 0, 0,
    ];

    /// <summary>The lift of the map square the party's feet are in, at the foot position (fy, fx).</summary>
    public static int Lift(int terrain, int fy, int fx) => terrain switch
    {
        >= 16 and <= 19 => Lift16To19[fy * 16 + fx],
        >= 20 and <= 23 => Lift20To23[fy * 16 + fx],
        3 or 4 or 25 => LiftRiverMarshFord[fy * 16 + fx],
        _ => 0
    };

    /// <summary>The party's sprite pastes after the ground of the row it stands in, and before the ground of the
    /// one below, because the next ground's own cells cover it.</summary>
    public static bool DrawnAfter(int partyRow, int row, int terrain, int fy) => partyRow == row && terrain <= 9
        || partyRow - row == 1 && fy == 0 && terrain >= 20
        || partyRow == row && terrain >= 15 && fy != 0
        || partyRow - row == 1 && terrain is >= 9 and < 20;

    /// <summary>Paint the map's cells, the header and the clock.</summary>
    public void DrawMap(WorldMap map, OverlandTiles tiles, int viewColumn, int viewTop, int viewRows, byte background, IndexedImage? header, IndexedImage? clock)
    {
        _cells = map.Buffer;
        _cells.Fill(viewColumn, viewTop, viewRows);
        viewColumn = Math.Max(viewColumn, 1);
        int bottom = viewTop + Math.Max(viewRows, 1);
        // The map clears its area to the background before it draws.
        _canvas.Fill(Left, AreaY, AreaWidth, AreaHeight, background);
        // Top row first, so each row below is drawn over it; columns left to right.
        for (int row = 1; row <= 48; row++)
        {
            // Alternate rows shift right by 8 pixels. Which rows shift depends on whether bottom
            // is odd.
            int parity = (bottom + row - 1) % 2;
            for (int column = 1; column <= 17; column++)
            {
                if (CellAt(row, column) == 0) continue;
                // The cell pitch is 16 across and 4 down, so the 12-high tiles overlap the rows
                // above. Column 1 with parity 1 lands at x = 60, and row 48 at y = 196.
                DrawClipped(TileAt(tiles, row, column, parity), 52 + (column - 1) * AreaY + parity * 8, BufferCrop + (row - 1) * 4);
            }
        }
        // Header and clock go last so no cell covers them.
        if (header is not null) _canvas.Draw(header, Left, 0);
        DrawClock(clock);
    }

    /// <summary>The clock face, drawn again once the party has stood over it.</summary>
    public void DrawClock(IndexedImage? clock)
    {
        if (clock is not null) _canvas.Draw(clock, 289, 0);
    }

    readonly byte[] _patch = new byte[PatchWidth * PatchHeight];
    /// <summary>Paint the party over the map, with the cells in front of it drawn again over it.</summary>
    public void DrawParty(OverlandTiles tiles, int firstRow, int x, int y, int direction, int frame, byte background)
    {
        // y + 11 splits into a row of 4 pixels and the foot within it. y = 30 gives row 10, fy 1.
        int fy = (y + 11) % 4, row = (y + 11) / 4;
        int parity = (firstRow + row - 1) % 2;
        // For x = 40 with parity 0, dx is 64, giving column 4 and fx 0.
        int dx = x + (parity != 0 ? 16 : 24);
        int column = dx / 16, fx = dx % 16;
        // Towns above 50 lift as terrain 28.
        int below = CellAt(row, column), belowBase = below > 50 ? 28 : below;
        // A positive lift raises the party. Terrain 20 at fy 1, fx 7 lifts it 6 pixels.
        int lift = Lift(belowBase, fy, fx);
        // The patch starts out in the background colour.
        Array.Fill(_patch, background);
        // The party's sprite for its direction and frame.
        IndexedImage? character = tiles.Party(direction, frame);
        // Each row round the party, its cells pasted into the patch, and the party pasted after the row it is drawn after.
        for (int i = row - 6; i <= row + 3; i++)
        {
            int rowParity = (firstRow + i - 1) % 2, top = rowParity * 8, scanTop = (i - row + 6) * 4;
            for (int c = column - 1; c <= column + 2; c++, top += 16) if (CellAt(i, c) != 0) Patch(TileAt(tiles, i, c, rowParity), top, scanTop);
            // The party's sprite must exist: a null one here throws.
            if (DrawnAfter(row, i, belowBase, fy)) Patch(character!, parity * 8 + fx + 10, fy - lift + 18);
        }
        // Copy the patch round the party onto the page.
        int sourceLeft = (parity + 1) * 8 + fx, sourceTop = fy - lift + 14, destinationLeft = x + 52, destinationTop = y - lift + 5;
        for (int line = 0; line < 21; line++)
        {
            int destinationRow = destinationTop + line;
            // Where the line starts on the page: rows 200 to 204 land on the top row.
            int rowStart = destinationRow switch
            {
                >= 0 and < 200 => destinationRow * 320,
                201 => 1,
                >= 200 and <= 204 => 0,
                _ => -1
            };
            // Rows above the page or past 204 are skipped.
            if (rowStart < 0) continue;
            int patchRow = (sourceTop + line) * PatchWidth + sourceLeft;
            int destination = rowStart + destinationLeft;
            for (int offset = 0; offset < 17; offset++)
            {
                int target = destination + offset;
                // The unsigned compare rejects negative targets and those past the last pixel. A
                // line running past x 319 continues on the next row.
                if ((uint)target < 320 * 200) _canvas[target % 320, target / 320] = _patch[patchRow + offset];
            }
        }
    }

    /// <summary>The map's cell at a row and column, or zero before the map is drawn.</summary>
    int CellAt(int row, int column) => _cells?[row * 19 + column] ?? 0;

    /// <summary>One cell's picture: its terrain's own, and its neighbours' edges where the masks say so, a town's own icon.</summary>
    IndexedImage? TileAt(OverlandTiles tiles, int row, int column, int odd)
    {
        int self = CellAt(row, column);
        if (self >= 50) return tiles.Icon(self);
        // The four neighbours it draws its edges from: up and left, up and right, down and left, down and right.
        int mask = 0;
        // On odd rows the neighbours above and below are this column and the next. On even rows
        // they are the one before and this one.
        if (Continues(self, CellAt(row - 1, column - 1 + odd))) mask |= 1;
        if (Continues(self, CellAt(row - 1, column + odd))) mask |= 2;
        if (Continues(self, CellAt(row + 1, column - 1 + odd))) mask |= 4;
        if (Continues(self, CellAt(row + 1, column + odd))) mask |= 8;
        return tiles.Tile(self, mask);
    }

    /// <summary>Whether a neighbouring cell draws as that cell, edges and all, by the classes' own rules.</summary>
    static bool Continues(int code, int neighbour) => code switch
    {
        >= 4 and <= 7 => neighbour is >= 4 and <= 7,
        24 => neighbour >= 24,
        >= 1 and <= 3 or 25 or 27 => neighbour is >= 1 and <= 3 or 25 or 27,
        _ => neighbour == code
    };

    /// <summary>Copy the map's part of the page onto another canvas.</summary>
    public void CopyTo(Canvas canvas) =>
        canvas.CopyFrom(new SavedScreen(_page.Pixels, _page.Palette, _page.Owners, _page.Texels), Left, 0, AreaWidth, 200);

    /// <summary>Paste a picture into the party's own patch, by the colour key.</summary>
    void Patch(IndexedImage image, int x, int y)
    {
        for (int line = 0; line < image.Height; line++)
        {
            int destination = y + line;
            // Rows outside the patch's 51 are dropped.
            if ((uint)destination >= 51) continue;
            for (int column = 0; column < image.Width; column++)
            {
                int left = x + column;
                byte color = image.Pixels[line * image.Width + column];
                if (color != 0 && (uint)left < 56) _patch[destination * 56 + left] = color;
            }
        }
    }

    void DrawClipped(IndexedImage image, int x, int y)
    {
        for (int line = 0; line < image.Height; line++)
        {
            int destination = y + line;
            // Rows above AreaY are left for the header.
            if (destination < AreaY || destination >= 200) continue;
            for (int column = 0; column < image.Width; column++)
            {
                int left = x + column;
                byte color = image.Pixels[line * image.Width + column];
                // The colour key: colour zero is the picture's own see-through, not ink.
                if (color != 0 && left >= Left && left < 320) _canvas[left, destination] = color;
            }
        }
    }
}
