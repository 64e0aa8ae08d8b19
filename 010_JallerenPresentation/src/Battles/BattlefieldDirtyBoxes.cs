using System;
using System.Collections.Generic;

namespace Jalleren.Presentation.Battles;

/// <summary>
/// The per-slot accumulators for marking sprites as changed since the last draw.
///
/// Each round slot keeps the union of every footprint that could touch it -- the wall piece and the
/// occluder both blank on a move, or a sprite core's ground halo and its round core. <c>Box</c>
/// reports that union for a changed slot; <c>MarkSprite</c> and <c>MarkPiece</c> grow it.
/// </summary>
public sealed class BattlefieldDirtyBoxes
{
	/// <summary>
	/// 14 rows of ten slots, matching BattlefieldView.Rows by Columns, so a slot's row is always
	/// slot / 10.
	/// </summary>
	public const int Slots = 140;
	public const int FirstRow = -13;

	/// <summary>
	/// Unmarked sentinel. The low corner starts at Clean and the high corner at -Clean, so the
	/// first Grow takes the box as it is.
	/// </summary>
	private const int Clean = 9999;

	private readonly int[] _x0 = new int[Slots];
	private readonly int[] _y0 = new int[Slots];
	private readonly int[] _x1 = new int[Slots];
	private readonly int[] _y1 = new int[Slots];

	/// <summary>
	/// Every footprint marked since the last frame -- eraser source and dirty rectangle. Kept beside
	/// the slot unions, which are unions of exactly these rectangles, so the list needs nothing that
	/// the accumulators do not keep.
	/// </summary>
	public List<(int X, int Y, int Width, int Height)> Rects { get; } = [];

	// The launcher's correction per row and its offsets.
	public static readonly sbyte[] RowCorrection = [16, 16, 16, 0, 4, 4, 3, 3, 2, 2, 1, 1, 0, 0, -1, -1, -2, -2, -3, -3, -4, -4, 0, 0, 0, 0, -8, 8, -8, 8, -5, -5, 5, 5];
	public static readonly sbyte[] Round = [0, -31, -30, -29, -28, -21, -20, -19, -12, -11, -10, -9, -8, -1, 1, 8, 9, 10, 11, 12, 19, 20, 21];
	public static readonly sbyte[] RoundRows = [0, -3, -3, -3, -3, -2, -2, -2, -1, -1, -1, -1, -1, 0, 0, 1, 1, 1, 1, 1, 2, 2, 2];
	public static readonly sbyte[] Wide = [-22, -18, -13, -7, -2, 2, 7, 13, 18, 22];
	public static readonly sbyte[] WideRows = [-2, -2, -1, -1, 0, 0, 1, 1, 2, 2];
	public static readonly sbyte[] Big = [-2, 2, -32, -33, -39, -40, -41, -42];
	public static readonly sbyte[] BigRows = [0, 0, -3, -3, -4, -4, -4, -4];
	public static readonly sbyte[] Varying = [29, 30, 31];
	public static readonly sbyte[] VaryingRows = [3, 3, 3];
	/// <summary>The launcher's masking table, applied to occupied slots only.</summary>
	public static readonly sbyte[] Piece = [0, -1, 1, -20, -12, -11, -10, -9, 9, 10, 11, 19, 20, 21];
	public static readonly sbyte[] PieceRows = [0, 0, 0, -2, -1, -1, -1, -1, 1, 1, 1, 2, 2, 2];

	public BattlefieldDirtyBoxes()
		=> Clear();

	public void Clear()
	{
		Rects.Clear();
		Array.Fill(_x0, Clean);
		Array.Fill(_y0, Clean);
		Array.Fill(_x1, -Clean);
		Array.Fill(_y1, -Clean);
	}

