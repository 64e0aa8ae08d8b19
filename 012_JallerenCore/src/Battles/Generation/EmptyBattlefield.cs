namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The open-field battlefield template - <c>Build_Empty_Level()</c>: a field
/// in the <c>out</c> floor set filling rows and columns 1..20, the party
/// entering from a random side and the encounter's kinds gathered in one
/// group facing it.
/// </summary>
public static class EmptyBattlefield
{
    /// <summary>
    /// Builds the open field; returns <c>1</c>
    /// (<c>Build_Empty_Level(... , 1, sites)</c>).
    /// </summary>
    public static int Build(GenerationState g, int battlefield,
        (int Kind, int Row, int Count)[] specs)
    {
        // Start from a copy of the current floor image when it has the full
        // size, otherwise from a blank image; every cell is then cleared.
        byte[] image = g.Context.Process.FloorImage;
        // Cloning keeps the process's own floor image unchanged; only the cell grid is reset
        // below, and the remaining bytes carry over.
        var level = new BattlefieldLevel(image != null && image.Length == 13308
            ? (byte[])image.Clone()
            : new byte[13308]);
        for (int row = 0; row < 40; row++)
        {
            for (int col = 0; col < 40; col++)
            {
                level[row, col] = BattlefieldCell.Void;
                level.SetFloorByte(row, col, 0);
            }
        }

        int gate = EmptyField(g, level);
        g.Save(level);

        // Each encounter line with a kind and a count is added as a force kind.
        int kindA = SpecKind(g, specs[0]);
        // A line with no kind or no count gives -1 and adds no force kind; its Row is passed to
        // AddKind.
        int kindB = SpecKind(g, specs[1]);
        int kindC = SpecKind(g, specs[2]);
        EmptyGroup(g, gate, (kindA, specs[0].Count), (kindB, specs[1].Count),
            (kindC, specs[2].Count));
        return 1;
    }

    /// <summary>
    /// Lays the 20x20 field, the cell list, the four exits and the party's
    /// start on a random side facing inward; returns that side (0..3).
    /// </summary>
    private static int EmptyField(GenerationState g, BattlefieldLevel level)
    {
        g.Terrain.SetSetName(TileKind.Floor, "out");
        g.Terrain.SetTile(TileKind.Floor, 1, 0);
        level.PartListCount = 0;
        level.Image[9354] = 0;
        level.Image[9355] = 0;
        // The 400 cells fill the list from 9414 to 10213, so the -1 terminator at 10214 follows
        // directly.
        int used = 0;
        for (int row = 1; row <= 20; row++)
        {
            for (int col = 1; col <= 20; col++)
            {
                int word = (row << 8) + col;
                level.Image[9414 + (2 * used)] = (byte)word;
                level.Image[9414 + (2 * used) + 1] = (byte)(word >> 8);
                used++;
                level[row, col] = new BattlefieldCell(0u);
                // The cleared floor byte is 0, so every field cell ends at 16: height 1, low
                // nibble 0.
                level.SetFloorByte(row, col, (byte)(level.FloorByte(row, col) | 16));
            }
        }

        level.Image[10214] = 255;
        level.Image[10215] = 255;
        // Four exits, against the single exit the cave writes.
        level.Image[13094] = 4;
        // The four exits, 10 bytes apart, four words each.
        int[][] exits =
        {
            new[] { 32, 16, 640, 16 },
            new[] { 640, 32, 32, 288 },
            new[] { 32, 320, 640, 16 },
            new[] { 32, 32, 32, 288 }
        };
        for (int i = 0; i < 4; i++)
        {
            for (int j = 0; j < 4; j++)
            {
                // Exit i, word j sits at 13096 + 10i + 2j; exit 2, word 1 is at 13118.
                level.Image[13096 + (10 * i) + (2 * j)] = (byte)exits[i][j];
                level.Image[13096 + (10 * i) + (2 * j) + 1] = (byte)(exits[i][j] >> 8);
            }
        }

        level.PartyRoom = -1;
        // The side is in 0..3.
        int gateSide = g.Roll(4) - 1;
        // The facing is twice the opposite side: side 0 faces 4, side 1 faces 6.
        level.PartyFacing = (byte)(((gateSide ^ 2) & 3) << 1);
        int exitRow, exitCol;
        (exitRow, exitCol) = gateSide switch
        {
            0 => (0, -3),
            1 => (3, 0),
            2 => (0, 3),
            3 => (-3, 0),
            _ => (0, 0)
        };
        // Three rows or columns off the centre (10, 10): side 1 gives (13 << 5, 10 << 4) = (416,
        // 160).
        level.PartyStart = new MapPoint((exitRow + 10) << 5, (exitCol + 10) << 4);
        return gateSide;
    }

    /// <summary>
    /// The encounter's group: placed opposite the party's side, spread 16,
    /// holding every kind that was added with a positive count.
    /// </summary>
    private static void EmptyGroup(GenerationState g, int gateSide,
        params (int Kind, int Count)[] kinds)
    {
        var group = new EnemyGroup();
        (group.X, group.Y) = gateSide switch
        {
            0 => ((short)320, (short)208),
            1 => ((short)224, (short)160),
            2 => ((short)320, (short)112),
            _ => ((short)416, (short)160)
        };

        group.Spread = 16;
        group.Room = 0;
        int slot = 0;
        foreach (var (kind, count) in kinds)
        {
            if (kind >= 0 && kind < 12 && count > 0)
            {
                group.Kinds[slot] = (sbyte)kind;
                group.Counts[slot] = (sbyte)count;
                slot++;
            }
        }

        if (slot > 0)
        {
            g.Forces.Groups[0].Add(group);
        }
    }

    private static int SpecKind(GenerationState g, (int Kind, int Row, int Count) s)
        => s.Kind < 0 || s.Count <= 0 ? -1 : g.Forces.AddKind(0, s.Kind, s.Row);
}
