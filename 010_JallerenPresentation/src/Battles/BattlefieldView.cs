using System;
using System.Collections.Generic;
using Jalleren.Content;
using Jalleren.Content.Formats.Battles;
using Jalleren.Core.Battles;
using Jalleren.Presentation.Graphics;

namespace Jalleren.Presentation.Battles;

/// <summary>
/// One piece the compositor sorts and draws each frame: a wall segment, a wall decoration, or a
/// piece of furniture, with the depth key it is sorted by.
/// </summary>
public readonly record struct WallPiece(int Type, RowRunSprite? Sprite, int X, int Y, DepthKey Key);

/// <summary>
/// The 32x16 battlefield grid and the isometric tile slot layout.
///
/// Slots run in rows of ten, odd rows shifted half a tile, and each slot shows the battlefield cell
/// at its offset from the view centre. The terrain is drawn per slot in slot order, so a wall drawn
/// earlier is hidden behind one whose slot comes later.
/// </summary>
public sealed class BattlefieldView
{
	/// <summary>The battle screen's drawing area inside the interface frame.</summary>
	public static readonly Clip Area = new(60, 0, 320, 200);
	public const int Left = 60;
	public const int Width = 260;
	public const int Height = 200;

	/// <summary>
	/// Rows times Columns gives BattlefieldDirtyBoxes.Slots.
	/// </summary>
	public const int Rows = 14;    // combat_rows
	public const int Columns = 10; // combat_cols

	/// <summary>Horizontal offset of the map origin inside the area.</summary>
	private const int ProjectionX = 136;

	/// <summary>Where the map line 0 lands: 30 + 151/2.</summary>
	private const int ProjectionY = 105;

	/// <summary>The battlefield position of the slot at the centre of the screen.</summary>
	public int CentreColumn { get; set; }

	public int CentreRow { get; set; }

	/// <summary>The camera: map pixel at the view centre, x in 32ths and y in 16ths of a tile.</summary>
	public int CameraX => CentreColumn * 32;
	/// <summary>
	/// In map pixels a cell is 32 across and 16 down, so centre cell (3, 2) puts the camera at (96,
	/// 32).
	/// </summary>
	public int CameraY => CentreRow * 16;

	/// <summary>
	/// Isometric shear: each map pixel down moves the point one pixel left. The camera point lands
	/// at (196, 105).
	/// </summary>
	public (int X, int Y) ToScreen(int x, int y)
		=> (Left + x - CameraX - (y - CameraY) + ProjectionX,
			y - CameraY + ProjectionY);

	public (int X, int Y) ToMap(int screenX, int screenY)
	{
		(int originX, int originY) = SlotFloor(row: 7, column: 5);
		// Slot (7, 5) has its floor at (120, 105), which makes this the exact inverse of ToScreen.
		// It has to change together with ProjectionX and ProjectionY.
		int lineTimes32 = screenY - originY;
		return (lineTimes32 - originX + (screenX - Left) - 16 + CameraX,
			lineTimes32 + CameraY);
	}

	/// <summary>Top-left screen corner of a pointer, standing on a map point with its feet.</summary>
	public (int X, int Y) CursorTopLeft(int x, int y, int width, int height)
	{
		int localY = y - CameraY;
		// Same projection as ToScreen, moved left by half the width (rounded toward zero) and up
		// by the full height, so the bottom centre sits on the point.
		return (Left + x - CameraX - localY + ProjectionX - width / 2,
			localY - height + ProjectionY);
	}

	/// <summary>
	/// The battlefield offset of a slot from the view centre.
	/// </summary>
	public static (int X, int Y) SlotOffset(int row, int column)
		=> (column + (row / 2) - 8, row - 7);

	/// <summary>Screen position of a slot's floor tile, relative to the left of the area.</summary>
	public static (int X, int Y) SlotFloor(int row, int column)
		=> (-(24 + 16 * (row & 1)) + 32 * column, -7 + 16 * row);

	public void Draw(Canvas canvas, BattlefieldLevel level, BattlefieldTiles tiles)
	{
		// Slots that stop early draw nothing, so this fill is all that shows there.
		canvas.Fill(Left, 0, Width, Height, 0);
		// Row-major order is the paint order, so a later slot covers an earlier one.
		for (int row = 0; row < Rows; row++)
			for (int column = 0; column < Columns; column++)
				DrawSlot(canvas, level, tiles, row, column);
	}

