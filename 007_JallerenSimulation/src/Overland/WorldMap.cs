using Jalleren.Content.Formats.Maps;
using Jalleren.Core.World;

namespace Jalleren.Simulation.Overland;

/// <summary>
/// The overland world as the original draws it — by reading <c>WORLD.MAP</c>. Every cell of that
/// file carries its own background, and the places are laid over it.
///
/// Diagonal neighbours (<see cref="NeighbourMask"/>) join of a kind, so the tracks and the shores
/// run through the hexes instead of stopping at their edges.
/// </summary>
public sealed class WorldMap
{
   // <see cref="TileWidth"/> is a hexagon's width in device pixels; a row of hexes is
   // <see cref="RowHeight"/> device rows tall and the odd rows fall half a hex over.
   public const int TileWidth = 16;

   public const int RowHeight = 4;

   // The places are drawn on top of the terrain; they are the only part of the map the terrain
   // code does not produce.
   private readonly WorldMapData _terrain;
   /// <summary>
   /// One icon per hex for lookup; when two places share a hex, the later one replaces the earlier.
   /// </summary>
   private readonly Dictionary<(int Column, int Row), int> _icons = [];
   /// <summary>
   /// Keeps every place that passed the filter, duplicates included, in the order given.
   /// </summary>
   private readonly List<(int Column, int Row, int Code)> _iconList = [];

   public WorldMap(WorldMapData terrain, IEnumerable<Location> places)
   {
      _terrain = terrain;

      // Cities, places with arrival card 98 and places with icon 15 get no icon, so the terrain
      // shows there.
      foreach (Location place in places.Where(p => !p.IsCity && p.ArrivalCard != 98 && p.Icon != 15))
      {
         _icons[(place.X, place.Y)] = Terrain.PlaceIconCode(place.Icon);
         _iconList.Add((place.X, place.Y, Terrain.PlaceIconCode(place.Icon)));
      }

      Buffer = new CellBuffer(this);
      Rows = new RowBuffer(terrain);
   }

   /// <summary>
   /// The placepoints themselves, and nothing about them — column, row and the icon that belongs
   /// there, in the order the places were given.
   /// </summary>
   public IReadOnlyList<(int Column, int Row, int Code)> IconList => _iconList;

   public RowBuffer Rows { get; }

   /// <summary>
   /// The map as a picture.
   /// </summary>
   public CellBuffer Buffer { get; }

   /// <summary>
   /// The placepoints with the icon code drawn at each.
   /// </summary>
   public IEnumerable<(int Column, int Row, int Code)> Icons => _icons.Select(i => (i.Key.Column, i.Key.Row, i.Value));

   /// <summary>The terrain the map says is there, without the places drawn over it.</summary>
   public int TerrainCell(int column, int row)
   {
      if (column < 0 || column >= Width || row < 0 || row >= Height)
      {
         return 0;
      }

      return _terrain.ReadTile(column, row);
   }

   public int Width => _terrain.Width;
   public int Height => _terrain.Height;

   /// <summary>The cell the map says is there — terrain, or one of the places drawn over it.</summary>
   public int Cell(int column, int row)
   {
      // Icons are checked before the bounds, so an icon placed off the map still reads as itself.
      if (_icons.TryGetValue((column, row), out int icon))
      {
         return icon;
      }

      if (column < 0 || column >= Width || row < 0 || row >= Height)
      {
         return 0;
      }

      return _terrain.ReadTile(column, row);
   }

   public int TerrainAt(int column, int row)
   {
      int code = Cell(column, row);
      return code < 50 ? code : 28;
   }

   /// <summary>
   /// The offset of a view: one in each direction when it starts at the first column or row.
   /// </summary>
   public static (int X, int Y) BufferOffset(int viewColumn, int viewRows)
      => (viewColumn == 0 ? 1 : 0, viewRows == 0 ? 1 : 0);

   /// <summary>The cell a device pixel is on.</summary>
   public static (int Column, int Row) CellAt(int x, int y)
   {
      // Integer division truncates toward zero: y = 20 gives 31 / 4 - 1 = row 6, and y from -7 to
      // -4 gives row 0.
      int row = (y + 11) / 4 - 1;
      // Odd rows add 16 and even rows 24 before dividing: x = 40 is column 3 on row 6 but column 2
      // on row 7.
      return ((x + (row % 2 == 1 ? TileWidth : 24)) / TileWidth - 1, row);
   }

   /// <summary>The device pixel of the centre of a cell's hexagon.</summary>
   public static (int X, int Y) PixelOf(int column, int row)
      => (column * TileWidth + (row % 2 == 1 ? TileWidth / 2 : 0), row * RowHeight);

   /// <summary>
   /// Which of the cell's diagonal neighbours hold a way onward: bit 0 to 3 are upper left, upper
   /// right, lower left, lower right.
   /// </summary>
   /// <remarks>
   /// A shore runs into the shore; a harbour into any code from its own up; the tracks and the
   /// places on them run into one another. Anything else keeps to itself.
   /// </remarks>
   public int NeighbourMask(int column, int row)
   {
      int code = Cell(column, row);
      // 1 on odd rows, which sit half a hex right, so their diagonals are columns c and c+1; on
      // even rows c-1 and c.
      int even = row % 2;
      int mask = 0;

      // Off-map neighbours read as 0 through Cell, so only a code-0 cell joins across the edge.
      if (Continues(code, Cell(column - 1 + even, row - 1)))
      {
         mask |= 0b0001;
      }

      if (Continues(code, Cell(column + even, row - 1)))
      {
         mask |= 0b0010;
      }

      if (Continues(code, Cell(column - 1 + even, row + 1)))
      {
         mask |= 0b0100;
      }

      if (Continues(code, Cell(column + even, row + 1)))
      {
         mask |= 0b1000;
      }

      return mask;
   }

   /// <summary>
   /// Not symmetric: 24 joins any neighbour from 24 up, but a higher neighbour joins back only by
   /// its own rule.
   /// </summary>
   private static bool Continues(int code, int neighbour) => code switch
   {
      >= 4 and <= 7 => neighbour is >= 4 and <= 7,
      24 => neighbour >= 24,
      >= 1 and <= 3 or 25 or 27 => neighbour is >= 1 and <= 3 or 25 or 27,
      _ => neighbour == code,
   };
}
