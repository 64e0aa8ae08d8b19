/*
 * Generates city battlefields. A battlefield id is mapped to one of nine layout types, and the
 * matching tile sets are written into the shared GenerationState. One of four builders then loads
 * one or two prebuilt icity maps, randomises their cells, places the party at a marker object and
 * adds enemy groups at other markers. All builders share the same helpers: PickMarker finds marker
 * objects, MapKinds and g.Forces register monster kinds, and AddGroup turns a marker plus kinds
 * and counts into an EnemyGroup. Each builder zeroes ObjectCount only after its last marker
 * lookup, then saves its levels and returns how many it saved.
 */
using System;

namespace Jalleren.Core.Battles.Generation;

public static class CityBattlefield
{
    /// <summary>
    /// The tile description is written before any builder runs, so the builders only deal with maps
    /// and forces. Only the castle builder computes start itself; the other three report 0. Each
    /// specs entry is read by the builders as (id, second value, count).
    /// </summary>
    public static int Build(GenerationState g, int battlefield,
        out int start, (int, int, int)[] specs)
    {
        // For example, battlefield 34 with a roll of 3 gives type 4, a street, while 28 always
        // gives 9, the castle.
        int type = BattleType(g, battlefield);
        WriteTileDescription(g, type);
        // Type 7 is outdoor, 8 keep and 9 castle. Every other value goes to the street builder,
        // which indexes its map table by type and so expects 1–6.
        switch (type)
        {
            case 7:
                start = 0;
                return BuildOutdoor(g, battlefield, specs);
            case 8:
                start = 0;
                return BuildKeep(g, battlefield, specs);
            case 9:
                return BuildCastle(g, battlefield, out start, specs);
            default:
                start = 0;
                return BuildStreet(g, battlefield, type, specs);
        }
    }

    /// <summary>
    /// Ids with a fixed result always give the same layout, and the rest draw from a range. Roll(n)
    /// counts from 1, as its uses in this file imply. On that basis, 17 and 18 give 3 or 4, 24–26
    /// give 2–4, and 34, 35 and 37 give 1, 2 or 4 but never 3. Any unlisted id gives 1–4, so an
    /// unknown id still lands on a street.
    /// </summary>
    public static int BattleType(GenerationState g, int battlefield)
    {
        switch (battlefield)
        {
            case 32: return g.Roll(2);
            case 19: case 20: case 30: return g.Roll(3);
            case 34: case 35: case 37:
                switch (g.Roll(3))
                {
                    case 1: return 1;
                    case 2: return 2;
                    default: return 4;
                }
            case 17: case 18: return g.Roll(2) + 2;
            case 24: case 25: case 26: return g.Roll(3) + 1;
            case 27: case 36: case 38: return 5;
            case 21: case 22: return 7;
            case 28: case 29: case 41: case 42: case 106: return 9;
            case 31: case 33: case 44: case 45: case 107: return 8;
            case 43: return 6;
            default: return g.Roll(4);
        }
    }

    internal static void WriteTileDescription(GenerationState g, int type)
    {
        TerrainDescription d = g.Terrain;

        // Types 1–6 use the city sets. The floor variant is an even tile index, and its odd
        // neighbour fills the second floor slot. For type 2, a roll of 3 gives floor 4, so slots 1
        // and 2 get tiles 4 and 5.
        if (type >= 1 && type <= 6)
        {
            int floor;
            d.BackgroundPalette = 3;
            d.SetSetName(TileKind.Floor, "city");
            switch (type)
            {
                case 1: case 5: case 6:
                    floor = g.Roll(2) == 1 ? 0 : 6;
                    break;
                case 2: case 3:
                    floor = (g.Roll(5) - 1) * 2;
                    break;
                default:
                    switch (g.Roll(3))
                    {
                        case 1: floor = 2; break;
                        case 2: floor = 4; break;
                        default: floor = 8; break;
                    }
                    break;
            }
            d.SetTile(TileKind.Floor, 1, floor);
            d.SetTile(TileKind.Floor, 2, floor + 1);

            d.SetSetName(TileKind.FloorDecoration, "city");
            SetTiles(d, TileKind.FloorDecoration, 1, 0, 16, 17, 18, 19);

            int wall;
            // Types 1–4 draw wall set 0–4, type 5 draws 3 or 4, and type 6 uses set 5.
            if (type < 1) wall = 5;
            else if (type <= 4) wall = g.Roll(5) - 1;
            else if (type == 5) wall = g.Roll(2) + 2;
            else wall = 5;
            // The wall number is appended to both set names, so wall 3 selects citynw13 and
            // cityww13.
            string suffix = wall.ToString();
            d.SetSetName(TileKind.NorthWall, "citynw1" + suffix);
            d.SetSetName(TileKind.WestWall, "cityww1" + suffix);
            // Each wall set puts its five tiles into slots 1–5 in its own order. Sets 0, 2 and 5
            // share the default order.
            switch (wall)
            {
                case 1: SetTiles(d, TileKind.NorthWall, 1, 2, 1, 4, 0, 3); break;
                case 3: SetTiles(d, TileKind.NorthWall, 1, 4, 2, 1, 3, 0); break;
                case 4: SetTiles(d, TileKind.NorthWall, 1, 1, 4, 2, 3, 0); break;
                default: SetTiles(d, TileKind.NorthWall, 1, 2, 0, 1, 3, 4); break;
            }
            // Only set 5 fills slots 8 and 9. Slot 10 gets tile 5 for every set.
            if (wall == 5) SetTiles(d, TileKind.NorthWall, 8, 6, 7);
            d.SetTile(TileKind.NorthWall, 10, 5);
            // The west wall copies the north wall's first ten slots, so this loop must run after
            // every north wall slot is assigned. A north wall tile set after this point would not
            // reach the west wall.
            for (int i = 1; i <= 10; i++)
                d.SetTile(TileKind.WestWall, i, d.Tile(TileKind.NorthWall, i));

            d.SetSetName(TileKind.Furniture, "city");
            SetTiles(d, TileKind.Furniture, 1, 0, 1, 2, 3, 5, 4, 9);
            d.SetAnimatedBelow(TileKind.Furniture, 7);
            return;
        }

        if (type == 7)
        {
            // Outdoor maps use palette 1 and fixed slots throughout. Only slot 11 of each wall
            // kind is set.
            d.BackgroundPalette = 1;
            d.SetSetName(TileKind.Floor, "out");
            SetTiles(d, TileKind.Floor, 1, 0, 1, 2, 9);

            d.SetSetName(TileKind.FloorDecoration, "out");
            d.SetAnimatedBelow(TileKind.FloorDecoration, 2);
            SetTiles(d, TileKind.FloorDecoration, 9, 18, 19, 20, 21, 22, 23);

            d.SetSetName(TileKind.NorthWall, "out");
            d.SetTile(TileKind.NorthWall, 11, 3);
            d.SetSetName(TileKind.WestWall, "out");
            d.SetTile(TileKind.WestWall, 11, 3);

            d.SetSetName(TileKind.Furniture, "outgrpa");
            SetTiles(d, TileKind.Furniture, 1, 7, 8, 9);
            d.SetAnimatedBelow(TileKind.Furniture, 4);
            SetTiles(d, TileKind.Furniture, 4, 30, 31, 32, 33);
            return;
        }

        // Keep and castle share the walled keep description.
        bool tapestryWall = type == 9;
        // Any type outside 1–7 falls through to here. tapestryWall (type 9) picks floor tile 1 and
        // wall tile 0 in slot 11, and adds the wall decoration tiles. The keep gets floor tile 0
        // and wall tile 1 with no wall decorations.
        d.BackgroundPalette = 0;
        d.SetSetName(TileKind.Floor, "keep");
        d.SetTile(TileKind.Floor, 1, tapestryWall ? 1 : 0);

        d.SetSetName(TileKind.FloorDecoration, "keep");
        d.SetAnimatedBelow(TileKind.FloorDecoration, 2);
        SetTiles(d, TileKind.FloorDecoration, 6, 10, 11, 9);

        d.SetSetName(TileKind.NorthWall, "keep1");
        if (tapestryWall)
        {
            d.SetTile(TileKind.NorthWall, 11, 0);
            SetTiles(d, TileKind.NorthWall, 7, 6, 8, 9);
        }
        else
        {
            d.SetTile(TileKind.NorthWall, 11, 1);
        }
        d.SetTile(TileKind.NorthWall, 6, 2);
        d.SetSetName(TileKind.NorthWallDecoration, "keep");
        if (tapestryWall)
        {
            d.SetTile(TileKind.NorthWallDecoration, 1, 0);
            d.SetAnimatedBelow(TileKind.NorthWallDecoration, 2);
            SetTiles(d, TileKind.NorthWallDecoration, 2, 8, 14, 10);
        }

        d.SetSetName(TileKind.WestWall, "keep1");
        if (tapestryWall)
        {
            d.SetTile(TileKind.WestWall, 11, 0);
            d.SetTile(TileKind.WestWall, 7, 6);
        }
        else
        {
            d.SetTile(TileKind.WestWall, 11, 1);
        }
        d.SetTile(TileKind.WestWall, 6, 5);
        d.SetSetName(TileKind.WestWallDecoration, "keep");
        if (tapestryWall)
        {
            d.SetTile(TileKind.WestWallDecoration, 1, 0);
            d.SetAnimatedBelow(TileKind.WestWallDecoration, 2);
        }
        d.SetSetName(TileKind.Furniture, "keep");
        SetTiles(d, TileKind.Furniture, 1, 5, 3, 11, 2, 0, 1, 8, 9, 17, 16, 4, 10, 12);
        d.SetAnimatedBelow(TileKind.Furniture, 10);
    }