	/// <summary>The frame a decoration's two-frame group shows for this pass's table (null = the first).</summary>
	public Func<int, int, int, int>? PieceFrame { get; set; }

	/// <summary>
	/// With no PieceFrame, or any result other than 1, the first frame is drawn. Layer is 0 for
	/// north decorations, 1 for west and 2 for floor.
	/// </summary>
	private RowRunSprite? Frame(TileDecoration decoration, int layer, int x, int y)
		=> PieceFrame?.Invoke(layer, x, y) == 1 ? decoration.SecondFrame : decoration.Sprite;

	public void DrawSlot(Canvas canvas, BattlefieldLevel level, BattlefieldTiles tiles, int row, int column)
	{
		(int x, int y) = SlotOffset(row, column);
		// Slot (7, 5) shows the centre cell. Every two rows down shift the column offset by one.
		int mapX = CentreColumn + x;
		int mapY = CentreRow + y;
		// Cells 0 and 39 are never shown, which keeps the neighbour reads one step either way
		// within 0 to 39. SlotCell uses the same bounds.
		if (mapX <= 0 || mapX >= 39 || mapY <= 0 || mapY >= 39)
			return;

		BattlefieldCell cell = level[mapX, mapY];
		if (cell.IsVoid)
			return;

		(int floorX, int floorY) = SlotFloor(row, column);
		floorX += Left;
		// Wall pieces are anchored 25 pixels above the floor position.
		int lineY = floorY - 25;
		Clip clip = Area;

		// Paint order within a slot is north wall and decoration, floor and decoration, west wall
		// and decoration, furniture, then east and south walls.
		RowRunSprite? northPiece = NorthWallPiece(level, tiles, mapX, mapY, cell);
		SpriteDrawing.Draw(canvas, northPiece, floorX + 16, lineY, clip);
		// The decoration is skipped exactly when the north neighbour's content suppresses the
		// north wall, so it still shows where there is no wall at all.
		if (!(cell.NorthWall != 0 && HasContent(level[mapX, mapY - 1])))
		{
			TileDecoration? decoration = tiles.NorthWallDecorations[cell.NorthWallDecoration];
			if (decoration != null)
				SpriteDrawing.Draw(canvas, Frame(decoration, 0, mapX, mapY), floorX + 16 + decoration.OffsetX,
					lineY + decoration.OffsetY, clip);
		}

		SpriteDrawing.Draw(canvas, tiles.Floors[level.FloorTile(mapX, mapY)], floorX, floorY, clip);
		TileDecoration? floorDecoration = tiles.FloorDecorations[level.FloorDecoration(mapX, mapY)];
		if (floorDecoration != null)
			SpriteDrawing.Draw(canvas, Frame(floorDecoration, 2, mapX, mapY), floorX, floorY, clip);

		// West walls run from the north corner to the west corner of this tile, at its origin.
		RowRunSprite? westPiece = WestWallPiece(level, tiles, mapX, mapY, cell);
		SpriteDrawing.Draw(canvas, westPiece, floorX, lineY, clip);
		if (!(cell.WestWall != 0 && HasContent(level[mapX - 1, mapY])))
		{
			TileDecoration? decoration = tiles.WestWallDecorations[cell.WestWallDecoration];
			if (decoration != null)
				SpriteDrawing.Draw(canvas, Frame(decoration, 1, mapX, mapY), floorX + decoration.OffsetX,
					lineY + decoration.OffsetY, clip);
		}

		FurnitureTile? furniture = tiles.Furniture[cell.Furniture];
		if (furniture != null)
		{
			int orientation = cell.FurnitureOrientation;
			SpriteDrawing.Draw(canvas, furniture.Sprite,
				floorX + furniture.SpriteX[orientation], floorY + furniture.SpriteY[orientation], clip);
		}

		// East and south walls reuse the west and north wall sets, always joined at both ends.
		if (cell.EastWall != 0)
			SpriteDrawing.Draw(canvas, tiles.WestWalls[cell.EastWall]?.JoinedBothEnds,
				floorX + 32, lineY, clip);
		if (cell.SouthWall != 0)
			SpriteDrawing.Draw(canvas, tiles.NorthWalls[cell.SouthWall]?.JoinedBothEnds,
				floorX, floorY - 9, clip);
	}

