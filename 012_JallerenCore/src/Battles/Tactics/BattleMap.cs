namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// A collision mask: one bit per blocking combatant, plus the furniture and
/// wall bits, or -1 when the position is off the walkable map.
/// </summary>
public readonly record struct Blocking(int Mask)
{
    /// <summary>Set whenever a scanned cell's furniture box overlaps the candidate position.</summary>
    public const int FurnitureBit = 0x2000;

    /// <summary>Set whenever a wall stands on the candidate's edge.</summary>
    public const int WallBit = 0x4000;

    /// <summary>The candidate stands on an unwalkable cell.</summary>
    public static Blocking Void => new(-1);

    /// <summary>Walk if no mask bit stands against the candidate.</summary>
    public bool IsFree => Mask == 0;

    /// <summary>Whether the mask is the void value alone.</summary>
    public bool IsVoid => Mask == -1;

    /// <summary>Whether the combatant with this index stands in the way.</summary>
    public bool ByCombatant(int k) =>
        Mask != -1 && k >= 0 && k < 13 && (Mask & (1 << k)) != 0;
}

/// <summary>
/// The battle map's collision and line-of-sight tests against walls,
/// furniture and combatants.
/// </summary>
public sealed class BattleMap
{
    private readonly Battle _battle;

    // Offsets of the eight neighbour cells and the centre, row by row.
    private static readonly int[] NeighbourX = [-32, 0, 32, -32, 0, 32, -32, 0, 32];
    private static readonly int[] NeighbourY = [-16, -16, -16, 0, 0, 0, 16, 16, 16];

    public BattleMap(Battle battle, BattlefieldLevel level,
        IReadOnlyList<FurnitureShape> furniture, int firstSightBlockingFurniture)
    {
        _battle = battle;
        Level = level;
        Furniture = furniture;
        FirstSightBlockingFurniture = firstSightBlockingFurniture;
    }

    public BattlefieldLevel Level { get; set; }

    /// <summary>
    /// Which level the colliding combatant walks; when unset, or when it
    /// yields null, <see cref="Level"/> is used.
    /// </summary>
    public Func<int, BattlefieldLevel>? OwnLevel { get; set; }

    /// <summary>The furniture list, indexed by a cell's furniture value.</summary>
    public IReadOnlyList<FurnitureShape> Furniture { get; set; }

    /// <summary>
    /// The first furniture value that blocks sight in
    /// <see cref="LineBlocked"/>, compared as a signed byte.
    /// </summary>
    public int FirstSightBlockingFurniture { get; set; }

    /// <summary>Whether the stricter wall test is used.</summary>
    public bool StrictWalls { get; set; }

    /// <summary>Whether moving combatants other than <see cref="SearchTarget"/> are ignored.</summary>
    public bool Searching { get; set; }

    /// <summary>Which combatant the search was convoying, its <see cref="Searching"/> exception.</summary>
    public int SearchTarget { get; set; } = -1;

    /// <summary>Whether combatants are left out of the collision test.</summary>
    public bool IgnorePeople { get; set; }

    /// <summary>Whether walls and furniture are left out of the collision test.</summary>
    public bool IgnoreScenery { get; set; }

    /// <summary>
    /// The parts of the last mask: one per combatant, then the furniture and
    /// wall bits.
    /// </summary>
    public int[] LastParts { get; } = new int[16];

    /// <summary>The mask behind the last <see cref="Collides"/>' collider.</summary>
    public int LastMask { get; private set; }

