using System.Collections.Generic;
using System.Linq;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The dragon-cave battlefield template - <c>Build_Drag_Cav_Level()</c>:
/// a 13308-byte level image, its own <c>cavedrag</c> tile vocabulary, a fixed
/// cave layout and the encounter's monster group placed inside it.
/// </summary>
public static class DragonCaveBattlefield
{
    private const int Dragon = 96, FireBeast = 100, Pack = 101;
    private const int DragonType = 63, DragonTypeToo = 67;

    /// <summary>
    /// Builds the level, the description, the kind vocabulary, the encounter
    /// and the entry point; returns <c>1</c> (<c>Build_Drag_Cav_Level</c>).
    /// </summary>
    public static int Build(GenerationState g, int battlefield,
        (int Kind, int Row, int Count)[] specs)
    {
        // Only the first three encounter lines are checked; a dragon type among them turns any
        // battlefield into the dragon cave. Kinds other than the three constants still get the
        // cave but no monsters.
        int kind = specs.Take(3).Any(s => s.Kind is DragonType or DragonTypeToo)
            ? Dragon
            : battlefield;
        var level = new BattlefieldLevel(new byte[13308]);
        // PlaceCell writes only void cells, so the grid must be cleared before LayCells or no cell
        // would be laid.
        ClearLevel(level);
        WriteTileDescription(g, kind);
        LayCells(g, level, kind);
        g.Save(level);
        PlaceMonsters(g, kind, specs);
        return 1;
    }

    /// <summary>
    /// <c>Clear_Level()</c>: a blank image - counts zeroed, exits reset to
    /// <c>-2</c>, every cell void with floor byte 0.
    /// </summary>
    internal static void ClearLevel(BattlefieldLevel level)
    {
        level.LevelNumber = 0;
        level.DoorCount = 0;
        level.ObjectCount = 0;
        level.PartListCount = 0;
        level.ExitCount = 0;
        level.Image[12300] = 0;
        level.Image[13094] = 0;
        level.ExitCards = new LevelExitCards(-2, -2, -2, -2, -2);
        level.Image[13256] = 0;
        for (int row = 0; row < 40; row++)
        {
            for (int col = 0; col < 40; col++)
            {
                level[row, col] = BattlefieldCell.Void;
                level.SetFloorByte(row, col, 0);
            }
        }
    }

    /// <summary>
    /// <c>Build_Drag_Cav_Level</c>'s description block: the <c>cavedrag</c>
    /// sets in order. Furniture slots 7..10 take tiles 10, 12, 11, 13 for the
    /// dragon and 30, 32, 31, 33 otherwise.
    /// </summary>
    internal static void WriteTileDescription(GenerationState g, int kind)
    {
        var d = g.Terrain;
        d.BackgroundPalette = 5;
        d.SetSetName(TileKind.Floor, "cavedrag");
        SetTiles(d, TileKind.Floor, 1, 0, 1, 2, 3, 4, 5, 6, 7, 8);
        d.SetSetName(TileKind.FloorDecoration, "cavedrag");
        d.SetAnimatedBelow(TileKind.FloorDecoration, 1);
        SetTiles(d, TileKind.FloorDecoration, 1, 8, 9, 10, 11);
        d.SetSetName(TileKind.NorthWall, "cavedrag");
        SetTiles(d, TileKind.NorthWall, 1, 0, 1);
        d.SetSetName(TileKind.WestWall, "cavedrag");
        d.SetTile(TileKind.WestWall, 1, 0);
        d.SetSetName(TileKind.Furniture, "cavedrag");
        SetTiles(d, TileKind.Furniture, 1, 0, 1, 2, 3, 4);
        d.SetAnimatedBelow(TileKind.Furniture, 5);
        d.SetTile(TileKind.Furniture, 6, 5);
        if (kind == Dragon)
        {
            SetTiles(d, TileKind.Furniture, 7, 10, 12, 11, 13);
        }
        else
        {
            SetTiles(d, TileKind.Furniture, 7, 30, 32, 31, 33);
        }

        SetTiles(d, TileKind.Furniture, 11, 20, 22);
    }

    private static void SetTiles(TerrainDescription d, TileKind kind, int first, params int[] tiles)
    {
        for (int i = 0; i < tiles.Length; i++)
        {
            d.SetTile(kind, first + i, tiles[i]);
        }
    }

