/*
 * Plans a combatant's route over a BattleMap as direction bytes ended with 255. Find sets the
 * map's collision flags, checks the destination, runs Track, copies the winning tracker's steps
 * and waypoints into Path, drops waypoints where the direction does not change, and lets Shortcuts
 * re-track between waypoints to swap in shorter runs. HitTarget reads the map's record of the
 * collision check just made, so it must follow a Collides call. Track, StraightStep, Moved and
 * Finish share per-tracker arrays that every Track call restarts, including the calls made by
 * Shortcuts and TrackLength. GiveTo packs a finished path into a combatant's nibble format.
 */
using System;
using System.Linq;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// Finds a route for one combatant. Up to ten trackers walk towards the goal, splitting in two
/// where they meet a wall so that one follows it on each side; the first to arrive wins, and its
/// path is then shortened between its waypoints.
/// </summary>
public sealed class PathFinder
{
    /// <summary>
    /// Bounds the rounds Track runs, so a winning track has at most MaxSteps - 1 moves plus the 255
    /// Finish writes, which fits Path's MaxSteps bytes.
    /// </summary>
    public const int MaxSteps = 250;
    /// <summary>
    /// A tracker is ended once it holds this many waypoints; the arrays have three slots more, so
    /// the count of MaxWaypoints + 2 that LoopCheck sets and the closing entry Finish adds stay
    /// inside them.
    /// </summary>
    public const int MaxWaypoints = 40;

    /// <summary>
    /// Slots for trackers; a split needs a free one, and when none is left the split is dropped.
    /// </summary>
    private const int Trackers = 10;

    private readonly BattleMap _map;

    /// <summary>
    /// _goal is where the running Track call heads; _length, _winner and _end hold what Finish
    /// recorded, and Shortcuts reads them after each Track call.
    /// </summary>
    private MapPoint _goal;
    private int _who;
    private int _length;
    private int _winner;
    private MapPoint _end;

    /// <summary>
    /// Tracker mode: 0 is a free or ended slot, 1 heads straight for the goal, 2 follows a wall,
    /// and 128 added means split off this round and held back until the next.
    /// </summary>
    private readonly int[] _state = new int[Trackers];
    private readonly MapPoint[] _position = new MapPoint[Trackers];
    private readonly MapPoint[] _previous = new MapPoint[Trackers];
    /// <summary>
    /// 0 for the tracker that met the wall, 1 for the one split off; it picks the column of TurnTo
    /// and TurnAway, and LoopCheck only compares waypoints of the same side.
    /// </summary>
    private readonly int[] _side = new int[Trackers];
    /// <summary>
    /// Net turning while following a wall: a TurnTo step adds 1, TurnAway subtracts 1, a reverse
    /// subtracts 2. At 1 or more the tracker tries its goal heading again; at 7 either way Moved
    /// ends it.
    /// </summary>
    private readonly int[] _balance = new int[Trackers];

    /// <summary>
    /// One direction byte per step, indexed by round, so step n of a live tracker was made in round
    /// n.
    /// </summary>
    private readonly byte[][] _steps = Enumerable.Range(0, Trackers)
        .Select(_ => new byte[MaxSteps + 1]).ToArray();

    /// <summary>
    /// Step index just before each change of direction, which Shortcuts compares with the lengths
    /// of its re-tracked runs.
    /// </summary>
    private readonly int[][] _waypointStep = Enumerable.Range(0, Trackers)
        .Select(_ => new int[MaxWaypoints + 3]).ToArray();

    private readonly int[][] _waypointSide = Enumerable.Range(0, Trackers)
        .Select(_ => new int[MaxWaypoints + 3]).ToArray();

    private readonly MapPoint[][] _waypoint = Enumerable.Range(0, Trackers)
        .Select(_ => new MapPoint[MaxWaypoints + 3]).ToArray();

    private readonly int[] _waypoints = new int[Trackers];

    /// <summary>
    /// Index of the first waypoint a tracker took itself; a split copy inherits its parent's
    /// waypoints, and LoopCheck starts here so those are not matched against the parent's identical
    /// ones.
    /// </summary>
    private readonly int[] _firstWaypoint = new int[Trackers];