    /// <summary>
    /// Whether <paramref name="who"/>'s bounding box standing at pixels
    /// (<paramref name="x"/>, <paramref name="y"/>) overlaps any wall,
    /// blocking furniture or combatant, and which. Every part of the mask is
    /// kept separate in <see cref="LastParts"/>.
    /// </summary>
    public Blocking Collides(int who, int x, int y)
    {
        // Cleared before the void return, so a void result leaves every part zero, while LastMask
        // keeps the previous call's value.
        Array.Clear(LastParts);
        var ownLevel = OwnLevel?.Invoke(who) ?? Level;
        var me = _battle[who];
        int w = me.HalfWidth;
        int h = me.HalfHeight;
        // Edges are inclusive pixels; x 70 with half-width 5 spans 66 to 74.
        int right = x + w - 1;
        int left = x - w + 1;
        int bottom = y + h - 1;
        int top = y - h + 1;

        // Cells are 32 by 16 pixels; x 70, y 40 lands in cell (2, 2) with its corner at (64, 32).
        int cx = x >> 5;
        int cy = y >> 4;
        int cellLeft = cx << 5;
        int cellTop = cy << 4;

        var c = ownLevel[cx, cy];
        if (c.IsVoid) return Blocking.Void;

        var n = ownLevel[cx, cy - 1];
        var s = ownLevel[cx, cy + 1];
        var e = ownLevel[cx + 1, cy];
        var wE = ownLevel[cx - 1, cy];

        // For the cell at (64, 32): horizontal middle 80, bottom row 47, east neighbour's left
        // edge 96, vertical middle 40.
        int cR16 = cellLeft + 16;
        int cB15 = cellTop + 15;
        int cR32 = cellLeft + 32;
        int cM8 = cellTop + 8;

        bool WallsSingle()
        {
            // A wall blocks once the centre is closer to it than the half-size plus a margin; with
            // h 2 the north wall blocks while y - cellTop is under 4.
            if (Blocks(c.NorthWall) && y - cellTop < h + 2) return true;
            if (Blocks(c.SouthWall) && cB15 - y < h + 2) return true;
            // The negated terms let a box slip past a wall end when its edges sit at exact offsets
            // from the cell's right edge and middle.
            if (Blocks(c.EastWall) && cR32 - x < w + 4 &&
                !(cR32 - 5 >= right && cM8 - bottom == 9)) return true;
            if (Blocks(c.WestWall) && x - cellLeft < w + 4) return true;
            if (Blocks(n.EastWall) && cR32 - x < w + 4 && y - cM8 + 16 < h + 8 &&
                !((cR32 - 3 >= right && cM8 - top == 8) ||
                  (cR32 - 5 >= right && cM8 - top == 9))) return true;
            if (Blocks(s.EastWall) && cR32 - x < w + 4 && cM8 - y + 16 < h + 8 &&
                !(cR32 - 3 >= right && cM8 - bottom == -8)) return true;
            if (Blocks(e.NorthWall) && cR16 - x + 32 < w + 16 && y - cellTop < h + 2 &&
                !(cR32 + 1 >= right && cM8 - 6 <= top)) return true;
            if (Blocks(e.SouthWall) && cR16 - x + 32 < w + 16 && cB15 - y < h + 2 &&
                !(cR32 + 1 >= right && cM8 + 6 >= bottom)) return true;
            if (Blocks(n.WestWall) && x - cellLeft < w + 4 && y - cM8 + 16 < h + 8 &&
                !(cellLeft + 3 <= left && cM8 - top == 8)) return true;
            if (Blocks(s.WestWall) && x - cellLeft < w + 4 && cM8 - y + 16 < h + 8 &&
                !(cellLeft + 3 <= left && cM8 - bottom == -8)) return true;
            if (Blocks(wE.SouthWall) && x - cR16 + 32 < w + 16 && cB15 - y < h + 2 &&
                !(cellLeft - 1 <= left && cM8 + 6 >= bottom)) return true;
            if (Blocks(wE.NorthWall) && x - cR16 + 32 < w + 16 && y - cellTop < h + 2 &&
                !(cellLeft - 1 <= left && cM8 - 6 <= top)) return true;
            return false;
        }

        // The neighbours' walls here use plain distances to this cell's own edges, with exceptions
        // only for the west neighbour.
        bool WallsStrict()
        {
            if (Blocks(c.NorthWall) && y - cellTop < h + 2) return true;
            if (Blocks(c.SouthWall) && cB15 - y < h + 2) return true;
            if (Blocks(c.EastWall) && cR32 - x < w + 4) return true;
            if (Blocks(c.WestWall) && x - cellLeft < w + 4) return true;
            if (Blocks(n.EastWall) && cR32 - x < w + 4 && y - cellTop < h + 2) return true;
            if (Blocks(s.EastWall) && cR32 - x < w + 4 && cB15 - y < h + 2) return true;
            if (Blocks(e.NorthWall) && cR32 - x < w + 4 && y - cellTop < h + 2) return true;
            if (Blocks(e.SouthWall) && cR32 - x < w + 4 && cB15 - y < h + 2) return true;
            if (Blocks(n.WestWall) && x - cellLeft < w + 4 && y - cellTop < h + 2) return true;
            if (Blocks(s.WestWall) && x - cellLeft < w + 4 && cB15 - y < h + 2) return true;
            if (Blocks(wE.SouthWall) && x - cellLeft < w + 4 && cB15 - y < h + 2 &&
                !(cellLeft - 1 <= left && cM8 + 6 >= bottom)) return true;
            if (Blocks(wE.NorthWall) && x - cellLeft < w + 4 && y - cellTop < h + 2 &&
                !(cellLeft - 1 <= left && cM8 - 6 <= top)) return true;
            return false;
        }

        void FurnitureTest()
        {
            for (int k = 0; k < 9; k++)
            {
                // k % 3 - 1 and k / 3 - 1 walk the same order as NeighbourX and NeighbourY, so the
                // cell and its pixel offset always match.
                var cell = ownLevel[cx + (k % 3) - 1, cy + (k / 3) - 1];
                int f = cell.Furniture;
                if (f == 0) continue;
                // Zero means no furniture, and values past the list are skipped rather than
                // indexed.
                if (f >= Furniture.Count) continue;
                var pattern = Furniture[f];
                if (pattern is null) continue;
                // The cast keeps only the low byte as signed, so a height of 200 becomes -56 and
                // its half -28.
                int pH = (sbyte)pattern.Height >> 1;
                int pW = (sbyte)pattern.Width >> 1;
                // The orientation must index both BoxX and BoxY.
                int orientation = cell.FurnitureOrientation;
                int pX = NeighbourX[k] + pattern.BoxX[orientation] + cellLeft;
                int pY = NeighbourY[k] + pattern.BoxY[orientation] + cellTop;
                // Boxes whose centres are exactly pW + w or pH + h apart only touch and are not
                // counted.
                if (Math.Abs(pX - x) >= pW + w || Math.Abs(pY - y) >= pH + h) continue;
                int a = pX - pW, b = pX + pW, g = pY - pH, j = pY + pH;
                // && binds tighter than ||: an overlap is dropped only when one box's side column
                // meets the other's opposite side and a top row meets the other's bottom row.
                if (a != right || g != bottom && j != top)
                {
                    if (b != left || g != bottom && j != top)
                        LastParts[13] = Blocking.FurnitureBit;
                }
            }
        }

        void CombatantTest()
        {
            for (int k = 0; k < 13; k++)
            {
                var o = _battle[k];
                if (k == who || !o.IsAble || o.Floor != me.Floor) continue;
                // While searching, moving combatants do not block, except the search target.
                if (Searching && k != SearchTarget && o.Moving) continue;
                int pW = o.HalfWidth;
                int pH = o.HalfHeight;
                if (Math.Abs(o.Position.X - x) >= pW + w) continue;
                if (Math.Abs(o.Position.Y - y) >= pH + h) continue;
                int a = o.Position.X - pW, b = o.Position.X + pW,
                    g = o.Position.Y - pH, j = o.Position.Y + pH;
                if (a != right || bottom != g && top != j)
                {
                    if (left != b || bottom != g && j != top)
                        LastParts[k] = 1 << k;
                }
            }
        }

        if (!IgnoreScenery)
        {
            // The wall test stops at the first blocking wall, so only the fact of a wall is kept,
            // not which one.
            if (StrictWalls ? WallsStrict() : WallsSingle()) LastParts[14] = Blocking.WallBit;
            FurnitureTest();
        }
        if (!IgnorePeople) CombatantTest();

        int mask = 0;
        foreach (int part in LastParts) mask |= part;
        LastMask = mask;
        return new Blocking(mask);
    }