    /// <summary>
    /// Assigns consecutive slots starting at first, so SetTiles(d, kind, 4, 30, 31) puts tile 30 in
    /// slot 4 and tile 31 in slot 5. An empty list sets nothing.
    /// </summary>
    private static void SetTiles(TerrainDescription d,
        TileKind kind, int first, params int[] tiles)
    {
        for (int i = 0; i < tiles.Length; i++)
            d.SetTile(kind, first + i, tiles[i]);
    }

    /// <summary>
    /// Builds a one-level street battle. It picks one of the type's maps, turns and varies it, and
    /// places the party at a spawn marker. It then registers up to three kinds from s and places
    /// groups at markers chosen by the battlefield id. Returns 1, the number of levels saved.
    /// </summary>
    private static int BuildStreet(GenerationState g, int bf, int type,
        (int, int, int)[] s)
    {
        // Map counts are read at index type (1–6). Map numbers go up in hundreds per type: type 4
        // with a roll of 3 gives 2 + 300 = 302, loaded as icity.302. Type 6 always gives 500.
        int[] mapCount = { 0, 4, 2, 2, 3, 2, 1, 1, 1, 1 };
        int mapNumber = g.Roll(mapCount[type]) - 1 + (type - 1) * 100;
        BattlefieldLevel level = g.Context.Maps.Load($"icity.{mapNumber:000}");
        // Type 6 maps keep their stored orientation. All other types get one of eight turns, 0–7.
        int turn = type == 6 ? 0 : g.Roll(8) - 1;
        MapTurn.Apply(level, turn, turnExitTargets: true);
        level.LevelNumber = 0;
        VaryStreetCells(g, level, type);

        // preferA is drawn once and used both for the spawn marker and for the enemy marker tables
        // below, so both depend on the same draw.
        bool preferA = g.Roll(2) == 1;
        int spawn;
        switch (bf)
        {
            case 27: case 43: spawn = 21; break;
            case 36: case 38: spawn = 22; break;
            // For battlefield 30, maps 1 and 201 swap the usual spawn choice when preferA holds,
            // and map 200 swaps it when preferA does not.
            case 30: spawn = preferA
                ? ((mapNumber == 1 || mapNumber == 201) ? 23 : 22)
                : (mapNumber == 200 ? 22 : 23);
                break;
            default: spawn = preferA ? 22 : 23; break;
        }
        // PickMarker returns object 0 when no marker carries the id, so the party then starts at
        // object 0's centre.
        int spawnMarker = PickMarker(g, level, spawn, out _);
        BattlefieldObject spawnObject = level.Object(spawnMarker);
        level.PartyStart = spawnObject.Centre;
        level.PartyFacing = 0;
        level.PartyRoom = (sbyte)spawnObject.Room;

        // Only the counts of the first two entries are kept, plus every part of the third. The
        // full entries are still passed to MapKinds below.
        int g1 = s[0].Item3;
        int g2 = s[1].Item2, g2n = s[1].Item3;
        int g3 = s[2].Item1, g3k = s[2].Item2, g3n = s[2].Item3;
        int reinforcementPool = 0;
        // Battlefield 32 moves the third entry's second value into the reinforcement pool and
        // passes g2 - 1 in its place. For example, s[1].Item2 = 4 and s[2].Item2 = 6 give a pool
        // of 6 and a third-kind value of 3.
        if (bf == 32) { reinforcementPool = g3k; g3k = g2 - 1; }

        (int k1, int k2, int k3) = MapKinds(g, 0, s[0], s[1],
            (g3, g3k, g3n));
        // near makes DirectionCode return 2, 3, 6 or 7 instead of 4, 5, 8 or 9.
        bool near = bf is 17 or 19 or 21 or 24 or 26 or 86;
        bool preferB = g.Roll(2) == 1;

        switch (bf)
        {
            case 27:
            {
                // Three separate groups are placed. Markers 2 and 3 each get one creature, of the
                // second and first kinds. Marker 4 gets g1 - 1 of the first kind plus g3n of the
                // third, reinforced from marker 5 in batches of 2 from a pool of 8. Passing k1 in
                // AddGroup's second kind slot makes it the reinforcement kind. That entry is kept
                // even when g1 - 1 is 0, because a reinforcement marker is given.
                int mine = PickMarker(g, level, 2, out _);
                int mover = PickMarker(g, level, 3, out _);
                int energy = PickMarker(g, level, 4, out _);
                int reinforcement = PickMarker(g, level, 5, out _);
                AddGroup(g, level, 0, 0, mine, -1, 0, 0, true, 1,
                    -1, 0, k2, 1, -1, 0);
                AddGroup(g, level, 0, 0, mover, -1, 0, 0, false, 1,
                    -1, 0, k1, 1, -1, 0);
                AddGroup(g, level, 0, 0, energy, reinforcement, 2, 8, false, 1,
                    -1, 0, k1, g1 - 1, k3, g3n);
                break;
            }
            case 30:
            {
                int kind;
                // The marker id depends on preferA and the exact map number. A map not listed
                // gives -1, and PickMarker falls back to object 0 if no object carries that id.
                if (preferA)
                    kind = mapNumber switch
                    {
                        0 => 4, 1 => 2,
                        2 => 10, 3 => 8,
                        100 => 6, 101 => 5,
                        200 or 201 => 10,
                        _ => -1
                    };
                else
                    kind = mapNumber switch
                    {
                        0 => 9, 1 => 2,
                        2 => 10, 3 => 3,
                        100 => 2, 101 => 8,
                        200 or 201 => 10,
                        _ => -1
                    };
                int marker = PickMarker(g, level, kind, out _);
                AddGroup(g, level, 0, 0, marker, -1, 0, 0, true, 1,
                    k1, g1, k2, g2n, k3, g3n);
                break;
            }
            case 32:
            {
                // Forces are split between a side group and a reinforced main group. The side
                // group gets each count halved and rounded down, and the main group gets the rest,
                // so g1 = 5 gives 2 and 3. Only the main group turns the party toward it, and its
                // pool is the value moved aside above.
                int reinforcementId, mainId, sideId;
                if (preferA)
                {
                    reinforcementId = 11;
                    switch (mapNumber)
                    {
                        case 2: (mainId, sideId) = (4, 10); break;
                        case 3: (mainId, sideId) = (5, 9); break;
                        default: (mainId, sideId) = (4, 5); break;
                    }
                }
                else
                {
                    reinforcementId = 12;
                    switch (mapNumber)
                    {
                        case 0: (mainId, sideId) = (8, 9); break;
                        case 3: (mainId, sideId) = (3, 9); break;
                        case 100: (mainId, sideId) = (2, 8); break;
                        case 101: (mainId, sideId) = (5, 8); break;
                        default: (mainId, sideId) = (8, 10); break;
                    }
                }
                int mainMarker = PickMarker(g, level, mainId, out _);
                int sideMarker = PickMarker(g, level, sideId, out _);
                int reinforcement = PickMarker(g, level, reinforcementId, out _);
                AddGroup(g, level, 0, 0, sideMarker, -1, 0, 0, false, 1,
                    k1, g1 / 2, k2, g2n / 2, k3, g3n / 2);
                AddGroup(g, level, 0, 0, mainMarker, reinforcement, 4, reinforcementPool,
                    true, 1, k1, g1 - g1 / 2, k2, g2n - g2n / 2,
                    k3, g3n - g3n / 2);
                break;
            }
            case 34:
            {
                // One reinforced group is placed at the DirectionCode marker. Its reinforcements
                // come from marker 11 or 12, following the same preferA side, in batches of 4 from
                // a pool of 8.
                int direction = DirectionCode(preferA, preferB, near);
                int marker = PickMarker(g, level, direction, out _);
                int reinforcement = PickMarker(g, level,
                    preferA ? 11 : 12, out _);
                AddGroup(g, level, 0, 0, marker, reinforcement, 4, 8, true, 1,
                    k1, g1, k2, g2n, k3, g3n);
                break;
            }
            case 35 or 37:
            {
                // Both battlefields take their two markers from ReinforcedSpot. Battlefield 35
                // drops the third kind, uses batches of 3 and takes its pool from g3k. Battlefield
                // 37 keeps all three kinds, with batches of 4 and a pool of 8.
                var (distant, side) = ReinforcedSpot(preferA, mapNumber);
                int firstMarker = PickMarker(g, level, distant, out _);
                int secondMarker = PickMarker(g, level, side, out _);
                if (bf == 35)
                    AddGroup(g, level, 0, 0, firstMarker, secondMarker, 3,
                        g3k, true, 1, k1, g1, k2, g2n, -1, 0);
                else
                    AddGroup(g, level, 0, 0, firstMarker, secondMarker, 4, 8,
                        true, 1, k1, g1, k2, g2n, k3, g3n);
                break;
            }
            case 36:
            {
                int first = PickMarker(g, level, 6, out _);
                int second = PickMarker(g, level, 7, out _);
                AddGroup(g, level, 0, 0, first, second, 3, g3k, true, 1,
                    k1, g1, k2, g2n, -1, 0);
                break;
            }
            case 38:
            {
                // Map 400 is a type 5 map, and there the group uses marker 6; every other map uses
                // 4.
                int first = PickMarker(g, level,
                    mapNumber == 400 ? 6 : 4, out _);
                int second = PickMarker(g, level, 5, out _);
                AddGroup(g, level, 0, 0, first, second, 4, 12, true, 1,
                    k1, g1, k2, g2n, k3, g3n);
                break;
            }
            case 43:
            {
                int marker = PickMarker(g, level, 2, out _);
                AddGroup(g, level, 0, 0, marker, -1, 0, 0, true, 1,
                    k1, g1, k2, g2n, k3, g3n);
                break;
            }
            default:
            {
                int marker = PickMarker(g, level,
                    DirectionCode(preferA, preferB, near), out _);
                AddGroup(g, level, 0, 0, marker, -1, 0, 0, true, 1,
                    k1, g1, k2, g2n, k3, g3n);
                break;
            }
        }

        // Only battlefield 26 marks the battle as timed.
        if (bf == 26) g.Timed = true;
        // ObjectCount is zeroed only after the last PickMarker call. PickMarker scans just the
        // first ObjectCount objects, so a lookup made after this line would find no marker.
        level.ObjectCount = 0;
        g.Save(level);
        return 1;
    }