	/// <summary>Mark the footprint at its launcher position and at every footprint it can reach.</summary>
	public void MarkSprite(int x, int y, int cameraX, int cameraY, (int X, int Y, int Width, int Height) box,
		int sizeClass, bool furnitureVaries)
	{
		// Empty boxes are neither listed nor grown into any slot.
		if (box.Width == 0 || box.Height == 0)
			return;
		Rects.Add(box);

		// Rounds toward negative infinity, so a point one pixel above the camera gets row -1
		// rather than 0.
		int grid = FloorDiv(y - cameraY, 16);
		int relative = grid - FirstRow;
		// Rows outside the 34 corrections leave the box only in Rects.
		if (relative is < 0 or >= 34)
			return;
		sbyte row = RowCorrection[relative];
		// A point at the camera gives grid 0, correction 0 and slot 75, which is row 7.
		int slotBase = (short)(row + 10 * grid + FloorDiv(x - cameraX, 32) + 75);
		// A negative slot base wraps to a row in the thousands, so no offset passes the row check
		// and nothing grows.
		var baseRow = (ushort)slotBase / 10;

		MarkRound(slotBase, baseRow, Round, RoundRows, box);
		// Round always applies. The size bits and furnitureVaries each add their own table.
		if (sizeClass < 0)
			return; // not an animation
		if ((sizeClass & 1) != 0)
			MarkRound(slotBase, baseRow, Wide, WideRows, box);
		if ((sizeClass & 4) != 0)
			MarkRound(slotBase, baseRow, Big, BigRows, box);
		if (furnitureVaries)
			MarkRound(slotBase, baseRow, Varying, VaryingRows, box);
	}

	/// <summary>Mark a wall or occluder piece at every occupied slot its masking table reaches.</summary>
	public void MarkPiece(int slot, (int X, int Y, int Width, int Height) box)
	{
		if (box.Width == 0 || box.Height == 0)
			return;
		Rects.Add(box);
		for (int i = 0; i < Piece.Length; i++)
		{
			int s = Piece[i] + slot;
			// The row check stops an offset wrapping into the next row. Slot 40 with offset -1
			// gives 39, which is row 3 instead of 4, so it is skipped.
			if (s >= 0 && s < Slots && s / 10 == PieceRows[i] + slot / 10)
				Grow(s, box);
		}
	}

	/// <summary>The eraser for a changed slot, or null if nothing marked it.</summary>
	public (int X, int Y, int Width, int Height)? Box(int slot)
	{
		// Grow sets all four bounds together, so one sentinel check covers them.
		if (_x0[slot] == Clean) return null;
		int x = Math.Max(_x0[slot], 0);
		int y = Math.Max(_y0[slot], 0);
		int right = Math.Min(_x1[slot], BattlefieldView.Width - 1);
		int bottom = Math.Min(_y1[slot], BattlefieldView.Height - 1);
		// Bounds are inclusive, hence the +1. x0 -5 and x1 10 clip to X 0 and width 11.
		return (x, y, right - x + 1, bottom - y + 1);
	}

	private void MarkRound(int slotBase, int baseRow, sbyte[] offsets, sbyte[] rows,
		(int X, int Y, int Width, int Height) box)
	{
		for (int i = 0; i < offsets.Length; i++)
		{
			int s = offsets[i] + slotBase;
			if (s >= 0 && s < Slots && s / 10 - rows[i] == baseRow)
				Grow(s, box);
		}
	}

	private void Grow(int s, (int X, int Y, int Width, int Height) box)
	{
		_x0[s] = Math.Min(_x0[s], box.X);
		_y0[s] = Math.Min(_y0[s], box.Y);
		// Stored inclusive: X 10 with width 4 keeps 13.
		_x1[s] = Math.Max(_x1[s], box.X + box.Width - 1);
		_y1[s] = Math.Max(_y1[s], box.Y + box.Height - 1);
	}

	/// <summary>
	/// Floors through double, where every int is exact.
	/// </summary>
	private static int FloorDiv(int a, int b) => (int)Math.Floor(a / (double)b);
}