    /// <summary>
    /// Only wall values 1 to 11 block; zero, negatives and larger values are open.
    /// </summary>
    private static bool Blocks(int wall) => wall is >= 1 and <= 11;

    /// <summary>
    /// Whether the line from <paramref name="from"/> to <paramref name="to"/>
    /// is blocked: 1 by a wall, sight-blocking furniture or a combatant other
    /// than <paramref name="a"/> and <paramref name="b"/>, 50 plus the
    /// combatant's index when <paramref name="a"/> is -2, and 0 when clear.
    /// An <paramref name="a"/> of -1 tests the walls and furniture alone.
    /// </summary>
    public int LineBlocked(MapPoint from, MapPoint to,
        int a = -1, int b = -1, int mode = 0, ClipResidue? residue = null)
    {
        residue ??= new ClipResidue();
        int x0 = from.X, y0 = from.Y;
        int x1 = to.X, y1 = to.Y;

        bool Clips(int left, int top, int right, int bottom) =>
            SegmentHitsBox(x0, y0, x1, y1, left, top, right, bottom, residue);

        // Division truncates toward zero, so unlike the shifts in Collides, pixels -1 to -31 fall
        // in cell 0.
        int cellY0 = y0 / 16, cellY1 = y1 / 16;
        int cellX0 = x0 / 32, cellX1 = x1 / 32;
        int x_target = Math.Min(cellX0, cellX1);
        int y_target = Math.Min(cellY0, cellY1);
        // Every cell of the rectangle spanned by the endpoints is tested; cells (1, 4) to (3, 2)
        // give nine cells.
        for (int x = x_target; x <= x_target + Math.Abs(cellX0 - cellX1); x++)
        {
            // Wall boxes start one pixel before the cell and run three pixels thick, reaching one
            // pixel into the neighbouring cells.
            int left = x * 32 - 1;
            for (int y = y_target; y <= y_target + Math.Abs(cellY0 - cellY1); y++)
            {
                int top = y * 16 - 1;
                var cell = Level[x, y];
                if (Blocks(cell.NorthWall) && Clips(left, top, left + 33, top + 2)) return 1;
                if (Blocks(cell.SouthWall) && Clips(left, top + 15, left + 33, top + 17)) return 1;
                if (Blocks(cell.EastWall) && Clips(left + 31, top, left + 33, top + 17)) return 1;
                if (Blocks(cell.WestWall) && Clips(left, top, left + 2, top + 17)) return 1;
                int f = cell.Furniture;
                // The threshold is compared as a signed byte, so a value of 200 acts as -56.
                if (f >= (sbyte)FirstSightBlockingFurniture && f > 0 && f < Furniture.Count)
                {
                    var pattern = Furniture[f];
                    if (pattern is null) continue;
                    int orientation = cell.FurnitureOrientation;
                    int bx = left + 1 + pattern.BoxX[orientation];
                    int by = top + 1 + pattern.BoxY[orientation];
                    if (Clips(bx, by, bx + pattern.Width, by + pattern.Height)) return 1;
                }
            }
        }

        // A caller of -1 asks for the walls alone.
        if (a == -1) return 0;

        // Mode 256 reads Skills[4], or 0 when a is negative; otherwise a of -2 gives 0 and any
        // other a its readied skill.
        int radius = mode == 256
            ? (a >= 0 ? _battle[a].Skills[4] : 0)
            : a == -2 ? 0 : _battle[a].ReadiedSkill;
        // A radius of 90 or more shrinks every box to nothing, so no combatant can block.
        if (radius >= 90) return 0;
        for (int k = 0; k < 13; k++)
        {
            var c = _battle[k];
            // Never the acting pair's two members, and only the shown floor's combatants.
            if (!c.IsAble || c.Floor != _battle.FloorShown || k == a || k == b) continue;
            // Boxes shrink by radius/90 of their size, truncated: half-width 6 with radius 45
            // gives 3, with radius 10 still 6.
            int pW = c.HalfWidth + (c.HalfWidth * radius / -90);
            int pH = c.HalfHeight + (c.HalfHeight * radius / -90);
            if (Clips(c.Position.X - pW, c.Position.Y - pH,
                c.Position.X + pW, c.Position.Y + pH))
            {
                // The lowest-indexed blocking combatant is the one reported.
                return a == -2 ? 50 + k : 1;
            }
        }
        return 0;
    }