	/// <summary>The battlefield cell a slot shows, or null outside the playable area or on void.</summary>
	public (int MapX, int MapY)? SlotCell(BattlefieldLevel level, int row, int column)
	{
		(int x, int y) = SlotOffset(row, column);
		int mapX = CentreColumn + x;
		int mapY = CentreRow + y;
		return mapX <= 0 || mapX >= 39
				|| mapY <= 0 || mapY >= 39
				|| level[mapX, mapY].IsVoid
			? null
			: (mapX, mapY);
	}

	/// <summary>
	/// The pieces of one slot that the compositor sorts by depth: walls, wall decorations and
	/// furniture, each with its depth key.
	/// </summary>
	public List<WallPiece> WallPieces(BattlefieldLevel level, BattlefieldTiles tiles,
		TerrainDescription terrain, int row, int column)
	{
		var pieces = new List<WallPiece>();
		if (SlotCell(level, row, column) is not { } slot)
			return pieces;
		(int mapX, int mapY) = slot;
		BattlefieldCell cell = level[mapX, mapY];
		(int floorX, int floorY) = SlotFloor(row, column);
		int lineY = floorY - 25;
		// This is the cell's map pixel origin, in the same units as CameraX and CameraY. Each key
		// adds the piece's place inside the 32 by 16 tile. For cell (10, 5) the north wall keys
		// (320, 80, 80) and the east wall (351, 89, 95).
		int lineTimes32 = mapX * 32;
		int lineTimes16 = mapY * 16;

		RowRunSprite? northPiece = NorthWallPiece(level, tiles, mapX, mapY, cell);
		if (northPiece != null)
			pieces.Add(new WallPiece(32000, northPiece, floorX + 16, lineY,
				new DepthKey(lineTimes32, lineTimes16, lineTimes16)));
		// Same visibility rule as DrawSlot, except that decoration indices below
		// terrain.AnimatedBelow are not listed.
		if ((cell.NorthWall == 0 || !HasContent(level[mapX, mapY - 1])) && cell.NorthWallDecoration != 0
			&& cell.NorthWallDecoration >= terrain.AnimatedBelow(TileKind.NorthWallDecoration))
		{
			TileDecoration? decoration = tiles.NorthWallDecorations[cell.NorthWallDecoration];
			// A missing decoration is still listed, with a null sprite and zero offsets.
			pieces.Add(new WallPiece(32001, decoration?.Sprite,
				floorX + 16 + (decoration?.OffsetX ?? 0),
				lineY + (decoration?.OffsetY ?? 0), new DepthKey(lineTimes32 + 4, lineTimes16, lineTimes16)));
		}

		RowRunSprite? westPiece = WestWallPiece(level, tiles, mapX, mapY, cell);
		if (westPiece != null)
			pieces.Add(new WallPiece(32003, westPiece, floorX, lineY,
				new DepthKey(lineTimes32, lineTimes16 + 1, lineTimes16 + 8)));
		if ((cell.WestWall == 0 || !HasContent(level[mapX - 1, mapY])) && cell.WestWallDecoration != 0
			&& cell.WestWallDecoration >= terrain.AnimatedBelow(TileKind.WestWallDecoration))
		{
			TileDecoration? decoration = tiles.WestWallDecorations[cell.WestWallDecoration];
			pieces.Add(new WallPiece(32004, decoration?.Sprite,
				floorX + (decoration?.OffsetX ?? 0), lineY + (decoration?.OffsetY ?? 0),
				new DepthKey(lineTimes32 + 1, lineTimes16 + 8, lineTimes16 + 8)));
		}

		if (cell.EastWall != 0)
		{
			RowRunSprite? eastPiece = tiles.WestWalls[cell.EastWall]?.JoinedBothEnds;
			if (eastPiece != null)
				pieces.Add(new WallPiece(32005, eastPiece, floorX + 32, lineY,
					new DepthKey(lineTimes32 + 31, lineTimes16 + 9, lineTimes16 + 15)));
		}
		if (cell.Furniture != 0)
		{
			FurnitureTile? furniture = tiles.Furniture[cell.Furniture];
			int orientation = cell.FurnitureOrientation;
			// The depth span is the height around the box axis, clamped to rows 1 to 14 of the
			// tile. Axis 8 and height 20 give 1 and 14 instead of -2 and 18.
			int axisY = furniture?.BoxY[orientation] ?? 0;
			int halfHeight = (furniture?.Height ?? 0) >> 1;
			var key = new DepthKey(lineTimes32 + (furniture?.BoxX[orientation] ?? 0),
				Math.Max(lineTimes16 + axisY - halfHeight, lineTimes16 + 1),
				Math.Min(lineTimes16 + axisY + halfHeight, lineTimes16 + 14));
			pieces.Add(new WallPiece(32010, furniture?.Sprite,
				floorX + (furniture?.SpriteX[orientation] ?? 0),
				floorY + (furniture?.SpriteY[orientation] ?? 0), key));
		}
		if (cell.SouthWall != 0)
		{
			RowRunSprite? southPiece = tiles.NorthWalls[cell.SouthWall]?.JoinedBothEnds;
			if (southPiece != null)
				pieces.Add(new WallPiece(32020, southPiece, floorX,
					floorY - 9,
					new DepthKey(lineTimes32 + 16, lineTimes16 + 15,
						lineTimes16 + 15)));
		}
		return pieces;
	}

