using System.Diagnostics.CodeAnalysis;

namespace Jalleren.Core.Battles;

/// <summary>
/// One cell of the combat battlefield map, packed into one word.
/// </summary>
public readonly record struct BattlefieldCell(uint Bits)
{
	/// <summary>
	/// The void cell: nothing can go there.
	/// </summary>
	public static BattlefieldCell Void => new BattlefieldCell(0x80000000);

	/// <summary>
	/// Bit 31 marks the void cell. No field shown here reads bit 30.
	/// </summary>
	public bool IsVoid => (Bits & 0x80000000) != 0;

	/// <summary>
	/// The wall east of this cell or an east edge decoration
	/// </summary>
	public int EastWall => (int)(Bits >> 0) & 0xF;

	/// <summary>
	/// Each wall and item field takes four bits, from bit 0 up to bit 27. Orientation takes bits 28
	/// and 29.
	/// </summary>
	public int Furniture => (int)(Bits >> 4) & 0xF;
	public int WestWall => (int)(Bits >> 8) & 0xF;

	/// <summary>
	/// The wall or wall hanging west of this cell
	/// </summary>
	public int WestWallDecoration => (int)(Bits >> 12) & 0xF;

	public int NorthWall => (int)(Bits >> 16) & 0xF;
	public int NorthWallDecoration => (int)(Bits >> 20) & 0xF;
	public int SouthWall => (int)(Bits >> 24) & 0xF;

	/// <summary>
	/// Two bits, so the value is 0 to 3.
	/// </summary>
	public int FurnitureOrientation => (int)(Bits >> 28) & 0x3;

	/// <summary>
	/// Returns a copy of this cell with the given furniture item and orientation.
	/// </summary>
	public BattlefieldCell WithFurniture(int tile, int orientation) => new BattlefieldCell((Bits & ~(0xFu << 4 | 0x3u << 28)) | ((uint)(tile & 0xF) << 4) | ((uint)(orientation & 0x3) << 28));
}
