// Written without the original's data: the rules of its castle layouts are not in the tree, so this is a
// plain generator of rooms, walls and stairs.
namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The castle generator: plans one to three floors of rooms in <see cref="CastleWork"/> (room
/// boxes, links, cell walls and kinds, stairs), then writes each floor as a level in the keep
/// tile sets, with stairs as level exits and the incoming groups posted in the rooms. Castles are
/// persistent, like the fortress.
/// </summary>
internal sealed class CastleGenerator
{
    /// <summary>The wall slot of the keep sets (north and west wall slot 11).</summary>
    private const int Wall = 11;
    private const int North = 1, East = 2, South = 4, West = 8;

    private readonly GenerationState _g;
    private readonly CastleWork _work = new();
    private readonly int[] _rooms = new int[CastleWork.Levels];
    private int _levels;

    public CastleGenerator(GenerationState g) => _g = g;

    /// <summary>
    /// Lays out every floor: a grid of 2 or 3 by 2 or 3 rooms filling cells 2..37, each room
    /// linked to its left or upper neighbour (so all are reachable) and to the others by chance,
    /// and one stair between each floor and the next. Returns the number of floors.
    /// </summary>
    public int Plan(int battlefield)
    {
        _g.MarkPersistent();
        _work.Clear();
        _levels = _g.Roll(3);
        for (int level = 0; level < _levels; level++)
        {
            int columns = _g.Roll(2) + 1, rows = _g.Roll(2) + 1;
            int width = 36 / columns, height = 36 / rows;
            for (int r = 0; r < rows; r++)
            for (int c = 0; c < columns; c++)
            {
                int room = r * columns + c;
                int x0 = 2 + c * width, y0 = 2 + r * height;
                int x1 = c == columns - 1 ? 37 : x0 + width - 1, y1 = r == rows - 1 ? 37 : y0 + height - 1;
                _work.SetRoom(level, room, 0, x0);
                _work.SetRoom(level, room, 1, y0);
                _work.SetRoom(level, room, 2, x1);
                _work.SetRoom(level, room, 3, y1);
                _work.SetRoomKind(level, room, 1);
                for (int x = x0; x <= x1; x++)
                for (int y = y0; y <= y1; y++)
                {
                    int cell = Cell(level, x, y);
                    _work.SetKind(cell, room + 1);
                    _work.SetWalls(cell, (y == y0 ? North : 0) | (x == x1 ? East : 0)
                        | (y == y1 ? South : 0) | (x == x0 ? West : 0));
                }
                // Left or upper neighbour first, at random where both exist.
                bool left = c > 0 && (r == 0 || _g.Roll(2) == 1);
                if (left || r > 0) Join(level, room, left ? room - 1 : room - columns, left);
                if (c > 0 && !left && _g.Roll(3) == 1) Join(level, room, room - 1, true);
                if (r > 0 && left && _g.Roll(3) == 1) Join(level, room, room - columns, false);
            }
            _rooms[level] = rows * columns;
        }
        // Stair s of floor L leads up to floor L + 1, and stair 1 of L + 1 leads back down.
        for (int level = 0; level + 1 < _levels; level++)
        {
            int from = _g.Roll(_rooms[level]) - 1, to = _g.Roll(_rooms[level + 1]) - 1;
            Stair(level, 0, from, level + 1);
            Stair(level + 1, 1, to, level);
        }
        return _levels;
    }

    /// <summary>
    /// Writes the planned floors as levels, posts the groups (group i on floor i modulo the
    /// floors, in the room farthest from the start) and returns the start floor, 0.
    /// </summary>
    public int BuildLevels(int battlefield, GroupSpec[] groups)
    {
        CityBattlefield.WriteTileDescription(_g, 8);
        for (int level = 0; level < _levels; level++)
        {
            var image = new BattlefieldLevel(new byte[BattlefieldLevel.ImageSize]);
            DragonCaveBattlefield.ClearLevel(image);
            image.LevelNumber = level;
            var mine = new MineLevel(image);
            int used = 0;
            for (int x = 0; x < BattlefieldLevel.Size; x++)
            for (int y = 0; y < BattlefieldLevel.Size; y++)
            {
                int cell = Cell(level, x, y);
                if (_work.Kind(cell) == 0) continue;
                int walls = _work.Walls(cell);
                image[x, y] = new BattlefieldCell((uint)(((walls & North) != 0 ? Wall << 16 : 0)
                    | ((walls & South) != 0 ? Wall << 24 : 0) | ((walls & West) != 0 ? Wall << 8 : 0)
                    | ((walls & East) != 0 ? Wall : 0)));
                // Floor tile slot 1, as the open field lays it.
                image.SetFloorByte(x, y, 16);
                mine.SetPartCell(used++, (x << 8) + y);
            }
            mine.SetPartCell(used, -1);
            for (int s = 0; s < CastleWork.MaxStairs; s++)
            {
                int target = _work.StairWord(level, s, 3);
                if (_work.StairWord(level, s, 4) == 0) continue;
                // The arrival is the cell beside the target floor's stair back.
                int back = target > level ? 1 : 0;
                var exit = mine.Exit(mine.ExitCount++);
                exit.X = _work.StairWord(level, s, 1) << 5;
                exit.Y = _work.StairWord(level, s, 2) << 4;
                exit.Width = BattlefieldLevel.CellWidth;
                exit.Height = BattlefieldLevel.CellHeight;
                exit.TargetLevel = target;
                exit.ArrivalRoom = _work.StairWord(target, back, 0);
                var arrival = MapPoint.CentreOf(_work.StairWord(target, back, 1) + 1, _work.StairWord(target, back, 2));
                (exit.ArrivalX, exit.ArrivalY) = (arrival.X, arrival.Y);
                exit.Facing = 2;
                // The target floor lists its stair up first, when it has one.
                exit.TargetExit = back == 1 && target + 1 < _levels ? 1 : 0;
            }
            if (level == 0)
            {
                image.PartyStart = Centre(0, 0);
                image.PartyFacing = 4;
                image.PartyRoom = 0;
            }
            _g.Save(image);
        }

        for (int i = 0; i < groups.Length; i++)
        {
            var spec = groups[i];
            if (spec.Type < 0 || spec.Count <= 0) continue;
            int level = i % _levels;
            int kind = _g.Forces.AddKind(level, spec.Type, spec.Quality);
            if (kind < 0) continue;
            int room = _rooms[level] - 1 - i / _levels % _rooms[level];
            var spot = Centre(level, room);
            var group = new EnemyGroup { X = (short)spot.X, Y = (short)spot.Y, Spread = 16, Room = (sbyte)room };
            group.Kinds[0] = (sbyte)kind;
            group.Counts[0] = (sbyte)spec.Count;
            _g.Forces.Groups[level].Add(group);
        }
        return 0;
    }

    /// <summary>Links two rooms and opens a doorway in the middle of their shared wall.</summary>
    private void Join(int level, int room, int other, bool sideways)
    {
        _work.SetLink(level, room, other, 1);
        _work.SetLink(level, other, room, 1);
        int x0 = _work.Room(level, room, 0), y0 = _work.Room(level, room, 1);
        int x1 = _work.Room(level, room, 2), y1 = _work.Room(level, room, 3);
        if (sideways)
        {
            // The doorway cell is on this room's west side and the neighbour's east side.
            int y = (y0 + y1) / 2;
            _work.SetWalls(Cell(level, x0, y), _work.Walls(Cell(level, x0, y)) & ~West);
            _work.SetWalls(Cell(level, x0 - 1, y), _work.Walls(Cell(level, x0 - 1, y)) & ~East);
        }
        else
        {
            int x = (x0 + x1) / 2;
            _work.SetWalls(Cell(level, x, y0), _work.Walls(Cell(level, x, y0)) & ~North);
            _work.SetWalls(Cell(level, x, y0 - 1), _work.Walls(Cell(level, x, y0 - 1)) & ~South);
        }
    }

    /// <summary>Places stair <paramref name="stair"/> of a floor in the middle of a room.</summary>
    private void Stair(int level, int stair, int room, int target)
    {
        var centre = Centre(level, room);
        _work.SetStairWord(level, stair, 0, room);
        _work.SetStairWord(level, stair, 1, centre.Column);
        _work.SetStairWord(level, stair, 2, centre.Row);
        _work.SetStairWord(level, stair, 3, target);
        _work.SetStairWord(level, stair, 4, 1);
        _work.SetStairState(level, room, 1);
    }

    private MapPoint Centre(int level, int room) => MapPoint.CentreOf(
        (_work.Room(level, room, 0) + _work.Room(level, room, 2)) / 2,
        (_work.Room(level, room, 1) + _work.Room(level, room, 3)) / 2);

    private static int Cell(int level, int x, int y) => level * CastleWork.Cells * CastleWork.Cells + x * CastleWork.Cells + y;
}