	// draw_terrain's branching: an end joins to its neighbour when that neighbour has content of its
	// own and the neighbour's matching end nibble is set (position_byte); a successor that starts
	// with its own piece joins it regardless of the nibble.
	private static RowRunSprite? NorthWallPiece(BattlefieldLevel level, BattlefieldTiles tiles,
		int x, int y, BattlefieldCell cell)
	{
		// A wall is drawn only when the neighbour across it has no content. Otherwise the whole
		// piece is left out.
		WallTile? piece = cell.NorthWall != 0 && !HasContent(level[x, y - 1])
			? tiles.NorthWalls[cell.NorthWall]
			: null;
		if (piece == null)
			return null;

		BattlefieldCell predecessor = level[x - 1, y];
		// The start and end joins pick one of the tile's four sprites.
		bool joinAtStart = Nibble(level[x - 1, y - 1], 0) != 0
			|| (HasContent(predecessor) && (cell.WestWall != 0 || Nibble(predecessor, 0) != 0));
		BattlefieldCell successor = level[x + 1, y];
		bool joinAtEnd = cell.EastWall != 0
			|| Nibble(successor, 8) != 0
			|| (HasContent(level[x + 1, y - 1]) && HasContent(successor)
				&& (Nibble(level[x + 1, y - 1], 24) != 0 || Nibble(successor, 16) != 0));
		return joinAtStart
			? (joinAtEnd ? piece.JoinedBothEnds : piece.JoinedAtStart)
			: (joinAtEnd ? piece.JoinedAtEnd : piece.Plain);
	}

	private static RowRunSprite? WestWallPiece(BattlefieldLevel level, BattlefieldTiles tiles,
		int x, int y, BattlefieldCell cell)
	{
		WallTile? piece = cell.WestWall != 0 && !HasContent(level[x - 1, y])
			? tiles.WestWalls[cell.WestWall]
			: null;
		if (piece == null)
			return null;

		BattlefieldCell predecessor = level[x, y + 1];
		BattlefieldCell south = level[x - 1, y + 1];
		bool joinAtStart = cell.SouthWall != 0 || Nibble(predecessor, 16) != 0 || Nibble(south, 0) != 0
			|| (HasContent(predecessor) && HasContent(south) && Nibble(predecessor, 8) != 0);
		BattlefieldCell northCell = level[x, y - 1];
		bool joinAtEnd = Nibble(level[x - 1, y - 1], 24) != 0
			|| (HasContent(northCell) && (cell.NorthWall != 0 || Nibble(northCell, 24) != 0));
		return joinAtStart
			? (joinAtEnd ? piece.JoinedBothEnds : piece.JoinedAtStart)
			: (joinAtEnd ? piece.JoinedAtEnd : piece.Plain);
	}

	/// <summary>
	/// Bits must be positive as an int, so a value with the top bit set counts as empty.
	/// </summary>
	private static bool HasContent(BattlefieldCell cell) => (int)cell.Bits > 0;
	/// <summary>
	/// Bits is read in 4-bit fields at shifts 0, 8, 16 and 24. A cell without content reads 0 in
	/// every field.
	/// </summary>
	private static int Nibble(BattlefieldCell cell, int shift) => HasContent(cell) ? ((int)cell.Bits >>> shift) & 0xF : 0;
}