    /// <summary>The route found by the last call, one direction a step, ended with 255.</summary>
    public byte[] Path { get; } = new byte[MaxSteps];

    public int PathLength { get; private set; }

    public int WaypointCount { get; private set; }

    /// <summary>
    /// The winning tracker's waypoints, copied out so that the Track calls in Shortcuts cannot
    /// overwrite them.
    /// </summary>
    private readonly int[] _pathWaypointStep = new int[MaxWaypoints + 3];
    private readonly MapPoint[] _pathWaypoint = new MapPoint[MaxWaypoints + 3];

    /// <summary>
    /// Combatant index whose hit counts as arriving through HitTarget; -1 means none.
    /// </summary>
    private int _target = -1;
    /// <summary>
    /// Per-direction offsets from the caller; Moved accepts only directions 0 to 9, so ten entries
    /// cover every step a tracker takes.
    /// </summary>
    private sbyte[] _stepX = new sbyte[10];
    private sbyte[] _stepY = new sbyte[10];

    /// <summary>
    /// Arrival margins AtGoal uses once a tracker has crossed the goal's row or column; called with
    /// the tracker index.
    /// </summary>
    private Func<int, int> _halfWidth = _ => 5;
    private Func<int, int> _halfHeight = _ => 2;

    public PathFinder(BattleMap map)
    {
        _map = map;
    }

    /// <summary>
    /// Returns whether a route from the combatant's position to its Destination was stored in Path.
    /// It fails without tracking when the target is on another floor or the destination is blocked
    /// by anything but the target, leaving PathLength at 9999. When a tracker arrives in round 0,
    /// Path is just 255 with PathLength 1.
    /// </summary>
    public bool Find(
        Battle battle,
        int who,
        sbyte[] stepX,
        sbyte[] stepY,
        Action<bool>? openDoors = null,
        Action? tracked = null)
    {
        Combatant me = battle[who];

        _who = who;
        _stepX = stepX;
        _stepY = stepY;
        PathLength = 9999;

        _target = me.Target;

        if (_target != -1 && battle[_target].Floor != me.Floor)
        {
            return false;
        }

        // Both flags hold for the whole search; the outer finally clears them however the method
        // leaves.
        _map.StrictWalls = true;
        _map.Searching = true;
        _map.SearchTarget = _target;

        try
        {
            Blocking reaches = _map.Collides(who, me.Destination.X, me.Destination.Y);

            // Searching is on only for the destination check; the tracking below runs with it off
            // while StrictWalls stays on.
            _map.Searching = false;

            // Combatants 5 and up get openDoors calls: true before tracking, false in the inner
            // finally and on the blocked-destination return.
            bool player = who >= 5;

            if (!reaches.IsFree && !HitTarget())
            {
                if (player)
                {
                    openDoors?.Invoke(false);
                }

                return false;
            }

            if (player)
            {
                openDoors?.Invoke(true);
            }

            try
            {
                bool found = Track(
                    new MapPoint(me.Position.X, me.Position.Y),
                    me.Destination,
                    me.Facing);

                // _length stays 0 both when no tracker arrived and when one arrived in round 0, so
                // found tells the two apart.
                if (_length == 0)
                {
                    PathLength = 1;
                    Path[0] = 0xff;

                    return found;
                }

                if (!found)
                {
                    return false;
                }

                // Copies _length moves plus the 255 Finish wrote after them.
                Array.Copy(_steps[_winner], Path, _length + 1);

                PathLength = _length;
                WaypointCount = _waypoints[_winner];

                for (int k = 0; k < WaypointCount; k++)
                {
                    _pathWaypointStep[k] = _waypointStep[_winner][k];
                    _pathWaypoint[k] = _waypoint[_winner][k];
                }

                // Must run before Shortcuts, which takes WaypointCount and _pathWaypoint as the
                // points to re-track between.
                DropStraightWaypoints();

                // The last moment LastTrack still returns the winning track, since Shortcuts
                // reruns Track and overwrites the buffers and _winner.
                tracked?.Invoke();

                // A failed re-track between waypoints fails the whole search, though a route was
                // already found.
                if (!Shortcuts(new MapPoint(me.Position.X, me.Position.Y)))
                {
                    return false;
                }

                // Shortcuts may have replaced Path, so the length is found again from the first
                // 255 among its first MaxSteps - 1 bytes, and the last byte is forced to 255
                // either way.
                int end = Array.IndexOf(Path, (byte)0xff, 0, MaxSteps - 1);

                PathLength = end < 0 ? MaxSteps - 1 : end;
                Path[MaxSteps - 1] = 0xff;

                return true;
            }
            finally
            {
                if (player)
                {
                    openDoors?.Invoke(false);
                }
            }
        }
        finally
        {
            _map.StrictWalls = false;
            _map.Searching = false;
        }
    }