    /// <summary>
    /// Returns the marker ids for the reinforced group's position and its reinforcement point. On
    /// side A the second id is 13, except on maps 2 and 3 where it is 11. On side B it is always
    /// 14. Unlisted maps get (5, 13) or (10, 14).
    /// </summary>
    private static (int Distant, int Side) ReinforcedSpot(bool sideA,
        int mapNumber)
    {
        if (sideA)
            return mapNumber switch
            {
                0 => (7, 13), 2 => (4, 11), 3 => (5, 11),
                100 => (4, 13), 302 => (10, 13), _ => (5, 13)
            };
        return mapNumber switch
        {
            0 => (3, 14), 1 => (2, 14), 100 => (9, 14),
            101 => (5, 14), 302 => (9, 14), _ => (10, 14)
        };
    }

    /// <summary>
    /// Registers each entry as a kind on the given level and returns the index AddKind gives. An
    /// entry with a negative id or a count of 0 or less yields -1, which AddGroup treats as absent.
    /// AddKind receives the entry's second value, not its count.
    /// </summary>
    private static (int, int, int) MapKinds(GenerationState g,
        int level, (int, int, int) s1, (int, int, int) s2,
        (int, int, int) s3)
    {
        int sn((int Id, int Kind, int Count) s) => s.Id < 0 || s.Count <= 0
            ? -1 : g.Forces.AddKind(level, s.Id, s.Kind);
        return (sn(s1), sn(s2), sn(s3));
    }

