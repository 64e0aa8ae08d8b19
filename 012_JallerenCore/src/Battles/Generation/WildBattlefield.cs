/*
 * Builds a wilderness battle level in fixed stages that share one MapPlan. First a terrain is
 * chosen, either the world terrain or a battlefield override. Then a map file is picked by family
 * and a three-digit number, outdoor floor and wall tiles are set and varied cell by cell, and
 * placeholder furniture is thinned and resolved into tile slots. Last, enemy groups and the party
 * start are placed on marker objects. MapPlan carries Terrain, the map digits and the Special flag
 * from stage to stage, so the stages must run in the order Build calls them. Enemy specifications
 * arrive as three (type, quality, count) triples, and some battlefields overwrite them before
 * groups are filled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// Wilderness battlefield builder.  Each battlefield picks a wild map family,
/// sets up the outdoor tiles and furniture by terrain, and populates the
/// force groups.
/// </summary>
public static class WildBattlefield
{
  /// <summary>
  /// Family codes index both FamilyNames and FamilyMaps. Code 0 means no family chosen yet, and
  /// LoadMap replaces it before either array is read.
  /// </summary>
  const int GenericFamily = 1, MountainFamily = 2, MarshFamily = 3,
    SpecialFamily = 4, SabbatFamily = 5, GateFamily = 6, WallFamily = 7;

  /// <summary>
  /// Three-letter parts of the map file name, one per family code; entry 0 is unused.
  /// </summary>
  static readonly string[] FamilyNames = { "---", "gen", "mtn", "msh", "spc", "sab",
    "gat", "wal" };
  /// <summary>
  /// Number of maps each family has. It is the die size for a random units digit, and a forced
  /// units digit larger than it is discarded.
  /// </summary>
  static readonly int[] FamilyMaps = { 0, 6, 4, 4, 6, 7, 2, 4 };

  /// <summary>
  /// Builds a wild battlefield.  The enemy specifications are (type, quality,
  /// count) triples.  Returns nonzero once the level has been built.
  /// </summary>
  public static int Build(GenerationState g, int battlefield,
    (int Type, int Quality, int Count)[] specs)
  {
    // The plan fills in stages. Terrain comes first because LoadMap and both tile stages read it,
    // and the map digits are set before PlaceForces reads Tens.
    var plan = new MapPlan();
    ChooseTerrain(g, battlefield, plan);

    var level = LoadMap(g, battlefield, plan);

    // Floor variation must run before furniture replacement, because ReplaceCell writes its marker
    // into the low nibble of floor bytes that VaryFloor has already rewritten.
    WriteOutdoorTiles(g, level, plan);
    // Besides placing furniture, this sets plan.Special, which PlaceForces folds into the layout
    // flag.
    ReplaceFurniture(g, battlefield, level, plan);
    PlaceForces(g, battlefield, level, plan, new EnemySpecs(specs));
    // Cleared only after every stage has looked up map objects, since SpecialObjectId walks
    // ObjectCount entries and all markers are read as objects.
    level.ObjectCount = 0;

    g.Save(level);
    return 1;
  }

  /* ---------------------------------------------------------------------
   * Terrain selection
   *
   * Several battlefields specify a terrain of their own, ignoring the world
   * map.  A few also set the SABBAT body of works.
   * ------------------------------------------------------------------ */
  static void ChooseTerrain(GenerationState g, int bf, MapPlan plan)
  {
    // Starts from the world map terrain, and only the battlefields below replace it. The Sabbat
    // flag only changes which furniture group ReplaceFurniture loads.
    plan.Terrain = g.Context.WorldTerrain;
    plan.SabbatSet = false;

    switch (bf)
    {
      case 51 or 63 or 64 or 65:
      case (>= 69 and <= 81):
      case (>= 111 and <= 115):
        plan.SabbatSet = true;
        break;

      case 53:
        plan.Terrain = 20;
        break;

      case 56:
        // Battlefield 56 changes the terrain only when the world terrain is a road.
        if (plan.Terrain == Terrain.Road)
          plan.Terrain = 17;
        break;

      case 59:
        plan.Terrain = 14;
        break;

      case (66 or 67):
        plan.Terrain = 8;
        break;
    }
  }

  /* ---------------------------------------------------------------------
   * Map selection and loading
   *
   * A battlefield sets some combination of hundreds, tens and units digits
   * of the map name; a family is picked by terrain when none is set.
   * ------------------------------------------------------------------ */
  static BattlefieldLevel LoadMap(GenerationState g, int bf, MapPlan plan)
  {
    // A zero family after this switch leaves the choice to terrain. Cases that set only Tens (52,
    // 65, 111 to 113) still go through terrain selection, which checks that digit.
    int family = 0;
    switch (bf)
    {
      // Units set here are final: the forced map and the random roll below only fill a units digit
      // that is still zero or less.
      case 50 or 85: family = SpecialFamily; plan.Units = g.Roll(2) + 2; break;
      case 52 or 65 or (>= 111 and <= 113):
        plan.Tens = 1;
        break;
      case 54: family = SpecialFamily; plan.Units = 1; break;
      case 55: family = SpecialFamily; plan.Units = 2; break;
      case 58: family = MountainFamily; plan.Hundreds = 2; break;
      case 62 or 117 or 121:
        family = SpecialFamily; plan.Units = g.Roll(2) + 4; break;
      case 70 or 71: family = MountainFamily; break;
      case 72 or 114: family = SabbatFamily; plan.Units = 1; break;
      case 73 or 79 or 80: family = SabbatFamily; plan.Units = 2; break;
      case 74: family = SabbatFamily; plan.Units = 3; break;
      case 75: family = SabbatFamily; plan.Units = 4; break;
      case 76: family = SabbatFamily; plan.Units = 5; break;
      case 77: family = SabbatFamily; plan.Units = 6; break;
      case 78 or 115: family = SabbatFamily; plan.Units = 7; break;
      case 82 or 84: family = WallFamily; break;
      case 83: family = GateFamily; break;

      case ((>= 97 and <= 99) or 116):
        plan.Hundreds = 3; plan.Tens = 1; family = GenericFamily; break;
    }

    // ChooseFamilyByTerrain starts from the generic family and only assigns nonzero codes, so
    // family is nonzero from here on.
    if (family == 0)
      family = ChooseFamilyByTerrain(g, plan);

    // A positive ForceMap supplies its last digit as the units. For example, ForceMap 13 gives
    // units 3, which is kept for a family with 4 or more maps but cleared for the gate family with
    // 2, which then falls back to a roll.
    if (plan.Units <= 0 && g.Context.ForceMap > 0)
    {
      plan.Units = g.Context.ForceMap % 10;
      if (FamilyMaps[family] < plan.Units)
        plan.Units = 0;
    }

    // A units digit that is still unset is rolled, using the family's map count as the die size.
    if (plan.Units <= 0)
      plan.Units = g.Roll(FamilyMaps[family]);

    // Hundreds defaults to 1 in MapPlan. Example: battlefield 58 sets the mountain family and
    // Hundreds 2 while Tens stays 0, so a units roll of 3 gives 203 and the file iwildmtn.203.
    int number = (plan.Hundreds * 10 + plan.Tens) * 10 + plan.Units;
    return g.Context.Maps.Load($"iwild{FamilyNames[family]}.{number:000}");
  }

  static int ChooseFamilyByTerrain(GenerationState g, MapPlan plan)
  {
    // Returns the generic family unless the terrain picks another one, and may also set the plan's
    // digits as a side effect.
    int family = GenericFamily;
    switch (plan.Terrain)
    {
      case 2 or 3 or 25:
        // A Tens of 1 already set by the battlefield blocks the special family here and the
        // mountain family in the cases below.
        if (plan.Tens == 0)
        {
          family = SpecialFamily;
          plan.Units = g.Roll(2) + 2;
        }
        break;
      case 4 or 5:
        family = MarshFamily;
        break;
      case 7 or 16 or 17:
        plan.Hundreds = 2;
        break;
      case 8 or 9:
        plan.Tens = 1;
        break;
      case 10 or 11:
        if (plan.Tens == 0 && g.Roll(10) > 5)
          plan.Tens = 1;
        break;
      case 15:
        if (g.Roll(10) > 5)
          plan.Hundreds = 2;
        break;
      case 18:
        if (plan.Tens == 0)
          family = MountainFamily;
        else
          plan.Hundreds = 2;
        break;
      case 19 or 20:
        if (plan.Tens == 0)
        {
          family = MountainFamily;
          if (g.Roll(10) > 5)
            plan.Hundreds = 2;
        }
        else
          plan.Hundreds = 2;
        break;
      case 21 or 22 or 23:
        // Both branches set Hundreds 2; the Tens digit only decides whether the mountain family
        // replaces the generic one.
        if (plan.Tens == 0)
        {
          plan.Hundreds = 2;
          family = MountainFamily;
        }
        else
          plan.Hundreds = 2;
        break;
      case 24:
        plan.Hundreds = 3;
        break;
    }
    return family;
  }

  /* ---------------------------------------------------------------------
   * Outdoor map setup
   *
   * Every wilderness map uses the outdoor tile sets; the background follows
   * the month, and the floor and the wall tops vary from tile to tile.
   * ------------------------------------------------------------------ */
  static void WriteOutdoorTiles(GenerationState g, BattlefieldLevel level, MapPlan plan)
  {
    var d = g.Terrain;

    // Background palette by month number: months 0 to 2, 10 and 11 give 9; months 3, 8 and 9 give
    // 8; all other months give 1.
    var palette = g.Context.Month switch
    {
      0 or 1 or 2 or 10 or 11 => 9,
      3 or 8 or 9 => 8,
      _ => 1
    };
    d.BackgroundPalette = palette;

    d.SetSetName(TileKind.Floor, "out");
    // floorStyle is handed to VaryFloor, where it picks the range RandomGrass uses. Terrains 4 and
    // 5 give 2, terrains 6 and 7 give 1, and all others give 0.
    int floorStyle;
    switch (plan.Terrain)
    {
      case 4 or 5:
        SetTiles(d, TileKind.Floor, 1, 3, 4, 5);
        floorStyle = 2;
        break;
      case 6 or 7:
        SetTiles(d, TileKind.Floor, 1, 6, 7, 8);
        floorStyle = 1;
        break;
      default:
        SetTiles(d, TileKind.Floor, 1, 0, 1, 2);
        floorStyle = 0;
        break;
    }
    // Floor slots 4 and 5 get tiles 9 and 10 for every terrain, after slots 1 to 3 have been set
    // by terrain above.
    SetTiles(d, TileKind.Floor, 4, 9, 10);

    d.SetSetName(TileKind.FloorDecoration, "out");
    SetTiles(d, TileKind.FloorDecoration, 2, 19, 20, 21, 22, 23,
      18, 8, 9, 10, 11, 12, 13, 16, 17);

    d.SetSetName(TileKind.NorthWall, "out");
    d.SetTile(TileKind.NorthWall, 1, 0);
    // Slot 2 of the north wall is chosen at random, and the west wall copies that choice below so
    // the two walls match.
    d.SetTile(TileKind.NorthWall, 2, g.Roll(10) > 5 ? 1 : 2);
    SetTiles(d, TileKind.NorthWall, 3, 3, 4, 5);

    d.SetSetName(TileKind.NorthWallDecoration, "out");
    d.SetTile(TileKind.NorthWallDecoration, 1, 0);

    d.SetSetName(TileKind.WestWall, "out");
    d.SetTile(TileKind.WestWall, 1, 0);
    // Reads the north wall's slot 2 back, so this line must come after the north wall setup.
    d.SetTile(TileKind.WestWall, 2, d.Tile(TileKind.NorthWall, 2) == 1 ? 1 : 2);
    d.SetTile(TileKind.WestWall, 3, 3);

    // Only cells 1 to 38 are varied, so the neighbours that VaryWalls touches at x - 1 and x + 1
    // lie in columns 0 to 39.
    for (int x = 1; x <= 38; x++)
      for (int y = 1; y <= 38; y++)
      {
        VaryFloor(g, level, x, y, floorStyle);
        VaryWalls(level, x, y);
      }
  }

  /// <summary>
  /// Gives each floor tile an individual appearance, keeping its markers
  /// while its visual changes.
  /// </summary>
  static void VaryFloor(GenerationState g, BattlefieldLevel level,
    int x, int y, int style)
  {
    // The floor byte keeps a look in its high nibble and a tile code in its low nibble. Codes 1 to
    // 9 map to fixed tiles, and any other code becomes random grass.
    byte floor = level.FloorByte(x, y);
    int look = floor >> 4;
    int tile = (floor & 15) switch
    {
      1 => 14,
      2 => 15,
      3 => 8,
      4 => 9,
      5 => 10,
      6 => 11,
      7 => 12,
      8 => 13,
      9 => 7,
      _ => RandomGrass(g, style)
    };
    // Looks 2 and 3 are kept, as looks 5 and 4 on a bare tile 0; every other look is rerolled.
    // Example: 0x23 becomes 0x50, while 0x13 turns tile code 3 into tile 8 and gets a random look,
    // giving for instance 0x28.
    switch (look)
    {
      case 2:
        look = 5;
        tile = 0;
        break;
      case 3:
        look = 4;
        tile = 0;
        break;
      default:
        look = g.Roll(3);
        break;
    }
    level.SetFloorByte(x, y, (byte)((look << 4) | tile));
  }

  static int RandomGrass(GenerationState g, int style)
  {
    // Plain grass tile 0 is kept unless the four-sided roll comes up 1. Otherwise style 0 adds 2
    // to a four-sided roll, and the other styles add 1 to a five-sided roll.
    if (g.Roll(4) != 1)
      return 0;
    return style != 0 ? g.Roll(5) + 1 : g.Roll(4) + 2;
  }

  /// <summary>Varies each wall cell's top surface.</summary>
  static void VaryWalls(BattlefieldLevel level, int x, int y)
  {
    // Each of the four bytes of Bits holds a wall tile code in its low nibble. Only those nibbles
    // change here, so the furniture code in bits 4 to 7 and the orientation in bits 28 and 29,
    // both used by ReplaceCell, survive.
    uint bits = level[x, y].Bits;
    for (int shift = 0; shift <= 24; shift += 8)
    {
      uint tile = (bits >> shift) & 0xF;
      if (tile == 0)
        continue;
      // Codes 2 and 3 swap, codes 4 and 5 stay, and any other nonzero code becomes 1. A zero
      // nibble means no wall and is skipped.
      tile = tile switch
      {
        2 => 3,
        3 => 2,
        4 => 4,
        5 => 5,
        _ => 1
      };
      bits = (bits & ~(0xFu << shift)) | (tile << shift);
      // In the third byte, tile 4 sets bit 20 on the cell to the left and tile 5 sets bit 12 on
      // the cell to the right. Both are high-nibble bits, so a later VaryWalls call on that
      // neighbour does not undo them.
      if (shift == 16)
      {
        if (tile == 4)
          level[x - 1, y] = new BattlefieldCell(level[x - 1, y].Bits | 0x10_0000);
        else if (tile == 5)
          level[x + 1, y] = new BattlefieldCell(level[x + 1, y].Bits | 0x1000);
      }
    }
    level[x, y] = new BattlefieldCell(bits);
  }

  /// <summary>
  /// Writes the listed tiles into consecutive slots starting at first; for example, first 1 with
  /// tiles 0, 1, 2 fills slots 1, 2 and 3.
  /// </summary>
  static void SetTiles(TerrainDescription d, TileKind kind, int first, params int[] tiles)
  {
    for (int i = 0; i < tiles.Length; i++)
      d.SetTile(kind, first + i, tiles[i]);
  }

  /* ---------------------------------------------------------------------
   * Furniture replacement
   *
   * The outdoor furniture groups share one layout.  A map is built with
   * placeholder furniture codes; these are then replaced at random with the
   * tiles of the group, and some features are removed outright.
   * ------------------------------------------------------------------ */
  static void ReplaceFurniture(GenerationState g, int bf, BattlefieldLevel level, MapPlan plan)
  {
    var d = g.Terrain;
    int tileset;
    // The marsh terrains 4 and 5 take group c even on Sabbat battlefields. The tileset number
    // chosen here steers facingBase in AssignSlots and the code 11 choice in ReplaceCell.
    switch (plan.Terrain)
    {
      case 4 or 5:
        d.SetSetName(TileKind.Furniture, "outgrpc");
        tileset = 3;
        break;
      case var _ when plan.SabbatSet:
        d.SetSetName(TileKind.Furniture, "outgrpb");
        tileset = 4;
        break;
      default:
        d.SetSetName(TileKind.Furniture, "outgrpa");
        tileset = 0;
        break;
    }

    // Counting must come first, so that AssignSlots reserves slots only for the special codes the
    // map actually contains.
    var counts = CountPlaceholders(bf, level);
    var slots = AssignSlots(g, d, plan, counts, tileset);
    var thinning = ThinningFor(plan.Terrain, g.Context.ForceMap);
    // Reset before the cell loop. ReplaceCell sets it when it places a code 16 to 19 feature or
    // the battlefield 61 marker.
    plan.Special = false;

    for (int x = 1; x <= 38; x++)
      for (int y = 1; y <= 38; y++)
        ReplaceCell(g, bf, level, plan, d, slots, thinning, x, y);
  }

  /// <summary>
  /// Looks for an object of type 102 at this cell's pixel position, with cells 32 by 16 pixels in
  /// size, and returns its Id. Both CountPlaceholders and ReplaceCell use it to turn placeholder 15
  /// into a specific code.
  /// </summary>
  static int? SpecialObjectId(BattlefieldLevel level, int x, int y)
  {
    int count = (sbyte)level.ObjectCount;
    for (int id = 0; id < count; id++)
    {
      var row = level.Object(id);
      if (row.Type == 102 && row.X == x * 32 && row.Y == y * 16)
        return row.Id;
    }
    return null;
  }

  /// <summary>
  /// Counts the placeholder codes a map uses, so the free tile slots can be
  /// spread across those still needed.
  /// </summary>
  static Dictionary<int, int> CountPlaceholders(int bf, BattlefieldLevel level)
  {
    var count = new Dictionary<int, int>();
    void Add(int code) => count[code] = count.GetValueOrDefault(code) + 1;

    // These battlefields count one code for their placeholder 15 even without a matching object,
    // the same codes ReplaceCell substitutes when no object matches.
    switch (bf)
    {
      case 54: Add(17); break;
      case 57 or 65 or (>= 111 and <= 113): Add(19); break;
      case 67: Add(16); break;
    }

    for (int x = 1; x <= 38; x++)
      for (int y = 1; y <= 38; y++)
      {
        var cell = level[x, y];
        int code = cell.Furniture;
        // Placeholder 15 counts as the Id of the special object found on its cell, if there is
        // one.
        if (code == 15)
        {
          int? id = SpecialObjectId(level, x, y);
          if (id is int i)
            code = i;
        }
        // The two bridge directions, 7 and 8, share one tile slot, so both are counted under 7.
        if (code is 5 or 6 or 9 or 10 or 16 or 17 or 18 or 19)
          Add(code);
        else if (code is 7 or 8)
          Add(7);
      }

    return count;
  }

  /// <summary>Assigns the free slots of the tileset to the special rows.</summary>
  static FurnitureSlots AssignSlots(GenerationState g, TerrainDescription d,
    MapPlan plan, Dictionary<int, int> counts, int tileset)
  {
    // counts only holds codes that appeared on the map; any absent code reads as zero.
    int Used(int code) => counts.GetValueOrDefault(code);

    void Tile(int slot, int tile) => d.SetTile(TileKind.Furniture, slot, tile);

    var s = new FurnitureSlots { Tileset = tileset };
    // Slots 1 to 4 always hold tiles 0 to 3, matching placeholder codes 1 to 4, which ReplaceCell
    // uses as slot numbers directly.
    for (int t = 1; t <= 4; t++)
      Tile(t, t - 1);

    // Special rows fill slots upward from 5 and downward from 15, and whatever lies between is
    // split into classes. Example: a map using codes 9 and 7 takes slots 15 and 5, leaving slots 6
    // to 14, so free is 9 and the split is 3, 2 and 4.
    int next = 5;
    int top = 15;

    // Code 9 can only take slot 15, so the downward rows start at 14 only when code 9 is used.
    if (Used(9) > 0)
    {
      s.Special9 = 15;
      top = 14;
      Tile(15, 15);
    }
    if (Used(10) > 0)
    {
      s.Special10 = top--;
      Tile(s.Special10, 16);
    }
    if (Used(16) > 0)
    {
      s.Special16 = top--;
      Tile(s.Special16, 11);
    }
    if (Used(17) > 0)
    {
      s.Special17 = top--;
      Tile(s.Special17, 12);
    }
    if (Used(5) > 0)
    {
      s.Special5 = next++;
      Tile(s.Special5, 18);
    }
    if (Used(6) > 0)
    {
      s.Special6 = next++;
      Tile(s.Special6, 19);
    }
    if (Used(7) > 0)
    {
      s.SpecialBridge = next++;
      Tile(s.SpecialBridge, 10);
    }
    if (Used(18) > 0)
    {
      s.Special18 = next++;
      Tile(s.Special18, 17);
    }
    if (Used(19) > 0)
    {
      s.Special19 = next++;
      Tile(s.Special19, 13);
    }

    // Split the remaining slots into three classes.
    int free = top - next + 1;
    (s.CountA, s.CountB, s.CountC) = free switch
    {
      1 => (1, 0, 0),
      2 => (1, 0, 1),
      3 => (1, 1, 1),
      4 => (1, 1, 2),
      5 => (2, 1, 2),
      6 => (3, 1, 2),
      7 => (3, 1, 3),
      8 => (3, 2, 3),
      9 => (3, 2, 4),
      10 or 11 => (4, 2, 4),
      _ => (0, 0, 0)
    };

    // Shuffled tiles for the first class and an ordering for the second.
    var classA = new[] { 5, 6, 7, 8 };
    for (int j = 3; j > 0; j--)
    {
      int other = g.Roll(j + 1) - 1;
      if (other != j)
        (classA[j], classA[other]) = (classA[other], classA[j]);
    }
    // Class B holds at most the two tiles 4 and 9, in random order.
    var classB = g.Roll(2) == 1 ? new[] { 4, 9 } : new[] { 9, 4 };

    // Shuffled tiles for the third class, offset by the terrain.
    var classC = new[] { 0, 1, 2, 3 };
    for (int j = 3; j > 1; j--)
    {
      int other = g.Roll(j);
      if (other != j)
        (classC[j], classC[other]) = (classC[other], classC[j]);
    }
    // Class C tiles are 0 to 3 plus this base: 30 for group c and 20 for group b. For group a the
    // base depends on terrain and is random for terrains 2, 3 and 25.
    int facingBase = tileset == 3 ? 30
      : tileset == 4 ? 20
      : plan.Terrain switch
      {
        2 or 3 or 25 => g.Roll(2) == 1 ? 30 : 20,
        8 or 10 or 12 or 14 or 18 => 30,
        _ => 20
      };

    // The classes take adjacent slots, A then B then C, so ReplaceCell can pick across A and B
    // with a single range. Each loop also stops at top, although every entry of the split table
    // already fits its free count.
    s.FirstA = next;
    for (int i = 0; s.CountA > i && top >= next; i++)
      Tile(next++, classA[i]);

    // The first slot after class A is passed to SetAnimatedBelow, so this call must come between
    // the A and B loops.
    d.SetAnimatedBelow(TileKind.Furniture, next);

    s.FirstB = next;
    for (int i = 0; s.CountB > i && top >= next; i++)
      Tile(next++, classB[i]);

    s.FirstC = next;
    for (int i = 0; s.CountC > i && top >= next; i++)
      Tile(next++, classC[i] + facingBase);

    return s;
  }

  /// <summary>
  /// Percent chances per placeholder code. A RemoveN chance clears that feature, and a ReplaceN
  /// chance turns a surviving code 12 or 13 into code BecomesN.
  /// </summary>
  readonly record struct Thinning(int Remove12, int Remove13, int Remove11,
    int Remove14, int Replace12, int Replace13, int Becomes12, int Becomes13);

  static Thinning ThinningFor(int terrain, int forceMap)
  {
    // By default codes 11 to 14 are removed 10 percent of the time and nothing is replaced.
    // Terrain 4, for example, sets Remove13 to 0 and Replace13 to 100 with Becomes13 14, so its
    // code 13 features become code 14 ones.
    var p = new Thinning(10, 10, 10, 10, 0, 0, 12, 13);
    switch (terrain)
    {
      case 4:
        p = p with { Remove13 = 0, Replace12 = 100, Replace13 = 100,
          Becomes12 = 11, Becomes13 = 14, Remove11 = 25 };
        break;
      case 6 or 7:
        p = p with { Remove13 = 20, Remove11 = 25, Remove12 = 70,
          Replace12 = 70, Replace13 = 100, Becomes12 = 11, Becomes13 = 11 };
        break;
      case 8 or 9:
        p = p with { Remove12 = 80, Remove13 = 50, Remove11 = 50,
          Replace13 = 100, Becomes13 = 12 };
        break;
      case 10 or 11:
        p = p with { Remove12 = 40, Remove13 = 30, Remove11 = 20 };
        break;
      case 12 or 13:
        p = p with { Remove12 = 20, Remove13 = 8, Remove11 = 15,
          Replace13 = 22, Becomes13 = 12 };
        break;
      case 22 or 23:
        p = p with { Remove12 = 20, Remove13 = 20, Replace12 = 50, Replace13 = 50,
          Becomes12 = 11, Becomes13 = 11 };
        break;
      case 24:
        p = p with { Remove11 = 20, Remove12 = 20, Replace13 = 10, Becomes13 = 11 };
        break;
    }

    // A forced map keeps all its features.
    if (forceMap >= 10)
      p = p with { Remove11 = 0, Remove12 = 0, Remove13 = 0, Remove14 = 0,
        Replace12 = 0, Replace13 = 0 };

    return p;
  }

  /// <summary>
  /// Resolves one cell's placeholder code, bits 4 to 7, into a furniture slot with a random
  /// orientation. Codes 11 to 14 are thinned first and code 15 is resolved first.
  /// </summary>
  static void ReplaceCell(GenerationState g, int bf, BattlefieldLevel level,
    MapPlan plan, TerrainDescription d, FurnitureSlots s, Thinning thin, int x, int y)
  {
    int marker = 0;    // special floor marker to write, 0 for none
    uint bits = level[x, y].Bits;
    int placeholder = (int)(bits >> 4) & 0xF;

    switch (placeholder)
    {
      case 12:
        // Removal and replacement use separate rolls, so only survivors can be replaced. With
        // Remove12 70 and Replace12 70, about 30 percent of the features survive and about 21
        // percent become the Becomes12 code.
        if (g.Roll(100) <= thin.Remove12)
          placeholder = 0;
        else if (g.Roll(100) <= thin.Replace12)
          placeholder = thin.Becomes12;
        break;
      case 13:
        if (g.Roll(100) <= thin.Remove13)
          placeholder = 0;
        else if (g.Roll(100) <= thin.Replace13)
          placeholder = thin.Becomes13;
        break;
      case 11:
        if (g.Roll(100) <= thin.Remove11)
          placeholder = 0;
        break;
      case 14:
        if (g.Roll(100) <= thin.Remove14)
          placeholder = 0;
        break;
      case 15:
        if (SpecialObjectId(level, x, y) is int id)
          placeholder = id;
        // When no object matched, these battlefields supply the code themselves. Battlefield 61
        // instead leaves 15, which falls to tile 0, and records floor marker 7.
        if (placeholder == 15)
          switch (bf)
          {
            case 54:
              placeholder = 17;
              break;
            case 57 or 65 or (>= 111 and <= 113):
              placeholder = 19;
              break;
            case 67:
              placeholder = 16;
              break;
            case 61:
              marker = 7;
              plan.Special = true;
              break;
          }
        break;
    }

    // Each feature may sit on any of its four faces.
    int orientation = g.Roll(4) - 1;

    // Codes 1 to 4 map to fixed slots 1 to 4. Special codes use the slots AssignSlots reserved for
    // them, and the class codes draw from the class slot ranges.
    int tile;
    switch (placeholder)
    {
      case 1 or 2 or 3 or 4:
        tile = placeholder;
        break;
      case 5:
        tile = s.Special5;
        break;
      case 6:
        tile = s.Special6;
        break;
      // Codes 7 and 8 share the bridge slot and differ only in orientation, 0 or 1.
      case 7:
        tile = s.SpecialBridge;
        orientation = 0;
        break;
      case 8:
        tile = s.SpecialBridge;
        orientation = 1;
        break;
      case 9:
        tile = s.Special9;
        break;
      case 10:
        tile = s.Special10;
        break;
      case 11:
        // With group c, code 11 draws only from class B. Otherwise it draws from the adjacent A
        // and B slots together, FirstA up to FirstA + CountA + CountB - 1.
        tile = s.Tileset == 3 ? g.Roll(s.CountB) + s.FirstB - 1
          : g.Roll(s.CountB + s.CountA) + s.FirstA - 1;
        break;
      case 12:
        // Skips the first class C slot, which code 13 uses alone.
        tile = g.Roll(s.CountC - 1) + s.FirstC;
        break;
      case 13:
        tile = s.FirstC;
        break;
      case 14:
        tile = g.Roll(s.CountA) + s.FirstA - 1;
        break;
      case 16:
        tile = s.Special16;
        plan.Special = true;
        break;
      case 17:
        tile = s.Special17;
        plan.Special = true;
        break;
      case 18:
        tile = s.Special18;
        plan.Special = true;
        break;
      case 19:
        tile = s.Special19;
        plan.Special = true;
        break;
      default:
        tile = 0;
        break;
    }

    // An empty slot reads as negative, so the tile steps down to the nearest lower slot that holds
    // a tile, or stops at 0.
    while (d.Tile(TileKind.Furniture, tile) < 0 && tile != 0)
      tile--;

    // The tile goes into bits 4 to 7, where the placeholder was, and the orientation goes into
    // bits 28 and 29.
    bits = (bits & ~0xF0u) | ((uint)tile << 4);
    bits = (bits & ~0x3000_0000u) | (((uint)orientation & 3) << 28);
    level[x, y] = new BattlefieldCell(bits);

    // Only the low nibble of the floor byte is replaced, so the look VaryFloor chose is kept.
    if (marker != 0)
      level.SetFloorByte(x, y,
        (byte)((level.FloorByte(x, y) & 0xF0) | marker));
  }

  /* ---------------------------------------------------------------------
   * Forces
   *
   * Each battlefield chooses its enemy specifications and a layout; the
   * enemies are then spread over up to five groups, each on a marker, with
   * optional reinforcements.
   * ------------------------------------------------------------------ */
  static void PlaceForces(GenerationState g, int bf, BattlefieldLevel level,
    MapPlan plan, EnemySpecs e)
  {
    // A tens digit of 1 or a placed special feature sends layouts 46, 47 and 48 into their first
    // branch.
    bool flag = plan.Tens == 1 || plan.Special;
    // The layout is chosen from the caller's specifications, before ChooseEnemies may overwrite
    // them.
    int layout = LayoutType(bf, ref flag, e);
    ChooseEnemies(g, bf, e);
    var placement = PlanPlacement(g, layout, flag, e);

    // The party starts at the picked marker object's position plus 16 and 8, and its cell is that
    // position divided by 32 and 16.
    var start = level.Object(CityBattlefield.PickMarker(g, level, placement.PartyMarker, out _));
    level.PartyStart = new MapPoint(start.X + 16, start.Y + 8);
    level.PartyFacing = 0;
    level.PartyRoom = (sbyte)start.Room;
    int partyX = level.PartyStart.X / 32;
    int partyY = level.PartyStart.Y / 16;

    // A specification gets a force kind only when its type is set and its count is positive.
    // Otherwise its kind stays -1 and AddGroup skips it.
    int kind1 = e.Type1 >= 0 && e.Count1 > 0 ? g.Forces.AddKind(0, e.Type1, e.Quality1) : -1;
    int kind2 = e.Type2 >= 0 && e.Count2 > 0 ? g.Forces.AddKind(0, e.Type2, e.Quality2) : -1;
    int kind3 = e.Type3 >= 0 && e.Count3 > 0 ? g.Forces.AddKind(0, e.Type3, e.Quality3) : -1;

    int firstX = 0;
    // Groups whose counts sum to zero or less are skipped, and negative counts add nothing to the
    // total.
    for (int group = 0; group < 5; group++)
    {
      int total = 0;
      for (int kind = 0; kind < 3; kind++)
        total += Math.Max(placement.Count[group, kind], 0);
      if (total <= 0)
        continue;

      int marker = CityBattlefield.PickMarker(g, level, placement.GroupMarker[group], out _);
      // Called once per group, so battlefield 81 rolls a fresh pool for each group.
      var (batch, pool) = ReinforcementParams(g, bf, e);
      int added = AddGroup(g, bf, level, placement.ReinforcementMarker, marker, batch, pool,
        (kind1, placement.Count[group, 0]), (kind2, placement.Count[group, 1]),
        (kind3, placement.Count[group, 2]));
      // The first group added turns the party toward itself. That first group's reinforcement
      // facing was set before this, while the party facing was still 0.
      if (added >= 0 && firstX == 0)
      {
        var enemy = g.Forces.Groups[0][added];
        firstX = enemy.X / 32;
        level.PartyFacing = GenerationState.DirectionBetween(partyX, partyY, firstX, enemy.Y / 16);
      }
    }

    if (bf is 49 or 53 or 71 or 120)
      g.Timed = true;

    // Battlefield 85 writes floor marker 7 on the cell in front of the party: facing 2 means x -
    // 1, facing 4 means y - 1, facing 6 means x + 1, and any other facing means y + 1.
    if (bf == 85)
    {
      var (x, y) = level.PartyFacing switch
      {
        2 => (partyX - 1, partyY),
        4 => (partyX, partyY - 1),
        6 => (partyX + 1, partyY),
        _ => (partyX, partyY + 1)
      };
      level.SetFloorByte(x, y, (byte)((level.FloorByte(x, y) & 0xF0) | 7));
    }
  }

  /// <summary>
  /// Holds the shared state of one Build call; each stage reads what earlier stages wrote.
  /// </summary>
  sealed class MapPlan
  {
    public int Terrain;
    public bool SabbatSet;
    /// <summary>
    /// With the default hundreds digit of 1, a battlefield that sets no digits loads a map numbered
    /// 10 plus its units digit.
    /// </summary>
    public int Hundreds = 1;
    public int Tens;
    public int Units;

    /// <summary>Set once a special feature has been placed.</summary>
    public bool Special;
  }

  /// <summary>
  /// Copies the first three triples of the array, so specs must hold at least three. ChooseEnemies
  /// then writes over these fields in place.
  /// </summary>
  sealed class EnemySpecs
  {
    public int Type1, Quality1, Count1;
    public int Type2, Quality2, Count2;
    public int Type3, Quality3, Count3;

    public EnemySpecs((int Type, int Quality, int Count)[] s)
    {
      (Type1, Quality1, Count1) = s[0];
      (Type2, Quality2, Count2) = s[1];
      (Type3, Quality3, Count3) = s[2];
    }
  }

  /// <summary>Maps a battlefield number onto the layout type it uses.</summary>
  static int LayoutType(int bf, ref bool flag, EnemySpecs card) => bf switch
  {
    50 or 51 or 56 or 63 or 68 or 69 or 85 or 111 or 112
      or 118 => 47,
    58 => (flag = true, 46).Item2,
    59 => card.Type1 switch
    {
      42 => 47,
      43 or 58 => 59,
      _ => 46
    },
    65 => card.Type2 == 41 ? 46 : 47,
    66 => card.Quality3 > 0 ? 46 : 47,
    49 or 53 or 57 or 64 or 81 or 113 or 120 => 46,
    67 => card.Quality3 > 0 ? 67 : 46,
    119 => 48,
    _ => bf
  };

  /// <summary>Picks concrete kinds for the three specifications.</summary>
  static void ChooseEnemies(GenerationState g, int bf, EnemySpecs e)
  {
    int Roll(int sides) => g.Roll(sides);
    static int Clamp(int value, int min, int max) => Math.Max(Math.Min(value, max), min);

    int lore = g.Context.LoreLevel();
    int members = g.Context.AbleMembers;

    // Defaults used unless a battlefield sets its own.
    int type1 = -1, type2 = -1, type3 = -1;
    // A type of -1 leaves a specification unused, and a count of 0 for the second or third means
    // no such enemies.
    int quality1 = 1, quality2 = 1, quality3 = 1;
    int count1 = 1, count2 = 0, count3 = 0;
    // The caller's third quality is read before anything is overwritten. It drives battlefields
    // 79, 80, 62 and 117 to 121.
    int given = e.Quality3;

    switch (bf)
    {
      case 54:
        if (lore >= 8)
          type1 = 55;
        else
        {
          type1 = 53;
          if (lore > 3) quality1 = 2;
        }
        break;

      case 55:
        type1 = 55;
        if (lore >= 7) quality1 = 2;
        break;

      case 63:
      {
        type1 = 9;
        // Quality grows with lore: lore 10 gives 10 / 8 + 1 = 2, and the clamp keeps it within 1
        // to 2.
        quality1 = Clamp(lore / 8 + 1, 1, 2);
        int extra = Roll(2);
        // Example with 4 members: rolls of 3 and 2 give 3 + 2 + 1 = 6, inside the 2 to 7 range.
        count1 = Clamp(Roll(members) + extra + 1, 2, 7);
        break;
      }

      case 64:
        type1 = 36; type2 = 34; quality2 = 1;
        count2 = Clamp(Roll(2) + members / 5 + 2, 3, 5);
        break;

      case 111:
        type1 = 39; type2 = 45; quality2 = 1; count1 = 2; count2 = Roll(2) + 1;
        break;

      case 112:
        type1 = 53;
        count1 = Clamp(Roll(2) + members - 1, 2, 6);
        break;

      case 113:
        type1 = 39; count1 = 2; type2 = 41;
        quality2 = Clamp(lore / 6 + 1, 1, 2);
        count2 = Clamp(Roll(3) + members - 1, 2, 6);
        break;

      case 66 or 67:
        type1 = 4;
        quality1 = Clamp(Roll(2) + lore / 6, 1, 3);
        type2 = 11; quality2 = Roll(2);
        count2 = Roll(3) + members / 5 + 2;
        break;

      case 51:
        type1 = 47;
        count1 = Clamp(Roll(3) + lore / 6 + 3, 4, 7);
        break;

      case 57:
        type1 = 39; type2 = 41; quality2 = Clamp(lore / 3 + 1, 1, 2);
        count2 = Roll(2) + 5;
        break;

      case 69:
        type1 = 42; count1 = Clamp(Roll(3) + lore / 4 + 2, 3, 7);
        break;

      case 70 or 71:
        type1 = 77; quality1 = Roll(2); type2 = 13; quality2 = Roll(2); count2 = 3;
        break;

      case 114:
        type1 = 42; type2 = 13; quality2 = Roll(2); count2 = 3;
        break;

      case 72:
        type1 = 42; count1 = 2;
        break;

      case 73:
        type1 = 41; quality1 = Roll(2) + 1; count1 = Roll(3);
        type2 = 13; quality2 = Roll(2); count2 = Roll(2) + 2;
        break;

      case 74:
        type1 = 41; quality1 = 3; type2 = 13; quality2 = 1; count2 = Roll(4) + 3;
        break;

      case 75:
        type1 = 41; quality1 = Roll(2) + 1; count1 = Roll(2); type2 = 13;
        quality2 = Roll(2); count2 = Roll(2) + 2;
        break;

      case 76:
        type1 = 41; count1 = Roll(2) + 1; type2 = 13; quality2 = Roll(2) + 1;
        quality1 = 3; count2 = Roll(3) + 2;
        break;

      case 77:
        type1 = 28; quality1 = 2; type2 = 41; quality2 = 3;
        count2 = Clamp(Roll(3) + lore / 6 + 2, 3, 6);
        break;

      case 115:
        type1 = 53;
        quality1 = 2;
        break;

      case 78:
        type1 = 28; quality1 = 2; type2 = 41; quality2 = 3; count2 = 7;
        break;

      case 79:
        type1 = 41; quality1 = 3; count1 = Roll(2) + 1; type2 = 13;
        quality3 = given;
        quality2 = quality3 > 0 ? Roll(2) + 1 : 3;
        count2 = Roll(2) + 3;
        break;

      case 80:
        type1 = 28; quality1 = 2; type2 = 41;
        quality3 = given;
        quality2 = quality3 > 0 ? Roll(2) + 1 : 3;
        count2 = 7;
        break;

      case 81:
        type1 = 41; quality1 = Roll(2) + 1; count1 = Roll(2) + 1; type2 = 13;
        quality2 = Clamp(Roll(2) + lore / 6, 2, 3);
        count2 = Clamp(lore / 6 + Roll(3) + 2, 3, 5);
        break;

      case 99:
        type1 = 4;
        quality1 = Clamp(Roll(2) + lore / 6, 1, 3);
        type2 = 11; quality2 = Roll(2);
        count2 = Clamp(lore / 6 + Roll(2) + 4, 5, 7);
        break;

      case 97:
        type2 = 11; quality2 = Roll(2);
        count2 = Clamp(Roll(3) + lore / 6 + 2, 3, 6);
        type1 = 4;
        quality1 = Clamp(lore / 6 + quality2 + 1, 2, 4);
        break;

      case 98:
        type1 = 41; quality1 = Clamp(Roll(2) + lore / 6, 2, 3); count1 = Roll(2) + 1;
        type2 = 11; quality2 = Roll(2);
        // The second count is capped so the two counts total at most 8, then raised to 3 if it is
        // lower.
        count2 = Math.Max(Math.Min(lore / 6 + Roll(3) + 2, 8 - count1), 3);
        break;

      case 116:
        type1 = 76;
        quality1 = Clamp(Roll(2) + lore / 6, 1, 3);
        type2 = 11; quality2 = Roll(2);
        count2 = Clamp(lore / 6 + Roll(3) + 2, 3, 7);
        break;

      case 118 or 119 or 120:
      {
        type2 = type3 = 8;
        // Without a given quality, leader quality rises with lore and the second count equals the
        // able members.
        if (given <= 0)
        {
          type1 = 22;
          quality1 = lore / 7 + 1;
          quality2 = 2;
          count2 = members;
        }
        else
        {
          type1 = 18;
          // Integer division truncates toward zero: given 2 gives 2 / -5 = 0 and quality 4, while
          // given 10 gives -2 and quality 2. From given 2 upward the second count is 0 or less, so
          // PlaceForces registers no second kind.
          quality1 = Math.Max(given / -5 + 4, 1);
          quality2 = 3;
          count2 = 2 - given;
          count3 = Math.Max(5 - given, 1);
        }
        break;
      }

      case 62 or 121:
      {
        type2 = type3 = 8;
        if (given <= 0)
        {
          type1 = 22;
          quality1 = lore / 7 + 1;
          quality2 = 2; count2 = Roll(3);
          quality3 = 3;
          count3 = members;
        }
        else
        {
          type1 = 18;
          quality2 = 3;
          count2 = 2 - given;
          count3 = Math.Max(5 - given, 1);
        }
        break;
      }

      case 117:
      {
        // The caller's first type decides between the two leader choices.
        if (e.Type1 is 36 or 38)
        {
          type1 = 38;
          quality1 = 2;
        }
        else
        {
          type1 = 35;
          quality1 = 3;
        }
        type2 = type3 = 17;
        quality2 = Math.Max(given / -5 + 4, 1);
        count2 = 2 - given / 2;
        count3 = Math.Max(5 - given, 1);
        break;
      }

      // Battlefields not listed here keep the caller's specifications unchanged.
      default:
        return;
    }

    (e.Type1, e.Quality1, e.Count1) = (type1, quality1, count1);
    (e.Type2, e.Quality2, e.Count2) = (type2, quality2, count2);
    (e.Type3, e.Quality3, e.Count3) = (type3, quality3, count3);
  }

  /// <summary>Builds the party and group markers and distributes the numbers.</summary>
  static Placement PlanPlacement(GenerationState g, int type, bool flag, EnemySpecs e)
  {
    bool Coin() => g.Roll(10) > 5;
    int R(int sides) => g.Roll(sides);

    // Every count starts in group 0, and layouts that split enemies move them out from there.
    // Markers default to 22 for the party, 2 to 5 for the groups and 10 for reinforcements.
    var p = new Placement();
    p.Count[0, 0] = e.Count1;
    p.Count[0, 1] = e.Count2;
    p.Count[0, 2] = e.Count3;

    // The side value picks the branch in many layouts, and zero or below leaves it to a coin roll.
    int side = g.Context.ForceSide;

    switch (type)
    {
      case 46:
        // The first branch keeps the party on marker 22.
        if (flag || side is > 0 and < 3 || (side <= 0 && Coin()))
        {
          if (side == 2 || Coin())
            p.GroupMarker[0] = 3;
          p.ReinforcementMarker = 10;
        }
        else
        {
          p.PartyMarker = 23;
          p.GroupMarker[0] = side == 3 || Coin() ? 6 : 7;
          p.ReinforcementMarker = 1;
        }
        break;

      case 48:
        if (flag || side is > 0 and < 3 || (side <= 0 && Coin()))
          p.ReinforcementMarker = 10;
        else
        {
          p.PartyMarker = 23;
          p.GroupMarker[0] = 6;
          p.GroupMarker[1] = 7;
          p.ReinforcementMarker = 1;
        }
        for (int kind = 0; kind < 3; kind++)
        {
          // Splits each kind between groups 0 and 1. Example: 5 of a kind with a roll of 3 leaves
          // 2 in group 0 and 3 in group 1.
          p.Count[1, kind] = R(p.Count[0, kind] - 1);
          p.Count[0, kind] -= p.Count[1, kind];
        }
        break;

      case 47:
        if (flag || side is > 0 and < 3 || (side <= 0 && Coin()))
        {
          p.GroupMarker[0] = side == 2 || Coin() ? 4 : 5;
          p.ReinforcementMarker = 10;
        }
        else
        {
          p.PartyMarker = 23;
          p.GroupMarker[0] = side == 3 || Coin() ? 8 : 9;
          p.ReinforcementMarker = 1;
        }
        break;

      case 67:
        if (side is > 0 and < 3 || (side <= 0 && Coin()))
        {
          p.PartyMarker = 4;
          p.GroupMarker[0] = 2;
        }
        else
        {
          p.PartyMarker = 8;
          p.GroupMarker[0] = 6;
        }
        break;

      case 59:
        if (side is > 0 and < 3 || (side <= 0 && Coin()))
        {
          p.GroupMarker[0] = 4;
          p.GroupMarker[1] = 5;
          p.ReinforcementMarker = 10;
        }
        else
        {
          p.PartyMarker = 23;
          p.GroupMarker[0] = 8;
          p.GroupMarker[1] = 9;
          p.ReinforcementMarker = 1;
        }
        break;

      case 60:
        p.Count[0, 1] = 0;
        // With all seven, groups 0, 1 and 2 get two each and group 3 gets one; with fewer, only
        // the tail of the list is used.
        FallThrough(p, kind: 1, e.Count2, new[] { 3, 0, 2, 1, 0, 2, 1 });
        break;

      case 52:
        // Each enemy of the second kind goes to a rolled group, and then group 0's count of that
        // kind is cleared.
        for (int i = 0; i < e.Count2; i++)
          p.Count[R(3), 1]++;
        p.Count[0, 1] = 0;
        break;

      case 62:
      case 117:
        if (side >= 3 || (side <= 0 && Coin()))
          p.PartyMarker = 23;
        p.ReinforcementMarker = 10;
        break;

      case 121:
        if (side >= 3 || (side <= 0 && Coin()))
          p.PartyMarker = 23;
        p.GroupMarker[0] = 3;
        p.ReinforcementMarker = 10;
        break;

      case 70:
        p.PartyMarker = 23;
        switch (side)
        {
          case 2 or 4:
            p.GroupMarker[0] = 3;
            break;
          default:
            if (side <= 0 && Coin())
              p.GroupMarker[0] = 3;
            break;
        }
        break;

      case 71:
        p.PartyMarker = 22;
        switch (side)
        {
          case 2 or 4:
            p.GroupMarker[0] = 3;
            break;
          default:
            if (side <= 0 && Coin())
              p.GroupMarker[0] = 3;
            break;
        }
        break;

      case 72:
        p.Count[1, 0] = p.Count[0, 0] = 1;
        p.ReinforcementMarker = 10;
        break;

      case 73:
        p.Count[0, 1] = 1;
        // Group 0 keeps one of the second kind, and the rest land on rolled groups 0 to 3.
        for (int i = 1; i < e.Count2; i++)
          p.Count[R(4) - 1, 1]++;
        break;

      case 74 or 75:
        p.Count[0, 1] = 1; p.Count[1, 1] = 3;
        // Group 0 starts with 1 and group 1 with 3. A count of 6, for example, starts the list at
        // position 1 and adds one each to groups 3 and 2, for six in total.
        FallThrough(p, kind: 1, e.Count2, new[] { 1, 3, 2 });
        break;

      case 76:
        p.Count[0, 1] = 0;
        p.Count[1, 1] = p.Count[0, 0] = 1;
        for (int i = 1; i < e.Count1; i++)
          p.Count[R(3), 0]++;
        for (int i = 1; i < e.Count2; i++)
          p.Count[R(3), 1]++;
        break;

      case 78:
        p.Count[0, 1] = 0;
        for (int i = 0; i < e.Count2; i++)
          p.Count[R(3) + 1, 1]++;
        p.ReinforcementMarker = 10;
        break;

      case 77:
        p.Count[0, 1] = 0;
        p.Count[1, 1] = 1;
        for (int i = 1; i < e.Count2; i++)
          p.Count[R(2) + 1, 1]++;
        p.ReinforcementMarker = 10;
        break;

      case 79:
        p.Count[0, 0] = 1;
        for (int i = 1; i < e.Count1; i++)
          p.Count[R(4) - 1, 0]++;
        p.Count[0, 1] = 0;
        for (int i = 0; i < e.Count2; i++)
          p.Count[R(4) - 1, 1]++;
        p.ReinforcementMarker = Coin() ? 10 : 1;
        break;

      case 80:
        p.Count[0, 0] = 0;
        p.Count[R(2) - 1, 0] = 1;
        // Two of the second kind go to groups 2 and 3, and the rest is split between groups 0 and
        // 1. Example: with 7, group 0 starts at 5, and a RollDice(1, 4) result of 3 leaves 2 in
        // group 0.
        p.Count[0, 1] -= 2;
        p.Count[3, 1] = p.Count[2, 1] = 1;
        p.Count[1, 1] = g.Forces.RollDice(1, p.Count[0, 1] - 1);
        p.Count[0, 1] -= p.Count[1, 1];
        p.ReinforcementMarker = Coin() ? 10 : 1;
        break;

      case 114:
        p.ReinforcementMarker = 10;
        break;

      case 83:
        switch (side)
        {
          case 2 or 4:
            p.GroupMarker[0] = 3;
            break;
          default:
            if (side <= 0 && Coin())
              p.GroupMarker[0] = 3;
            break;
        }
        p.ReinforcementMarker = 10;
        break;

      case 84:
        p.PartyMarker = 23;
        p.GroupMarker[0] = 6;
        break;

      case 97 or 99:
        // Sides 3 and 4 move the party to marker 23 and give one rolled group, 0 to 3, a marker
        // from 6 to 9.
        if (side == 3 || side == 4 || (side <= 0 && Coin()))
        {
          p.PartyMarker = 23;
          switch (R(4))
          {
            case 1: p.GroupMarker[0] = 6; break;
            case 2: p.GroupMarker[1] = 7; break;
            case 3: p.GroupMarker[2] = 8; break;
            case 4: p.GroupMarker[3] = 9; break;
          }
        }
        // The third kind is dropped for these layouts, and the second kind is spread again by
        // FallThrough.
        p.Count[0, 2] = p.Count[0, 1] = 0;
        FallThrough(p, kind: 1, e.Count2, new[] { 1, 0, 3, 2, 1, 1, 0 });
        break;

      case 98:
      case 116:
        if (side == 1 || side == 2 || (side <= 0 && Coin()))
          p.GroupMarker[0] = R(4) + 1;
        else
        {
          p.PartyMarker = 23;
          p.GroupMarker[0] = R(4) + 5;
        }
        break;
    }

    return p;
  }

  /// <summary>
  /// Adds one of the kind to each group listed from position top - n
  /// onwards.
  /// </summary>
  static void FallThrough(Placement p, int kind, int n, int[] groups, int top = 7)
  {
    // Counts outside 1 to top add nothing.
    if (n < 1 || n > top)
      return;
    // Example: n 3 with the list 1, 0, 3, 2, 1, 1, 0 starts at position 4, giving group 1 two more
    // and group 0 one more.
    for (int i = top - n; i < groups.Length; i++)
      p.Count[groups[i], kind]++;
  }

  /// <summary>Gives the attack groups their reinforcement numbers.</summary>
  static (int Type, int Quality) ReinforcementParams(GenerationState g, int bf,
    EnemySpecs e) => bf switch
    {
      59 when e.Type1 is 42 => (2, Math.Max(Math.Min(e.Count1 - 2, 5), 2)),
      59 when e.Type1 is 43 or 58 => (1, 2),
      72 or 77 => (2, 3),
      78 => (3, 14),
      79 => (3, e.Quality3 > 0 ? 4 : 8),
      80 => (3, e.Quality3 > 0 ? 7 : 10),
      81 => (3, Math.Max(Math.Min(g.Roll(3) + g.Context.LoreLevel() / 4 + 4, 9), 5)),
      83 when e.Quality3 > 0 => (e.Quality3, e.Quality3),
      114 => (2, 2),
      _ => (0, 0)
    };

  /// <summary>
  /// Adds one deployed group: up to three kinds at a marker, with optional
  /// reinforcements scheduled later.
  /// </summary>
  static int AddGroup(GenerationState g, int bf, BattlefieldLevel level,
    int reinforcementMarker, int marker, int batch, int pool,
    (int Kind, int Count) first, (int Kind, int Count) second,
    (int Kind, int Count) third)
  {
    // Returns the new group's index in the first group list, or -1 when nothing was added.
    var (kindA, countA) = first;
    var (kindB, countB) = second;
    var (kindC, countC) = third;

    // At least one of the first two kinds must exist with a positive count, and the marker must be
    // an object index below 55.
    if (kindA < 0 && kindB < 0)
      return -1;
    if (countA <= 0 && countB <= 0)
      return -1;
    if (marker < 0 || marker >= 55)
      return -1;

    // The reinforcement marker is picked again for every group from the same placement value.
    if (reinforcementMarker >= 0)
      reinforcementMarker = CityBattlefield.PickMarker(g, level, reinforcementMarker, out _);

    var group = new EnemyGroup();
    var m = level.Object(marker);
    // The group sits at the marker object's position plus 16 and 8, the same offset as the party
    // start.
    group.X = (short)(m.X + 16);
    group.Y = (short)(m.Y + 8);
    group.Room = (sbyte)m.Room;
    group.Spread = 16;
    group.HasReinforcements = 0;

    int filled = 0;

    if (kindA is >= 0 and < 12 && countA > 0)
    {
      group.Kinds[0] = (sbyte)kindA;
      group.Counts[0] = (sbyte)countA;
      filled = 1;
      MarkSlot(g, bf, kindA);
    }
    // Kinds outside 0 to 11 are skipped, and filled packs the remaining kinds into the first free
    // positions. The second kind is added even with a count of 0 when batch is not negative, so a
    // group can carry only reinforcements.
    if (kindB is >= 0 and < 12 && (countB > 0 || batch >= 0))
    {
      group.Kinds[filled] = (sbyte)kindB;
      group.Counts[filled] = (sbyte)countB;
      filled++;
      MarkSlot(g, bf, kindB);

      if (batch >= 0 && reinforcementMarker >= 0)
      {
        var rm = level.Object(reinforcementMarker);
        group.HasReinforcements = 1;
        group.ReinforcementKind = (sbyte)kindB;
        group.Byte15 = 16;
        group.ReinforcementX = (short)(rm.X + 16);
        group.ReinforcementY = (short)(rm.Y + 8);
        group.ReinforcementBatch = (sbyte)batch;
        group.ReinforcementPool = (sbyte)pool;
        // XOR with 4 swaps facings 0 and 4, and 2 and 6, turning the party facing around.
        group.ReinforcementFacing = (sbyte)(level.PartyFacing ^ 4);
      }
    }
    if (kindC is >= 0 and < 12 && countC > 0)
    {
      group.Kinds[filled] = (sbyte)kindC;
      group.Counts[filled] = (sbyte)countC;
      filled++;
      MarkSlot(g, bf, kindC);
    }

    if (filled == 0)
      return -1;

    g.Forces.Groups[0].Add(group);
    return g.Forces.Groups[0].Count - 1;
  }

  /// <summary>
  /// Battlefield 117 ends the battle when one of a band of particular kinds
  /// of enemy is killed.
  /// </summary>
  static void MarkSlot(GenerationState g, int bf, int kind)
  {
    // Has an effect only on battlefield 117, and only for kinds whose template lies between 30 and
    // 34.
    if (bf != 117)
      return;

    int template = g.Forces.Templates[0][kind];
    if (template is >= 30 and <= 34)
      g.Forces.Kinds[0][kind].EndsBattleWhenKilled = 1;
  }

  /// <summary>Where each group should be put into the level's objects.</summary>
  sealed class Placement
  {
    /// <summary>
    /// The party uses marker 22 unless a layout moves it.
    /// </summary>
    public int PartyMarker = 22;

    /// <summary>Five groups, each on a marker; negative when unused.</summary>
    public int[] GroupMarker = { 2, 3, 4, 5, -1 };

    /// <summary>The reinforcement marker, negative when there are none.</summary>
    public int ReinforcementMarker = 10;

    /// <summary>Counts of each kind, one line per group.</summary>
    public int[,] Count = new int[5, 3];
  }

  /// <summary>The free tile slots, assigned to the special feature rows.</summary>
  sealed class FurnitureSlots
  {
    /// <summary>
    /// Furniture group number from ReplaceFurniture: 3 for group c, 4 for group b, 0 for group a.
    /// </summary>
    public int Tileset;
    /// <summary>
    /// Slot numbers reserved for the special codes; a code that is not on the map leaves its field
    /// at 0.
    /// </summary>
    public int Special5, Special6;
    public int SpecialBridge;
    public int Special9, Special10;
    public int Special16, Special17, Special18, Special19;
    public int FirstA, FirstB, FirstC;    // first tile of each slot class
    public int CountA, CountB, CountC;    // number of slots in each class
  }
}