    /// <summary>
    /// The tracker that won in the last call, before it gets shortened and copied into
    /// <see cref="Path"/> - which is what the waypoints of that same tracker describe.
    /// </summary>
    public ReadOnlySpan<byte> LastTrack => _steps[_winner];

    /// <summary>The point of the path one of a combatant's waypoints was taken at - for drawing the ring of arrows.</summary>
    public MapPoint Waypoint(int k) => _pathWaypoint[k];

    /// <summary>Runs the trackers only, without changing anyone's path - for planning their retreat.</summary>
    public int TrackLength(int who, int target, MapPoint from, MapPoint goal, int facing, sbyte[] stepX, sbyte[] stepY)
    {
        // Path is left untouched, but the tracker buffers and _winner change, and the map's
        // StrictWalls and Searching flags are used as the caller left them.
        _who = who;
        _target = target;
        _stepX = stepX;
        _stepY = stepY;

        return !Track(from, goal, facing) ? -1 : _length;
    }

    /// <summary>
    /// Waypoints are stamped at the step before a mode or direction change, yet the stored
    /// directions on either side can match, as when a wall-following step keeps the heading; such
    /// entries are removed by shifting later ones down. The last waypoint, Finish's end point, is
    /// never removed.
    /// </summary>
    private void DropStraightWaypoints()
    {
        for (int k = 0; k < WaypointCount - 1; k++)
        {
            int into = _pathWaypointStep[k];

            if (into + 1 < MaxSteps &&
                into >= 0 &&
                Path[into + 1] == Path[into])
            {
                for (int j = k; j < WaypointCount - 1; j++)
                {
                    _pathWaypointStep[j] = _pathWaypointStep[j + 1];
                    _pathWaypoint[j] = _pathWaypoint[j + 1];
                }

                WaypointCount--;
            }
        }
    }

    /// <summary>
    /// Only means something directly after a Collides call; an index outside 0 to 12 counts as no
    /// hit.
    /// </summary>
    private bool HitTarget()
    {
        int t = _target;

        return t is >= 0 and < 13 && _map.LastParts[_target] != HitPart.Nowhere;
    }

    /// <summary>
    /// Blocked by anything the map reports, the target included, which is why each blocked test is
    /// followed by HitTarget.
    /// </summary>
    private bool Collides(MapPoint p) => !_map.Collides(_who, p.X, p.Y).IsFree;

    private MapPoint StepFrom(MapPoint p, int direction) =>
        new(p.X + _stepX[direction], p.Y + _stepY[direction]);