    /// <summary>
    /// Maps three flags to marker ids 2–9. c selects 2, 3, 6 or 7, and otherwise 4, 5, 8 or 9.
    /// Within that set, a chooses the lower two and b the first of those. For example, (true,
    /// false, true) gives 3 and (false, false, false) gives 9.
    /// </summary>
    public static int DirectionCode(bool a, bool b, bool c)
    {
        if (a)
        {
            if (b) return c ? 2 : 4;
            return c ? 3 : 5;
        }
        if (b) return c ? 6 : 8;
        return c ? 7 : 9;
    }

    /// <summary>
    /// Randomises the inner 38 by 38 cells of a street map; a cell with bit 31 set is left as is.
    /// Every test reads the original bits, so rewriting one part of a cell never changes how a
    /// later part of that cell is judged. The low nibble of each byte is rewritten as a tile value,
    /// bits 4–7 hold a second value, and bits 28–29 receive a 0–3 roll when that value survives.
    /// </summary>
    private static void VaryStreetCells(GenerationState g,
        BattlefieldLevel level, int type)
    {
        // Percent chance of a floor decoration: 15 for type 4, 5 for types 1, 5 and 6, and 10 for
        // types 2 and 3.
        int decoration = type == 4 ? 15 : type == 1 || type == 5 || type == 6 ? 5 : 10;
        for (int x = 1; x <= 38; x++)
        for (int y = 1; y <= 38; y++)
        {
            uint bits = level[x, y].Bits;
            if ((bits & 0x80000000u) != 0) continue;
            uint value = bits;

            // Only floors whose high nibble is set are redrawn. The high nibble becomes 1 or 2,
            // and the low nibble becomes 1–5 with the decoration chance, or 0 otherwise. For
            // example, type 4 rolls of 2, 12 and 3 give 0x23.
            if (level.FloorByte(x, y) >> 4 != 0)
            {
                int high = g.Roll(2);
                int low = g.Roll(100) <= decoration ? g.Roll(5) : 0;
                level.SetFloorByte(x, y, (byte)((high << 4) | low));
            }

            int[] shifts = { 0, 8, 16, 24 };
            for (int m = 0; m < 4; m++)
            {
                int shift = shifts[m];
                int old = (int)(bits >> shift) & 15;
                if (old == 0) continue;
                // Nibbles at bit 0 and bit 24 become 10 whatever they held. The other two turn 3
                // into 4 and take a random value otherwise; on type 6, 4 and 5 also become 8 and
                // 9. Zero nibbles stay zero.
                bool east = shift == 0 || shift == 24;
                if (east) old = 10;
                else if (type == 6)
                    old = old switch { 3 => 4, 4 => 8, 5 => 9, _ => g.Roll(3) };
                else
                    old = old == 3 ? 4 : g.Roll(5);
                value = (value & ~(15u << shift)) | ((uint)old << shift);
            }

            // Bits 4–7 are always cleared first. They are restored, with a two-in-three chance,
            // only when the bit 0 and bit 24 nibbles were both zero. On restore, 11 becomes 1–6,
            // 12 becomes 7, and any other value is kept.
            int upper = (int)(bits >> 4) & 15;
            if (upper != 0)
            {
                value &= 0xFFFFFF0Fu;
                if ((bits & 0x0F00000Fu) == 0 && g.Roll(3) > 1)
                {
                    upper = upper switch
                    {
                        11 => g.Roll(6),
                        12 => 7,
                        _ => upper,
                    };
                    value |= (uint)(upper << 4);
                    value |= (uint)(g.Roll(4) - 1) << 28;
                }
            }
            level[x, y] = new BattlefieldCell(value);
        }
    }

    /// <summary>
    /// Builds a one-level outdoor battle on icity.600, with the same turn, spawn and single-group
    /// pattern as the default street case. All three s entries go to MapKinds unchanged, and near
    /// holds only for battlefield 21.
    /// </summary>
    private static int BuildOutdoor(GenerationState g, int bf,
        (int, int, int)[] s)
    {
        BattlefieldLevel level = g.Context.Maps.Load("icity.600");
        MapTurn.Apply(level, g.Roll(8) - 1, turnExitTargets: true);
        level.LevelNumber = 0;
        VaryOutdoorCells(g, level);
        bool preferA = g.Roll(2) == 1;
        BattlefieldObject spawn = level.Object(PickMarker(g, level,
            preferA ? 22 : 23, out _));
        level.PartyStart = spawn.Centre;
        level.PartyFacing = 0;
        level.PartyRoom = (sbyte)spawn.Room;
        (int k1, int k2, int k3) = MapKinds(g, 0, s[0], s[1], s[2]);
        bool near = bf == 21;
        bool preferB = g.Roll(2) == 1;
        AddGroup(g, level, 0, 0,
            PickMarker(g, level, DirectionCode(preferA, preferB, near), out _),
            -1, 0, 0, true, 1, k1, s[0].Item3, k2, s[1].Item3,
            k3, s[2].Item3);
        level.ObjectCount = 0;
        g.Save(level);
        return 1;
    }