    /// <summary>
    /// Whether the segment from (<paramref name="x0"/>, <paramref name="y0"/>)
    /// to (<paramref name="x1"/>, <paramref name="y1"/>) crosses the box,
    /// keeping the last clipped point in <paramref name="residue"/>.
    /// </summary>
    internal bool SegmentHitsBox(int x0, int y0, int x1, int y1,
        int left, int top, int right, int bottom, ClipResidue residue)
    {
        // Region code: 1 = left, 2 = right, 4 = below, 8 = above.
        int Code(int x, int y) =>
            (x < left ? 1 : 0) | (x > right ? 2 : 0) | (y > bottom ? 4 : 0) | (y < top ? 8 : 0);
        int b = Code(x0, y0);
        int c = Code(x1, y1);
        // Both ends beyond the same side means the segment cannot reach the box.
        if ((b & c) != 0) return false;
        // An end inside the box counts as a hit whatever the other end does.
        if (b == 0 || c == 0) return true;
        int s = b | c;
        // Ends straight across on opposite sides, left and right or above and below, always cross.
        if (s is 0b0011 or 0b1100) return true;
        var p = residue.Point;
        // y1 cannot equal y0 here, since both ends would share the below or above bit and return
        // earlier; the long product keeps large coordinates from overflowing.
        if ((b & 4) != 0) p = ((int)((long)(x1 - x0) * (bottom - y1) / (y1 - y0)) + x1, bottom);
        else if ((b & 8) != 0) p = ((int)((long)(top - y1) * (x1 - x0) / (y1 - y0)) + x1, top);
        if (Code(p.Item1, p.Item2) != 0)
        {
            // x1 cannot equal x0 here, for the same reason with the right and left bits.
            if ((b & 2) != 0) p = (right, (int)((long)(right - x1) * (y1 - y0) / (x1 - x0)) + y1);
            else if ((b & 1) != 0) p = (left, (int)((long)(y1 - y0) * (left - x1) / (x1 - x0)) + y1);
        }
        residue.Point = p;
        return Code(p.Item1, p.Item2) == 0;
    }