    /// <summary>
    /// Walks the trackers towards <paramref name="goal"/> for at most <see cref="MaxSteps"/> steps.
    /// One that meets a wall follows it and splits off a second to follow it on the other side. A
    /// tracker stops when it comes back near a waypoint already taken, when it runs out of
    /// waypoints or when it gets too far out of balance; the first to reach the goal wins.
    /// </summary>
    private bool Track(MapPoint start, MapPoint goal, int facing)
    {
        _goal = goal;
        _length = 0;

        Array.Clear(_waypoints);
        Array.Clear(_state);

        _state[0] = 1;
        _position[0] = start;
        _previous[0] = start;
        _firstWaypoint[0] = 0;

        bool found = false;

        // Each round moves every live tracker one step in slot order; the first to arrive returns
        // at once, so a lower slot wins a tie within a round.
        for (int step = 0; step < MaxSteps; step++)
        {
            for (int k = 0; k < Trackers; k++)
            {
                if (_state[k] == 0)
                {
                    continue;
                }

                if ((_state[k] & 128) != 0)
                {
                    // Split off later in this round; it starts moving in the next one.
                    _state[k] &= 127;

                    continue;
                }

                MapPoint d = new(_goal.X - _position[k].X, _goal.Y - _position[k].Y);

                // fan is four times |dy| / |dx|, or 20 when dx is 0, and the column grows with
                // steepness; the quadrant comes from the signs. For dx = 10 and dy = -3, fan is 12
                // / 10 = 1, column 1, quadrant 0, so Heading[0, 1] gives 8.
                int fan = d.X == 0 ? 5 * 4 : Math.Abs(d.Y) * 4 / Math.Abs(d.X);
                int column = fan == 0 ? 0 : fan <= 2 ? 1 : fan <= 6 ? 2 : 3;
                int quadrant = d.X >= 0 && d.Y < 0 ? 0 : d.X >= 0 ? 1 : d.Y >= 0 ? 2 : 3;

                int head = Heading[quadrant, column];

                if (_state[k] == 1)
                {
                    if (StraightStep(k, head, step) == 1)
                    {
                        return true;
                    }

                    continue;
                }

                if (AtGoal(k))
                {
                    return Finish(k, step);
                }

                // The turn tables are indexed by last round's direction; a direction with no entry
                // yields 99, which ends the tracker in Moved.
                int coming = step > 0 ? _steps[k][step - 1] : 0;
                int side = _side[k];

                int next;
                MapPoint moved;

                // With balance 1 or more, a free goal heading puts the tracker back into mode 1.
                if (_balance[k] >= 1)
                {
                    next = head;
                    moved = StepFrom(_position[k], next);

                    if (!Collides(moved))
                    {
                        _state[k] = 1;

                        Moved(k, step, next, coming, moved);

                        continue;
                    }

                    if (HitTarget())
                    {
                        return Finish(k, step);
                    }
                }

                if (_balance[k] < 1)
                {
                    next = Table(TurnTo, coming, side);
                    moved = StepFrom(_position[k], next);

                    if (!Collides(moved))
                    {
                        _balance[k]++;

                        Moved(k, step, next, coming, moved);

                        continue;
                    }

                    if (HitTarget())
                    {
                        return Finish(k, step);
                    }
                }

                // Then straight on, then TurnAway, last a reverse; each blocked try checks
                // HitTarget first because it reads the collision just made.
                next = TableAt(Straight, coming);
                moved = StepFrom(_position[k], next);

                if (Collides(moved))
                {
                    if (HitTarget())
                    {
                        return Finish(k, step);
                    }

                    next = Table(TurnAway, coming, side);
                    moved = StepFrom(_position[k], next);

                    if (!Collides(moved))
                    {
                        _balance[k]--;
                    }
                    else
                    {
                        if (HitTarget())
                        {
                            return Finish(k, step);
                        }

                        next = TableAt(Reverse, coming);
                        moved = StepFrom(_position[k], next);

                        if (!Collides(moved))
                        {
                            _balance[k] -= 2;
                        }
                        else if (HitTarget())
                        {
                            return Finish(k, step);
                        }
                    }
                }

                Moved(k, step, next, coming, moved);
            }
        }

        return found;
    }

    /// <summary>
    /// Returns 99 for a direction past the rows, the same value the tables hold for directions they
    /// do not handle.
    /// </summary>
    private static int Table(int[,] table, int direction, int side)
    {
        return direction >= table.GetLength(0) ? 99 : table[direction, side];
    }

    private static int TableAt(int[] table, int direction)
    {
        return direction >= table.Length ? 99 : table[direction];
    }