    /// <summary>
    /// Object nibbles 11 and 12 survive three times in four, as 1–3 or 5–7; 13 becomes 4 and any
    /// other value is removed. Floors get a style of 1–3, plus a one-in-three stain of 10–14, but
    /// only where no object remains. Every non-zero nibble at bits 0, 8, 16 and 24 becomes 11.
    /// </summary>
    private static void VaryOutdoorCells(GenerationState g,
        BattlefieldLevel level)
    {
        for (int x = 1; x <= 38; x++)
        for (int y = 1; y <= 38; y++)
        {
            uint bits = level[x, y].Bits;
            if ((bits & 0x80000000u) != 0) continue;
            uint value = bits;
            int upper = (int)(bits >> 4) & 15;
            if (upper != 0)
            {
                value &= 0xFFFFFF0Fu;
                upper = upper switch
                {
                    11 => g.Roll(100) > 25 ? g.Roll(3) : 0,
                    12 => g.Roll(100) > 25 ? g.Roll(3) + 4 : 0,
                    13 => 4,
                    _ => 0,
                };
                if (upper != 0)
                {
                    value |= (uint)(upper << 4);
                    value |= (uint)(g.Roll(4) - 1) << 28;
                }
            }
            if (level.FloorByte(x, y) >> 4 != 0)
            {
                int style = g.Roll(3);
                int stain = 0;
                if (upper == 0 && g.Roll(100) <= 33) stain = g.Roll(5) + 9;
                level.SetFloorByte(x, y, (byte)((style << 4) | stain));
            }
            int[] shifts = { 0, 8, 16, 24 };
            for (int i = 0; i < 4; i++)
                if (((bits >> shifts[i]) & 15) != 0)
                    value = (value & ~(15u << shifts[i])) |
                        (11u << shifts[i]);
            level[x, y] = new BattlefieldCell(value);
        }
        // Rectangles are in pixels and become cells by dividing by 32 across and 16 down. Each
        // covered cell's floor byte is forced to 0x40, overwriting the draw above. For example, X
        // 64, Y 32, width 96 and height 32 cover x 2–4 and y 2–3.
        for (int i = 0; i < level.RectangleCount; i++)
        {
            var r = level.Rectangle(i);
            int minX = r.X / 32, minY = r.Y / 16;
            int maxX = minX + r.Width / 32;
            int maxY = minY + r.Height / 16;
            for (int x = minX; x < maxX; x++)
            for (int y = minY; y < maxY; y++)
                level.SetFloorByte(x, y, 0x40);
        }
    }

    /// <summary>
    /// Builds the two-level keep from icity.700 and icity.701 and returns 2. Cells of both levels
    /// are varied before any marker is read.
    /// </summary>
    private static int BuildKeep(GenerationState g, int bf,
        (int, int, int)[] s)
    {
        BattlefieldLevel[] levels =
        {
            g.Context.Maps.Load("icity.700"),
            g.Context.Maps.Load("icity.701"),
        };
        levels[0].LevelNumber = 0;
        levels[1].LevelNumber = 1;
        VaryKeepCells(g, levels, 8, 0, 1);

        bool buildersCourtyard = false;
        int spawn, foundLevel, stairtower = 0;
        switch (bf)
        {
            case 31:
                spawn = 3; foundLevel = 0; buildersCourtyard = true;
                break;
            case 44 or 45:
                // The stairtower marker is 2–7 on level 1, and the same number is excluded from
                // the level 1 enemy markers below.
                stairtower = g.Roll(6) + 1;
                spawn = stairtower;
                foundLevel = 1;
                break;
            default:
                spawn = 2; foundLevel = 0;
                break;
        }
        BattlefieldLevel found = levels[foundLevel];
        BattlefieldObject foundMarker = found.Object(
            PickMarker(g, found, spawn, out _));
        found.PartyStart = foundMarker.Centre;
        found.PartyFacing = 0;
        // Battlefield 31 sets the party's room to -1, empties both levels' part lists and writes
        // 255 into byte 7 of every exit on both levels.
        if (buildersCourtyard)
        {
            found.PartyRoom = -1;
            foreach (BattlefieldLevel level in levels)
            {
                level.PartListCount = 0;
                for (int exit = 0; exit < level.ExitCount; exit++)
                    level.Exit(exit)[7] = 255;
            }
        }
        else found.PartyRoom = (sbyte)foundMarker.Room;

        (int sideBKind, int sideBCount, int sideBSpread) = s[0];
        (int sideKind, int sideCount, int sideSpread) = s[1];
        (int monsterKind, int monsterCount, int monsterSpread) = s[2];

        int hero = -1, escort = -1;
        switch (bf)
        {
            case 33:
            {
                // A level whose bit is set in ClearedLevels (bit 0 for level 0, bit 1 for level 1)
                // gets no forces, so only levels not yet marked cleared are populated.
                g.MarkPersistent();
                if ((g.Context.Memory.ClearedLevels & 1) == 0)
                {
                    int leader = g.Forces.AddKind(0, 24, 1);
                    int monsterA = g.Forces.AddKind(0, sideBKind, sideBCount);
                    int first = PickMarker(g, levels[0], 3, out _);
                    int second = PickMarker(g, levels[0], 4, out _);
                    AddGroup(g, levels[0], 0, 0, first, -1, 0, 0, true, 1,
                        leader, 1, monsterA, sideBSpread, -1, 0);
                    AddGroup(g, levels[0], 0, 0, second, -1, 0, 0, false, 1,
                        monsterA, 2, -1, 0, -1, 0);
                }
                if ((g.Context.Memory.ClearedLevels & 2) == 0)
                {
                    hero = g.Forces.AddKind(1, 27, 1);
                    int monsterA = g.Forces.AddKind(1, sideKind, sideCount);
                    int monsterB = g.Forces.AddKind(1, monsterKind, monsterCount);
                    int first = PickMarker(g, levels[1], 5, out _);
                    int second = PickMarker(g, levels[1], 6, out _);
                    AddGroup(g, levels[1], 1, 0, first, -1, 0, 0, false, 1,
                        hero, 1, monsterA, 2, monsterB, 2);
                    AddGroup(g, levels[1], 1, 0, second, -1, 0, 0, false, 1,
                        -1, 0, monsterA, 2, monsterB, 2);
                }
                break;
            }
            case 44 or 45:
            {
                g.MarkPersistent();
                if ((g.Context.Memory.ClearedLevels & 1) == 0)
                {
                    // hero holds the level 0 kind here. The level 1 block below registers its own
                    // level 1 kind for its groups.
                    hero = g.Forces.AddKind(0, sideKind, sideCount);
                    int monsterA = g.Forces.AddKind(0, monsterKind, monsterCount);
                    int first = PickMarker(g, levels[0], 2, out _);
                    int second = PickMarker(g, levels[0], 5, out _);
                    AddGroup(g, levels[0], 0, 0, first, -1, 0, 0, false, 1,
                        hero, 1, monsterA, 3, -1, 0);
                    AddGroup(g, levels[0], 0, 0, second, -1, 0, 0, false, 1,
                        hero, 1, monsterA, 3, -1, 0);
                }
                if ((g.Context.Memory.ClearedLevels & 2) == 0)
                {
                    escort = g.Forces.AddKind(1, sideBKind, sideBCount);
                    hero = g.Forces.AddKind(1, sideKind, sideCount);
                    int first;
                    // Two distinct markers are drawn from 2–7, neither of them the party's
                    // stairtower. The loops end because at most two of the six values are
                    // excluded.
                    do { first = g.Roll(6) + 1; } while (first == spawn);
                    int second;
                    do { second = g.Roll(6) + 1; }
                    while (second == spawn || second == first);
                    int someSpot = PickMarker(g, levels[1], first, out _);
                    int someOtherSpot = PickMarker(g, levels[1], second, out _);
                    AddGroup(g, levels[1], 1, 0, someSpot, -1, 0, 0, true, 1,
                        hero, 1, escort, 4, -1, 0);
                    AddGroup(g, levels[1], 1, 0, someOtherSpot, -1, 0, 0, false, 1,
                        escort, 2, -1, 0, -1, 0);
                }
                break;
            }
            default:
            {
                (int k1, int k2, int k3) = MapKinds(g, 0, s[0], s[1], s[2]);
                // Battlefield 31 starts the party at marker 3 and places the group at marker 2;
                // other keep battles swap the two. Group counts come from the third element of
                // each entry.
                int marker = PickMarker(g, levels[0],
                    bf == 31 ? 2 : 3, out _);
                AddGroup(g, levels[0], 0, 0, marker, -1, 0, 0, true, 1,
                    k1, sideBSpread, k2, sideSpread, k3, monsterSpread);
                break;
            }
        }

        // Object counts are zeroed only now, after every PickMarker call on both levels.
        foreach (BattlefieldLevel level in levels)
        {
            level.ObjectCount = 0;
            g.Save(level);
        }
        return 2;
    }