    /// <summary>The last point a segment clip reached.</summary>
    public sealed class ClipResidue
    {
        public (int, int) Point { get; set; }
    }
}

/// <summary>
/// The battle menu state: the orders and attack on/off bytes, the menus'
/// labels, the suffixes of the drop-down boxes and the giver's name.
/// </summary>
public sealed class BattleMenus
{
    /// <summary>The suffix for an option the leader takes alone.</summary>
    public const string Leader = "(Ldr)";

    /// <summary>What the option takes everyone with it.</summary>
    public const string All = "(All)";

    /// <summary>Index <paramref name="item"/>'s on/off byte from the orders array.</summary>
    public byte Item(OrdersItem item) => Orders[(int)item];

    /// <summary>Write index <paramref name="item"/>'s byte.</summary>
    public void Set(OrdersItem item, byte on) => Orders[(int)item] = on;

    /// <summary>Whether index <paramref name="item"/> is on (value 1) in the orders array.</summary>
    public bool On(OrdersItem item) => Orders[(int)item] == 1;

    /// <summary>Whether index <paramref name="item"/> is on (value 1) in the attack array.</summary>
    public bool On(AttackItem item) => Attack[(int)item] == 1;

    /// <summary>The 18 orders menu entries' on/off bytes.</summary>
    public byte[] Orders { get; } = new byte[18];