    /// <summary>
    /// A change from the last direction first adds a waypoint at the current point stamped step -
    /// 1, then the step and new position are stored. The tracker ends on a direction outside 0 to
    /// 9, on reaching MaxWaypoints, including LoopCheck's MaxWaypoints + 2, or when balance reaches
    /// 7 either way.
    /// </summary>
    private void Moved(int k, int step, int nd, int last, MapPoint t)
    {
        if (nd is < 0 or > 9)
        {
            _state[k] = 0;

            return;
        }

        _previous[k] = _position[k];

        if (nd != last)
        {
            int at = _waypoints[k];

            _waypointStep[k][at] = step - 1;
            _waypointSide[k][at] = _side[k];
            _waypoint[k][at] = _position[k];
            _waypoints[k]++;

            LoopCheck(k, _waypoints[k] - 1);

            if (_waypoints[k] >= MaxWaypoints)
            {
                _state[k] = 0;

                return;
            }
        }

        _steps[k][step] = (byte)nd;
        _position[k] = t;

        if (Math.Abs(_balance[k]) >= 7)
        {
            _state[k] = 0;
        }
    }

    /// <summary>
    /// Returns 1 when the tracker finishes, 2 when it goes on, and -1 when its waypoints overflow
    /// or no slot is free for a split; Track only tests for 1. When blocked, the walls in
    /// directions 1, 2, 5 and 6 pick this tracker's wall-following direction and a second tracker's
    /// for the other side.
    /// </summary>
    private int StraightStep(int k, int dir, int step)
    {
        if (AtGoal(k))
        {
            Finish(k, step);

            return 1;
        }

        MapPoint t = StepFrom(_position[k], dir);

        if (!Collides(t))
        {
            _previous[k] = _position[k];
            _steps[k][step] = (byte)dir;
            _position[k] = t;

            return 2;
        }

        if (HitTarget())
        {
            Finish(k, step);

            return 1;
        }

        // One bit for each of the directions 1, 2, 5 and 6 that is walled off.
        int wallState = 0;

        foreach ((int direction, int bit) in new[] { (1, 1), (2, 2), (5, 4), (6, 8) })
        {
            MapPoint u = StepFrom(_position[k], direction);

            if (Collides(u))
            {
                if (HitTarget())
                {
                    Finish(k, step);

                    return 1;
                }

                wallState |= bit;
            }
        }

        // Row is the blocked heading, column the wall bits: walls in directions 1 and 5 give
        // wallState 5.
        int d = WallFollow[dir, wallState];

        MapPoint before = _position[k];
        int made = step;

        // This tracker ends, but a split can still start from its position below.
        if (d == -1)
        {
            _state[k] = 0;
        }
        else
        {
            _side[k] = 0;
            _balance[k] = 0;
            _state[k] = 2;

            // Round 0 has no earlier step to stamp a waypoint with.
            if (made != 0)
            {
                int at = _waypoints[k];

                _waypointStep[k][at] = made - 1;
                _waypointSide[k][at] = 0;
                _waypoint[k][at] = _position[k];
                _waypoints[k]++;

                LoopCheck(k, _waypoints[k] - 1);

                if (_waypoints[k] > MaxWaypoints - 1)
                {
                    _state[k] = 0;

                    return -1;
                }
            }

            before = _position[k];
            _position[k] = StepFrom(_position[k], d);
            _steps[k][made] = (byte)d;
            _previous[k] = _position[k];
        }

        int e = WallFollowOther[dir, wallState];

        if (e == -1)
        {
            return 2;
        }

        // With no free slot, only this tracker continues.
        int slot = Array.IndexOf(_state, 0);

        if (slot < 0)
        {
            return -1;
        }

        // A slot after k would be visited later in this same round, so it gets 130 and waits a
        // round; a slot before k has had its turn and starts in mode 2 now.
        _state[slot] = k < slot ? 130 : 2;
        _side[slot] = 1;

        // The copy shares k's steps up to this round, then takes its own step e from k's position
        // before k moved.
        Array.Copy(_steps[k], _steps[slot], made);

        _waypoints[slot] = _waypoints[k];
        _firstWaypoint[slot] = _waypoints[slot];

        for (int w = 0; w < _waypoints[k]; w++)
        {
            _waypointStep[slot][w] = _waypointStep[k][w];
            _waypointSide[slot][w] = _waypointSide[k][w];
            _waypoint[slot][w] = _waypoint[k][w];
        }

        _balance[slot] = 0;
        _position[slot] = StepFrom(before, e);
        _steps[slot][made] = (byte)e;
        _previous[slot] = _position[slot];

        return 2;
    }