    /// <summary>
    /// Loads icity.800, icity.801 or both, depending on battlefield: 28 uses only level 1, 41 and
    /// 42 use both, and any other id uses only level 0. Loaded levels are renumbered from 0, and
    /// start is converted to that numbering before return. So for 28 the party starts at 0 of a
    /// one-level battle, and for 42 at 1 of two.
    /// </summary>
    private static int BuildCastle(GenerationState g, int bf,
        out int start, (int, int, int)[] s)
    {
        int first = 0, last = 1;
        bool builderGateway = false;
        int spawn;
        switch (bf)
        {
            case 28:
                spawn = 21; first = 1; start = 1; builderGateway = true;
                break;
            case 41:
                spawn = 22; start = 0;
                break;
            default:
                if (bf == 42)
                {
                    spawn = 21; start = 1; builderGateway = true;
                }
                else
                {
                    spawn = 21; last = 0; start = 0;
                }
                break;
        }

        BattlefieldLevel[] levels = new BattlefieldLevel[2];
        // levels stays indexed by file number, so a slot outside first..last stays null, and no
        // branch below reads it.
        for (int i = first; i <= last; i++)
        {
            levels[i] = g.Context.Maps.Load($"icity.80{i}");
            levels[i].LevelNumber = i - first;
        }
        VaryKeepCells(g, levels, 9, first, last);

        BattlefieldLevel spawnLevel = levels[start];
        int markerIndex = PickMarker(g, spawnLevel, spawn, out int spawnRank);
        BattlefieldObject marker = spawnLevel.Object(markerIndex);
        spawnLevel.PartyStart = marker.Centre;
        spawnLevel.PartyFacing = 0;
        spawnLevel.PartyRoom = (sbyte)marker.Room;
        // Battlefields 28 and 42 unlock every door of the starting room, and each door those doors
        // name as their partner.
        if (builderGateway)
            UnlockRoomDoors(spawnLevel, spawnLevel.PartyRoom);

        int g2 = s[0].Item3;
        int g3 = s[1].Item1, g3k = s[1].Item2, g3n = s[1].Item3;
        int g4 = s[2].Item1, g4k = s[2].Item2, g4n = s[2].Item3;
        switch (bf)
        {
            case 28:
            {
                (int k2, int k3, int k4) = MapKinds(g, 0, s[0], s[1], s[2]);
                // With first = 1, the lone level is numbered 0, and levelBase 1 makes AddGroup
                // store the group in Groups[0]. A spread of 4 gives a Spread of 64.
                AddGroup(g, levels[1], 1, 1,
                    PickMarker(g, levels[1], 2, out _), -1, 0, 0, true, 4,
                    k2, g2, k3, g3n, k4, g4n);
                break;
            }
            case 29:
            {
                (int k2, int k3, int k4) = MapKinds(g, 0, s[0], s[1], s[2]);
                int direct, leftHelp;
                // spawnRank is the position, counted from 1, of the marker-21 object the party
                // got, and it selects the direct and flanking markers. Ranks outside 1–4 give -1
                // for both.
                switch (spawnRank)
                {
                    case 1: (direct, leftHelp) = (2, 5); break;
                    case 2: (direct, leftHelp) = (4, 5); break;
                    case 3: (direct, leftHelp) = (2, 3); break;
                    case 4: (direct, leftHelp) = (3, 4); break;
                    default: (direct, leftHelp) = (-1, -1); break;
                }
                int first0 = PickMarker(g, levels[0], direct, out _);
                // The flanking group takes each count halved and rounded down, and the direct
                // group takes the rest, so g2 = 7 gives 3 and 4. Only the direct group turns the
                // party toward it.
                int fg2 = g2 / 2, fg3 = g3n / 2, fg4 = g4n / 2;
                int sg2 = g2 - fg2, sg3 = g3n - fg3, sg4 = g4n - fg4;
                AddGroup(g, levels[0], 0, 0,
                    PickMarker(g, levels[0], leftHelp, out _), -1, 0, 0, false,
                    1, k2, fg2, k3, fg3, k4, fg4);
                AddGroup(g, levels[0], 0, 0, first0, -1, 0, 0, true, 1, k2,
                    sg2, k3, sg3, k4, sg4);
                break;
            }
            case 41 or 42:
            {
                g.MarkPersistent();
                if ((g.Context.Memory.ClearedLevels & 1) == 0)
                {
                    int leaderKind = g.Forces.AddKind(0, 24, 1);
                    int sideKind = g.Forces.AddKind(0, g3, g3k);
                    int monsterKind = g.Forces.AddKind(0, g4, g4k);
                    int spot = PickMarker(g, levels[0], 6, out _);
                    AddGroup(g, levels[0], 0, 0, spot, -1, 0, 0, true, 2,
                        leaderKind, 1, sideKind, g3n, monsterKind, g4n);
                }
                // Level 1 gets no forces once bit 1 of ClearedLevels is set. Otherwise kind 75 is
                // registered and flagged by MarkLord before the group is placed at marker 3.
                if ((g.Context.Memory.ClearedLevels & 2) != 0) break;
                int lordKind = g.Forces.AddKind(1, 75, 1);
                MarkLord(g, lordKind);
                int ratmen = g.Forces.AddKind(1, g3, 5);
                int mistmen = g.Forces.AddKind(1, g4, g4k);
                int lordSpot = PickMarker(g, levels[1], 3, out _);
                AddGroup(g, levels[1], 1, 0, lordSpot, -1, 0, 0, true, 1,
                    lordKind, 1, ratmen, g3n, mistmen, g4n);
                break;
            }
            default:
            {
                (int k2, int k3, int k4) = MapKinds(g, 0, s[0], s[1], s[2]);
                int marker0 = PickMarker(g, levels[0], 6, out _);
                AddGroup(g, levels[0], 0, 0, marker0, -1, 0, 0, true, 1,
                    k2, g2, k3, g3n, k4, g4n);
                break;
            }
        }
        for (int i = first; i <= last; i++)
        {
            levels[i].ObjectCount = 0;
            g.Save(levels[i]);
        }
        start = start - first;
        return last - first + 1;
    }