    /// <summary>The 6 attack menu entries' on/off bytes.</summary>
    public byte[] Attack { get; } = new byte[6];

    public byte OrdersMenu { get; set; } = 1;

    public byte AttackMenu { get; set; } = 2;

    public byte PartyMenu { get; set; } = 1;

    public byte PartyInfo { get; set; } = 1;

    public byte MarchingOrder { get; set; } = 1;

    public byte SaveGame { get; set; } = 1;
    public byte LoadGame { get; set; } = 1;

    /// <summary>
    /// The drop-down boxes' suffixes, <see cref="Leader"/> or <see cref="All"/>.
    /// </summary>
    public string DoorSuffix { get; set; } = Leader;

    public string StairsSuffix { get; set; } = Leader;

    public string ChestSuffix { get; set; } = Leader;

    public string PickSuffix { get; set; } = Leader;

    public string DissolveSuffix { get; set; } = Leader;
    public string ExitSuffix { get; set; } = Leader;

    /// <summary>The name of the order's giver.</summary>
    public string Giver { get; set; } = "?";

    /// <summary>The Disarm text's index.</summary>
    public int DisarmText { get; set; } = 1548;

    /// <summary>The throw lines, each as (left, right, y).</summary>
    public List<(int Left, int Right, int Y)> ThrowLines { get; } = [];

}

/// <summary>
/// One cursor's key state: hover, click, on and click-on-release bytes plus
/// the release word.
/// </summary>
public sealed class CursorKeyState
{
    private byte _hover;
    private byte _click;
    private byte _on;
    private byte _clickOnRelease;

    /// <summary>
    /// Only a byte of exactly 1 reads as true, while Read keeps any byte unchanged for the next
    /// Write.
    /// </summary>
    public bool Hover { get => _hover == 1; set => _hover = value ? (byte)1 : (byte)0; }

    public bool Click { get => _click == 1; set => _click = value ? (byte)1 : (byte)0; }

    public bool On { get => _on == 1; set => _on = value ? (byte)1 : (byte)0; }

    /// <summary>Whether the on byte holds any non-zero value.</summary>
    public bool OnForTheGroupCursor => _on != 0;

    /// <summary>Whether the click happens on releasing the button.</summary>
    public bool ClickOnRelease
    { get => _clickOnRelease == 1; set => _clickOnRelease = value ? (byte)1 : (byte)0; }

    /// <summary>The release word, saved with the other fields.</summary>
    public ushort ReleasedAt { get; set; }

    /// <summary>The held-down callback bits.</summary>
    public ushort HeldCallbacks { get; set; }

    /// <summary>The timer ticks at the moment of release.</summary>
    public long TimerTicksAtLeave { get; set; }

    /// <summary>Write the fields: 0 hover, 1 click, 2 on, 3 clickOnRelease,
    /// then 4 to 5 the release word, little-endian.</summary>
    public void Write(Span<byte> to)
    {
        to[0] = _hover;
        to[1] = _click;
        to[2] = _on;
        to[3] = _clickOnRelease;
        // Only the six bytes are saved; HeldCallbacks and TimerTicksAtLeave are left out.
        to[4] = (byte)ReleasedAt;
        to[5] = (byte)(ReleasedAt >> 8);
    }

    /// <summary>Read them back in the same layout.</summary>
    public void Read(ReadOnlySpan<byte> from)
    {
        // from must hold at least six bytes.
        _hover = from[0];
        _click = from[1];
        _on = from[2];
        _clickOnRelease = from[3];
        // The shift binds tighter than |, so bytes 0x34, 0x12 give 0x1234.
        ReleasedAt = (ushort)(from[4] | from[5] << 8);
    }
}