    /// <summary>
    /// Ends tracker <paramref name="k"/> when its newest waypoint lies next to one that a live
    /// tracker following the same side has already taken.
    /// </summary>
    private void LoopCheck(int k, int w)
    {
        MapPoint newest = _waypoint[k][w];

        for (int c = 0; c < Trackers; c++)
        {
            if (_state[c] == 0)
            {
                continue;
            }

            // For k itself the loop stops before index w - 1, leaving out the newest waypoint and
            // the one before it.
            int last = c == k ? w - 1 : _waypoints[c];

            for (int j = _firstWaypoint[c]; j < last; j++)
            {
                if (_waypointSide[c][j] == _side[k] &&
                    Math.Abs(_waypoint[c][j].X - newest.X) <= 1 &&
                    Math.Abs(_waypoint[c][j].Y - newest.Y) <= 1)
                {
                    // Inflated count that Moved and StraightStep test against MaxWaypoints to end
                    // the tracker.
                    _waypoints[k] = MaxWaypoints + 2;

                    return;
                }
            }
        }
    }

    /// <summary>
    /// Arrived when within 2 tiles on both axes, or when the last step crossed the goal's row or
    /// column (Sign counts 0 as positive) and it is inside the margins. For goal (10, 10), previous
    /// (6, 9), position (7, 11): dx 3, dy -1, dy changed sign, and 3 &lt; 5 and 1 &lt; 2 with the
    /// defaults, so it has arrived.
    /// </summary>
    private bool AtGoal(int k)
    {
        static int Sign(int v) => v >= 0 ? 1 : -1;

        int dx = _goal.X - _position[k].X;
        int dy = _goal.Y - _position[k].Y;
        int wasX = _goal.X - _previous[k].X;
        int wasY = _goal.Y - _previous[k].Y;

        if (Math.Abs(dx) <= 2 && Math.Abs(dy) <= 2)
        {
            return true;
        }

        if (Sign(dx) == Sign(wasX) && Sign(dy) == Sign(wasY))
        {
            return false;
        }

        return Math.Abs(dx) < _halfWidth(k) && Math.Abs(dy) < _halfHeight(k);
    }

    public void UseHalfSizes(Func<int, int> width, Func<int, int> height)
    {
        _halfWidth = width;
        _halfHeight = height;
    }

    /// <summary>
    /// Stores the arrival as a closing waypoint stamped with the current round, writes 255 at that
    /// step and sets the length to the round number, since steps 0 to step - 1 are the moves.
    /// </summary>
    private bool Finish(int k, int step)
    {
        int at = _waypoints[k];

        if (at < _waypointStep[k].Length)
        {
            _waypointStep[k][at] = step;
            _waypoint[k][at] = _position[k];
        }

        _end = _position[k];
        _steps[k][step] = 0xff;
        _waypoints[k]++;
        _winner = k;
        _length = step;

        return true;
    }