    /// <summary>
    /// Sets the flag on the level 1 kind table entry at the index AddKind returned. Its only caller
    /// passes a level 1 kind.
    /// </summary>
    private static void MarkLord(GenerationState g, int kind)
    {
        g.Forces.Kinds[1][kind].EndsBattleWhenKilled = 1;
    }

    /// <summary>
    /// Rewrites the cells of levels first..last for keep (type 8) or castle (type 9) maps. When two
    /// levels are given, it also links their exits pairwise. paired also decides whether object
    /// values 1 and 2 survive.
    /// </summary>
    private static void VaryKeepCells(GenerationState g,
        BattlefieldLevel[] levels, int type, int first, int last)
    {
        bool paired = last > first;
        // doorway holds the last non-zero object nibble met in scan order. It is not reset per
        // cell or per level, so a later cell's stain can depend on an earlier cell.
        int doorway = 0;
        for (int index = first; index <= last; index++)
        {
        BattlefieldLevel level = levels[index];
        for (int x = 1; x <= 38; x++)
        for (int y = 1; y <= 38; y++)
        {
            uint bits = level[x, y].Bits;
            if ((bits & 0x80000000u) != 0) continue;
            uint value = bits;
            int upper = (int)(bits >> 4) & 15;
            // Object nibbles are remapped to the keep set. Values 1 and 2 survive only in paired
            // maps, 5 and 6 depend on the array index (0 or 1), and unlisted values are removed. A
            // surviving value gets a 0–3 roll in bits 28–29.
            if (upper != 0)
            {
                doorway = upper;
                value &= 0xFFFFFF0Fu;
                upper = upper switch
                {
                    1 => paired ? 10 : 0,
                    2 => paired ? 9 : 0,
                    3 => 7,
                    4 => 8,
                    5 or 6 => index == 0 ? 1 : 2,
                    7 => 2,
                    8 => 3,
                    9 => 4,
                    10 => 11,
                    11 => 13,
                    12 => 12,
                    13 => 1,
                    _ => 0,
                };
                if (upper != 0)
                {
                    value |= (uint)(upper << 4);
                    value |= (uint)(g.Roll(4) - 1) << 28;
                }
            }
            // The floor's high nibble becomes 1, and low values 1–3 become 6–8 while any other low
            // value becomes 0. For example, 0x32 becomes 0x17.
            if (level.FloorByte(x, y) >> 4 != 0)
            {
                int fixture = level.FloorByte(x, y) & 15;
                int light = fixture switch
                {
                    1 => 6,
                    2 => 7,
                    3 => 8,
                    _ => 0,
                };
                level.SetFloorByte(x, y, (byte)(16 | light));
            }
            int[] shifts = { 0, 8, 16, 24 };
            foreach (int shift in shifts)
            {
                int old = (int)(bits >> shift) & 15;
                if (old == 0) continue;
                // Value 2 becomes 11, and 4, 5, 7 and 8 become 6. The exceptions are castle maps,
                // where 4 and 5 at bits 16 and 24 become 8 and 9 and 8 becomes 7. Anything else
                // becomes 0.
                old = old switch
                {
                    2 => 11,
                    4 => type == 9 && shift >= 16 ? 8 : 6,
                    5 => type == 9 && shift >= 16 ? 9 : 6,
                    7 => 6,
                    8 => type == 9 ? 7 : 6,
                    _ => 0,
                };
                value = (value & ~(15u << shift)) | ((uint)old << shift);

                // On castle maps, the nibble just above a non-zero bit 8 or bit 16 nibble is
                // replaced by a stain. Bits 12–15 get 1 with a 4% chance (roll below 5), on index
                // 0 only. Bits 20–23 get 2 after object value 2, and otherwise a 4% chance of 1 on
                // index 0 or of 4 on index 1. In all other cases the stain nibble is cleared.
                if (type == 9 && (shift == 8 || shift == 16))
                {
                    int stain = 0;
                    if (shift == 8)
                    {
                        if (index == 0 && g.Roll(100) < 5) stain = 1;
                    }
                    else if (doorway == 2) stain = 2;
                    else if (index == 0 && g.Roll(100) < 5) stain = 1;
                    else if (index == 1 && g.Roll(100) < 5) stain = 4;
                    value = (value & ~(15u << (shift + 4))) |
                        ((uint)stain << (shift + 4));
                }
            }
            level[x, y] = new BattlefieldCell(value);
        }
        }
        // Exits are paired purely by index: exit i of level 0 goes with exit i of level 1. Each
        // exit gets the other level's number in byte 6 and i in byte 13. Bytes 7–12 are swapped,
        // so each exit now holds what its partner held. Level 1 must have at least as many exits
        // as level 0.
        if (!paired) return;
        BattlefieldLevel low = levels[0], high = levels[1];
        for (int i = 0; i < low.ExitCount; i++)
        {
            Span<byte> exit = low.Exit(i);
            Span<byte> partner = high.Exit(i);
            exit[6] = (byte)high.LevelNumber;
            partner[6] = (byte)low.LevelNumber;
            exit[13] = partner[13] = (byte)i;
            (partner[7], exit[7]) = (exit[7], partner[7]);
            for (int b = 8; b <= 12; b++)
                (partner[b], exit[b]) = (exit[b], partner[b]);
        }
    }