    /// <summary>
    /// The cave's cells: one placement per cell of the fixed part (the cell
    /// at row 5, column 5 carries furniture 6 only for fire beasts), then the
    /// checkered rows 8..13, the cell list, the party start and the single
    /// exit.
    /// </summary>
    private static void LayCells(GenerationState g, BattlefieldLevel level, int kind)
    {
        var used = new List<int>();
        P(3, 4, 7, 0, 9);
        P(3, 5, 5, 0, 10);
        P(3, 6, 7, 0, 7);
        P(3, 7, 8, 0);
        P(4, 4, 5, 0, 1, 1);
        P(4, 5, 7, 0, 8);
        P(4, 6, 6, 0, 1);
        P(4, 7, 7, 0, 2);
        P(5, 4, 1, 1, 11, 1);
        P(5, 5, 1, 1, kind == FireBeast ? 6 : 0);
        P(5, 6, 2, 0);
        P(5, 7, 2, 3);
        P(5, 8, 7, 0, 3);
        P(6, 4, 1, 0, 5, 1);
        P(6, 5, 2, 0);
        P(6, 6, 2, 0);
        P(6, 7, 1, 0);
        P(6, 8, 7, 0, 2);
        P(7, 4, 2, 2, 0, 1);
        P(7, 5, 2, 4);
        P(7, 6, 2, 2);
        P(7, 7, 1, 2);
        P(7, 8, 1, 2, 0, 0, 1);
        // These three cells fall inside the checkered rows; because PlaceCell skips filled cells,
        // their values survive the loop below.
        P(9, 7, 3, 0, 12);
        P(13, 8, 3, 0, 12, 0, 1, 1);
        P(13, 5, 9, 0, 0, 2, 0, 1);
        // Rows 8..13 checkered: height 3 or 4 by the square's parity, the low
        // nibble from one percentage roll; the first column gets a north edge,
        // column 8 a south edge, and row 13 (and row 9's first cell) an east edge.
        for (int row = 8; row <= 13; row++)
        {
            // Rows 8 and 9 start at column 4, rows 10 to 13 at column 5.
            int first = row < 10 ? 4 : 5;
            for (int col = first; col <= 8; col++)
            {
                // The roll is taken even for a preset cell, so the roll sequence is the same
                // whichever cells were already placed.
                int roll = g.Roll(100);
                int colour = 0, shade = 0;
                if ((row + col) % 2 == 0)
                {
                    colour = 3;
                    // Example: a roll of 20 gives shade 4 on an even square but shade 3 on an odd
                    // one.
                    shade = roll <= 15 ? 3 : roll <= 30 ? 4 : 0;
                }
                else
                {
                    colour = 4;
                    shade = roll <= 60 ? 3 : roll <= 75 ? 4 : 0;
                }

                int south = col == 8 ? 1 : 0;
                int east = row == 13 || (row == 9 && col == first) ? 1 : 0;
                PlaceCell(g, level, used, row, col, colour, shade, 0,
                    col == first ? 1 : 0, south, east, 0);
            }
        }

        // The terminator slot, then the list of placed cells ended by -1.
        level.Image[9354] = 0;
        level.Image[9355] = 0;
        for (int i = 0; i < used.Count; i++)
        {
            // Each entry is a little-endian word, (row << 8) + col, in placement order: row 5,
            // column 7 is 1287, bytes 7 then 5.
            PutWord(level, 9414 + 2 * i, used[i]);
        }

        // -1 is stored as the bytes 255, 255.
        PutWord(level, 9414 + (2 * used.Count), -1);

        // Party start (368, 104) facing 6, then the single exit block.
        level.PartyStart = new MapPoint(368, 104);
        level.PartyFacing = 6;
        level.PartyRoom = -1;
        // The count of exit blocks: one here, four on the open field.
        level.Image[13094] = 1;
        PutWord(level, 13096, 416);
        PutWord(level, 13100, 32);
        PutWord(level, 13098, 80);
        PutWord(level, 13102, 16);

        void P(int row, int col, int height, int heightLow,
            int furniture = 0, int north = 0, int south = 0, int east = 0)
            => PlaceCell(g, level, used, row, col, height, heightLow,
                furniture, north, south, east, 0);
    }