    /// <summary>
    /// Tracks from each waypoint to the ones after it and keeps any run that is shorter than
    /// the part of <see cref="Path"/> it replaces.
    /// </summary>
    private bool Shortcuts(MapPoint start)
    {
        // Works on copies because each Track call overwrites the tracker buffers. replaced is the
        // step in the original path already covered by route, and at[] is lowered by every saving
        // so comparisons stay in terms of the shortened path.
        int count = WaypointCount;
        MapPoint[] points = new MapPoint[count];
        int[] at = new int[count];

        Array.Copy(_pathWaypoint, points, count);
        Array.Copy(_pathWaypointStep, at, count);

        byte[] route = new byte[MaxSteps + 1];
        byte[]? better = null;
        int betterLength = 0;
        MapPoint betterEnd = default;
        int replaced = 0;
        int length = 0;
        int next = 1;
        int k = 1;
        MapPoint from = start;
        MapPoint to = _goal;

        // A run shorter than the path up to a waypoint becomes the candidate; the first run that
        // is not shorter commits the last candidate and restarts from its end. With at = [3, 9,
        // 15]: a 6-step run to waypoint 1 beats 9, saves 3, making at [3, 6, 12]; a 14-step run to
        // waypoint 2 does not beat 12, so 6 steps go into route, replaced becomes 6 and next 3.
        do
        {
            if (next >= count)
            {
                break;
            }

            for (k = next; k < count; k++)
            {
                to = points[k];

                if (!Track(from, to, 0))
                {
                    return false;
                }

                if (_length + replaced < at[k])
                {
                    better = (byte[])_steps[_winner].Clone();
                    betterLength = _length;
                    betterEnd = _end;

                    int saved = at[k] - _length - replaced;

                    for (int p = k; p < count; p++)
                    {
                        at[p] -= saved;
                    }
                }
                else if (better != null)
                {
                    Array.Copy(better, 0, route, length, Math.Min(betterLength, MaxSteps - length));
                    length += betterLength;
                    // The run's end, not the waypoint, is the new start, since AtGoal lets a run
                    // stop within its margins short of the waypoint.
                    from = betterEnd;
                    replaced = at[k - 1];
                    next = k + 1;
                    better = null;

                    break;
                }
            }
        }
        while (k < count);

        // Nothing committed: the route is tracked again in one run to the last point tracked,
        // which is the goal itself with fewer than two waypoints.
        if (next < 2)
        {
            // A run leaving no room for the closing 255 within MaxSteps - 1 fails the whole
            // search.
            if (!Track(from, to, 0) || _length + length + 1 > MaxSteps - 1)
            {
                return false;
            }

            Array.Copy(_steps[_winner], 0, route, length, _length);
            length += _length;
        }
        else
        {
            // After a commit, the rest is tracked waypoint by waypoint from the end of the
            // committed runs, starting at the waypoint that ended the last comparison.
            for (k = next - 1; k < count; k++)
            {
                if (!Track(from, points[k], 0) || _length + length + 1 > MaxSteps - 1)
                {
                    return false;
                }

                Array.Copy(_steps[_winner], 0, route, length, _length);
                length += _length;
                from = _end;
            }
        }

        // With no steps gathered Path keeps the winning track.
        if (length != 0)
        {
            route[length] = 0xff;
            Array.Copy(route, Path, Math.Min(length + 1, MaxSteps));
        }

        return true;
    }

    /// <summary>
    /// Writes <paramref name="path"/> into a combatant's path bytes <paramref name="p"/>, each
    /// direction in both nibbles and ended with 255. A single step between two equal ones takes
    /// their direction in its high nibble.
    /// </summary>
    public static void GiveTo(byte[] p, byte[] path, int length)
    {
        // The forced 255 keeps both loops below inside p, which must hold at least MaxSteps bytes.
        Array.Copy(path, p, Math.Clamp(length + 1, 0, MaxSteps));
        p[MaxSteps - 1] = 0xff;

        // Direction 3 becomes 0x33.
        for (int i = 0; i < MaxSteps && p[i] != 0xff; i++)
        {
            p[i] = (byte)(p[i] | p[i] << 4);
        }

        if (length > 1)
        {
            // Works in place from the front, so a changed high nibble takes part in the next
            // comparison: 0x22, 0x55, 0x22 becomes 0x22, 0x25, 0x22, and the low nibble keeps each
            // step's own direction.
            for (int i = 0; i < MaxSteps - 2 && p[i + 2] != 0xff; i++)
            {
                if ((p[i + 2] & 0xf0) == (p[i] & 0xf0) && (p[i + 1] & 0xf0) != (p[i] & 0xf0))
                {
                    p[i + 1] = (byte)(p[i + 1] & 0x0f | p[i] & 0xf0);
                }
            }
        }
    }