    /// <summary>
    /// Byte 6 of a door is compared as a signed room number, so room -1 matches doors holding 255.
    /// Byte 7 is cleared on each matching door, and on the door whose index is in its byte 12.
    /// </summary>
    private static void UnlockRoomDoors(BattlefieldLevel level, int room)
    {
        for (int i = 0; i < level.DoorCount; i++)
        {
            Span<byte> door = level.Door(i);
            if ((sbyte)door[6] != room) continue;
            door[7] = 0;
            level.Door((sbyte)door[12])[7] = 0;
        }
    }

    /// <summary>
    /// Picks one of the type-101 objects carrying id, chosen uniformly, and returns its object
    /// index. rank reports the chosen marker's position among the matches, counted from 1. With no
    /// match, both are 0. Example: matches at objects 3, 7 and 9 with a roll of 2. The scan stops
    /// when found reaches 8, after seeing object 7, and returns 7.
    /// </summary>
    public static int PickMarker(GenerationState g, BattlefieldLevel level,
        int id, out int rank)
    {
        int count = 0;
        for (int i = 0; i < level.ObjectCount; i++)
            if (IsMarker(level.Object(i), id)) count++;
        if (count == 0)
        {
            rank = 0;
            return 0;
        }
        rank = g.Roll(count);
        int seen = 0;
        int found = 0;
        for (; found < level.ObjectCount && rank > seen; found++)
            if (IsMarker(level.Object(found), id)) seen++;
        return found - 1;
    }

    /// <summary>
    /// Markers are objects of type 101, and id is the value callers search for.
    /// </summary>
    private static bool IsMarker(BattlefieldObject o, int id)
        => o.Type == 101 && o.Id == id;

    /// <summary>
    /// Builds one EnemyGroup from a marker and up to three (kind, count) pairs and adds it to the
    /// force list for levelIndex - levelBase. It returns without adding anything when every kind is
    /// negative, every count is non-positive, or the marker index is outside 0–54.
    /// </summary>
    private static void AddGroup(GenerationState g, BattlefieldLevel level,
        int levelIndex, int levelBase, int marker,
        int reinforcementMarker, int batch, int pool, bool faceParty,
        int spread, int k1, int n1, int k2, int n2, int k3, int n3)
    {
        if (k1 < 0 && k2 < 0 && k3 < 0) return;
        if (n1 <= 0 && n2 <= 0 && n3 <= 0) return;
        if (marker < 0 || marker >= 55) return;
        EnemyGroup group = new();
        BattlefieldObject mark = level.Object(marker);
        // Adding 16 and 8 moves the position to the centre of the marker's 32 by 16 pixel cell.
        group.X = (short)(mark.X + 16);
        group.Y = (short)(mark.Y + 8);
        group.Room = (sbyte)mark.Room;
        group.Spread = (short)(spread << 4);
        group.HasReinforcements = 0;
        // Facing is computed in cells (x / 32, y / 16), from the party start toward the group.
        // When several groups on one level face the party, the last one added decides.
        if (faceParty)
            level.PartyFacing = GenerationState.DirectionBetween(
                level.PartyStart.X / 32, level.PartyStart.Y / 16,
                group.X / 32, group.Y / 16);
        // Entries are packed: present kinds fill slots 0, 1 and 2 in order, so when k1 is absent
        // the second kind lands in slot 0.
        int entry = 0;
        if (k1 >= 0 && k1 < 12 && n1 > 0)
        {
            group.Kinds[0] = (sbyte)k1; group.Counts[0] = (sbyte)n1; entry = 1;
        }
        // The second kind is kept even with a zero count when a reinforcement marker is given,
        // because it also serves as the reinforcement kind.
        if (k2 >= 0 && k2 < 12 && (n2 > 0 || reinforcementMarker >= 0))
        {
            group.Kinds[entry] = (sbyte)k2;
            group.Counts[entry] = (sbyte)n2;
            entry++;
            // Reinforcement data is attached only for reinforcement marker indices 0–11. A higher
            // index keeps the entry but attaches no reinforcement.
            if (reinforcementMarker >= 0 && reinforcementMarker < 12)
            {
                BattlefieldObject r = level.Object(reinforcementMarker);
                group.HasReinforcements = 1;
                group.ReinforcementKind = (sbyte)k2;
                group.Byte15 = 16;
                group.ReinforcementX = (short)(r.X + 16);
                group.ReinforcementY = (short)(r.Y + 8);
                group.ReinforcementBatch = (sbyte)batch;
                group.ReinforcementPool = (sbyte)pool;
                // Reinforcements face from their arrival point toward the party start, the reverse
                // of the party-facing calculation above.
                group.ReinforcementFacing = (sbyte)
                    GenerationState.DirectionBetween(
                        group.ReinforcementX / 32, group.ReinforcementY / 16,
                        level.PartyStart.X / 32, level.PartyStart.Y / 16);
            }
        }
        if (k3 >= 0 && k3 < 12 && n3 > 0)
        {
            group.Kinds[entry] = (sbyte)k3; group.Counts[entry] = (sbyte)n3; entry++;
        }
        // A group with no valid entry is dropped.
        if (entry > 0) g.Forces.Groups[levelIndex - levelBase].Add(group);
    }
}