    /// <summary>
    /// <c>FS_to_level()</c>: when the cell is still void, write its pattern -
    /// tiling from one <c>Random(4)</c>, edges and furniture from the caller -
    /// and its floor byte (height in the high nibble, low nibble from the
    /// caller), and record <c>(row << 8) + col</c>.
    /// </summary>
    private static void PlaceCell(GenerationState g, BattlefieldLevel level, List<int> used,
        int row, int col, int height, int heightLow, int furniture,
        int north, int south, int east, int west)
    {
        if (!level[row, col].IsVoid)
        {
            return;
        }

        // Bits 28-29 take this tiling, 24-27 south, 16-19 north, 8-11 west, 4-7 furniture, 0-3
        // east. Example: tiling 2, south 1, furniture 9 gives 0x21000090.
        int tiling = g.Roll(4) - 1;
        uint pattern = (uint)(((tiling & 3) << 4 | south & 0xF) << 24
            | (west & 0xF) << 8 | (furniture & 0xF) << 4
            | (north & 0xF) << 16 | (east & 0xF));
        level[row, col] = new BattlefieldCell(pattern);
        // Height and low nibble must each stay within 0..15 or they overlap; height 7 with low 0
        // gives 112.
        level.SetFloorByte(row, col, (byte)(height << 4 | heightLow));
        // Recorded only when the cell was written, so no cell enters the list twice.
        used.Add((row << 8) + col);
    }

    private static void PutWord(BattlefieldLevel level, int at, int value)
    {
        level.Image[at] = (byte)value;
        level.Image[at + 1] = (byte)(value >> 8);
    }

    /// <summary>
    /// <c>Build_Drag_Cav_Level</c>'s monster block: a single dragon, or
    /// 1d3 + lore/3 + 3 fire beasts, or a pack of three lines with rolled
    /// counts. Any other kind adds no group. The group stands at the cave's
    /// gate row.
    /// </summary>
    private static void PlaceMonsters(GenerationState g, int kind,
        (int Kind, int Row, int Count)[] specs)
    {
        int line10 = -1, line11 = -1, line12 = -1;
        // The encounter's own counts, replaced by the cases below.
        int c10 = specs[0].Count, c11 = specs[1].Count, c12 = specs[2].Count;
        switch (kind)
        {
            case Dragon:
                line10 = g.Forces.AddKind(0, DragonType, 1);
                c10 = 1;
                break;
            case FireBeast:
                line10 = g.Forces.AddKind(0, 47, 1);
                // Example: a roll of 2 and lore level 7 give 2 + 2 + 3 = 7 fire beasts.
                c10 = g.Roll(3) + (g.Context.LoreLevel() / 3) + 3;
                break;
            case Pack:
                line10 = g.Forces.AddKind(0, 39, 1);
                line11 = g.Forces.AddKind(0, 41, 2);
                line12 = g.Forces.AddKind(0, 41, g.Context.LoreLevel() < 5 ? 1 : 3);
                c10 = g.Roll(2) + 2;
                c11 = g.Roll(2) + 1;
                c12 = g.Roll(2);
                break;
        }

        int gateRow = kind == Dragon ? 5 : 6;
        var group = new EnemyGroup
        {
            X = (short)((gateRow << 5) + (kind == Dragon ? 24 : 16)),
            Y = (short)((gateRow << 4) + (kind == Dragon ? 15 : 8)),
            Room = -1,
            // The dragon stands alone: spread 0, every other group 16.
            Spread = (short)(kind == Dragon ? 0 : 16),
            HasReinforcements = 0
        };
        int slot = 0;
        foreach (var (groupLine, count) in new[] { (line10, c10), (line11, c11), (line12, c12) })
        {
            // Lines outside 0..11 or with no count are skipped, so the filled slots stay packed
            // from 0.
            if (groupLine >= 0 && groupLine < 12 && count > 0)
            {
                group.Kinds[slot] = (sbyte)groupLine;
                group.Counts[slot] = (sbyte)count;
                slot++;
            }
        }

        // An empty group is never added.
        if (slot > 0)
        {
            g.Forces.Groups[0].Add(group);
        }
    }
}
