// Written without the original's data: the rules of its mine layouts are not in the tree, so this is a
// plain generator (random tunnels); MineLevel's doors, piles and chests are left unfilled.
namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The mine generator: one to three levels of tunnels cut through the rock in the cave tile sets.
/// Each level's tunnels are a random walk from its entry, marked in <see cref="MineFlags"/>
/// (bit 1 cut, bit 2 taken) and written through <see cref="MineLevel"/>; a shaft joins the far
/// end of each level to the entry of the next, and the incoming groups wait at the far ends.
/// Mines are persistent.
/// </summary>
internal sealed class MineBuilder
{
    /// <summary>The rock wall slot of the cave sets.</summary>
    private const int Wall = 1;
    private const int Steps = 40;

    private readonly GenerationState _g;
    private readonly MineFlags _flags = new();

    public MineBuilder(GenerationState g) => _g = g;

    /// <summary>
    /// Builds the levels from the three group specs (type, quality, count); returns how many
    /// levels were saved.
    /// </summary>
    public int Build(int battlefield, (int H, int W, int D)[] specs)
    {
        _g.MarkPersistent();
        DragonCaveBattlefield.WriteTileDescription(_g, battlefield);
        int levels = _g.Roll(3);
        var ends = new ((int X, int Y) End, (int X, int Y) Beside)[levels];
        for (int level = 0; level < levels; level++)
        {
            var image = new BattlefieldLevel(new byte[BattlefieldLevel.ImageSize]);
            DragonCaveBattlefield.ClearLevel(image);
            var mine = new MineLevel(image) { Number = level };
            ends[level] = Cut(level, 20, 20);
            int used = 0;
            for (int x = 0; x < BattlefieldLevel.Size; x++)
            for (int y = 0; y < BattlefieldLevel.Size; y++)
            {
                if ((_flags[level, x, y] & 1) == 0) continue;
                // Rock on a side gives a wall there.
                uint north = (_flags[level, x, y - 1] & 1) == 0 ? Wall << 16 : 0u;
                uint south = (_flags[level, x, y + 1] & 1) == 0 ? Wall << 24 : 0u;
                uint west = (_flags[level, x - 1, y] & 1) == 0 ? Wall << 8 : 0u;
                uint east = (_flags[level, x + 1, y] & 1) == 0 ? Wall : 0u;
                mine.SetCell(x, y, north | south | west | east);
                mine.SetFloor(x, y, 16);
                mine.SetPartCell(used++, (x << 8) + y);
            }
            mine.SetPartCell(used, -1);
            if (level == 0)
            {
                var start = MapPoint.CentreOf(20, 20);
                (mine.StartX, mine.StartY) = (start.X, start.Y);
                image.PartyRoom = -1;
            }
            // The shaft down at the far end, and the way back up at the entry.
            // Each arrival is the cut cell beside the exit it comes out of. A level lists its shaft
            // down first, so the way up is exit 1 where a level has both.
            if (level + 1 < levels) Shaft(mine, ends[level].End, level + 1, (21, 20), level + 2 < levels ? 1 : 0);
            if (level > 0) Shaft(mine, (20, 20), level - 1, ends[level - 1].Beside, 0);
            _g.Save(image);
        }

        for (int i = 0; i < specs.Length; i++)
        {
            var (type, quality, count) = specs[i];
            if (type < 0 || count <= 0) continue;
            int level = i % levels;
            int kind = _g.Forces.AddKind(level, type, quality);
            if (kind < 0) continue;
            var spot = MapPoint.CentreOf(ends[level].Beside.X, ends[level].Beside.Y);
            var group = new EnemyGroup { X = (short)spot.X, Y = (short)spot.Y, Spread = 16 };
            group.Kinds[0] = (sbyte)kind;
            group.Counts[0] = (sbyte)count;
            _g.Forces.Groups[level].Add(group);
            _flags.OccupyAround(level, ends[level].Beside.X, ends[level].Beside.Y);
        }
        return levels;
    }

    /// <summary>
    /// Cuts the tunnels of a level from (x, y): <see cref="Steps"/> runs of 2 to 5 cells in a
    /// rolled direction, kept within cells 2..37; the cell east of the entry is always cut. Returns
    /// the cut cell farthest from the entry and the cell the walk reached it from.
    /// </summary>
    private ((int X, int Y) End, (int X, int Y) Beside) Cut(int level, int x, int y)
    {
        var far = (X: x + 1, Y: y);
        var beside = (X: x, Y: y);
        _flags.Or(level, x, y, 1);
        _flags.Or(level, x + 1, y, 1);
        for (int step = 0; step < Steps; step++)
        {
            int direction = _g.Roll(4) - 1, length = _g.Roll(4) + 1;
            (int dx, int dy) = direction switch { 0 => (0, -1), 1 => (1, 0), 2 => (0, 1), _ => (-1, 0) };
            for (int n = 0; n < length && x + dx is >= 2 and <= 37 && y + dy is >= 2 and <= 37; n++)
            {
                x += dx;
                y += dy;
                _flags.Or(level, x, y, 1);
                if (Math.Abs(x - 20) + Math.Abs(y - 20) > Math.Abs(far.X - 20) + Math.Abs(far.Y - 20))
                    (far, beside) = ((x, y), (x - dx, y - dy));
            }
        }
        return (far, beside);
    }

    /// <summary>Adds an exit on the cell <paramref name="at"/> to <paramref name="target"/>, arriving beside <paramref name="arrival"/>.</summary>
    private void Shaft(MineLevel mine, (int X, int Y) at, int target, (int X, int Y) arrival, int targetExit)
    {
        var exit = mine.Exit(mine.ExitCount++);
        exit.X = at.X << 5;
        exit.Y = at.Y << 4;
        exit.Width = BattlefieldLevel.CellWidth;
        exit.Height = BattlefieldLevel.CellHeight;
        exit.TargetLevel = target;
        exit.ArrivalRoom = -1;
        var point = MapPoint.CentreOf(arrival.X, arrival.Y);
        (exit.ArrivalX, exit.ArrivalY) = (point.X, point.Y);
        exit.Facing = 4;
        exit.TargetExit = targetExit;
        _flags.OccupyAround(target, arrival.X, arrival.Y);
    }
}