    /// <summary>
    /// Rows are Track's quadrant, columns its steepness column.
    /// </summary>
    private static readonly int[,] Heading =
    {
        { 2, 8, 8, 1 },
        { 2, 3, 4, 5 },
        { 6, 9, 9, 5 },
        { 6, 7, 0, 1 },
    };

    /// <summary>
    /// Indexed by incoming direction and side; 99 marks directions with no entry.
    /// </summary>
    private static readonly int[,] TurnAway = { { 99, 99 }, { 2, 6 }, { 5, 1 }, { 99, 99 }, { 99, 99 }, { 6, 2 }, { 1, 5 } };
    private static readonly int[,] TurnTo = { { 99, 99 }, { 6, 2 }, { 1, 5 }, { 99, 99 }, { 99, 99 }, { 2, 6 }, { 5, 1 } };
    /// <summary>
    /// Indexed by incoming direction alone, with the same 99 convention.
    /// </summary>
    private static readonly int[] Straight = { 99, 1, 2, 99, 99, 5, 6, 0 };
    private static readonly int[] Reverse = { 99, 5, 6, 99, 99, 1, 2, 0 };

    /// <summary>
    /// Direction a blocked straight tracker takes, by heading (row) and wallState (column); -1 ends
    /// it.
    /// </summary>
    private static readonly sbyte[,] WallFollow =
    {
        { 1, 2, 1, 5, 1, 2, 1, 6, 1, 2, 1, 5, 1, 2, 1, -1 },
        { -1, 2, -1, 5, -1, 2, -1, 6, -1, 2, -1, 5, -1, 2, -1, -1 },
        { -1, -1, 5, 5, -1, -1, 6, 6, -1, -1, 5, 5, -1, -1, 1, -1 },
        { 5, 5, 5, 5, 6, 6, 6, 6, 5, 5, 5, 5, 1, 2, 1, -1 },
        { 5, 5, 5, 5, 6, 6, 6, 6, 5, 5, 5, 5, 1, 2, 1, -1 },
        { -1, -1, -1, -1, 6, 6, 6, 6, -1, -1, -1, -1, 1, 2, 1, -1 },
        { -1, -1, -1, -1, -1, -1, -1, -1, 1, 2, 1, 5, 1, 2, 1, -1 },
        { 1, 2, 1, 5, 1, 2, 1, 6, 1, 2, 1, 5, 1, 2, 1, -1 },
        { 2, 2, 5, 5, 2, 2, 6, 6, 2, 2, 5, 5, 2, 2, 1, -1 },
        { 6, 6, 6, 6, 6, 6, 6, 6, 1, 2, 1, 5, 1, 2, 1, -1 },
    };

    /// <summary>
    /// Direction for the tracker split off on the other side, same indexing; -1 means no split.
    /// </summary>
    private static readonly sbyte[,] WallFollowOther =
    {
        { 6, 6, 6, 6, 6, 6, 6, -1, 5, 5, 5, 5, 2, 2, 1, -1 },
        { -1, 6, -1, 6, -1, 6, -1, -1, -1, 5, -1, 5, -1, 2, -1, -1 },
        { -1, -1, 1, 6, -1, -1, 1, -1, -1, -1, 1, 5, -1, -1, 1, -1 },
        { 2, 2, 1, 6, 2, 2, 1, -1, 2, 2, 1, 5, 2, 2, 1, -1 },
        { 2, 2, 1, 6, 2, 2, 1, -1, 2, 2, 1, 5, 2, 2, 1, -1 },
        { -1, -1, -1, -1, 2, 2, 1, -1, -1, -1, -1, -1, 2, 2, 1, -1 },
        { -1, -1, -1, -1, -1, -1, -1, -1, 5, 5, 5, 5, 2, 2, 1, -1 },
        { 6, 6, 6, 6, 6, 6, 6, -1, 5, 5, 5, 5, 2, 2, 1, -1 },
        { 1, 6, 1, 6, 1, 6, 1, -1, 1, 5, 1, 5, 1, 2, 1, -1 },
        { 5, 5, 5, 5, 2, 2, 1, -1, 5, 5, 5, 5, 2, 2, 1, -1 },
    };
}
