namespace Jalleren.Core.Battles;

/// <summary>
/// The seven tile sets of a terrain set, in the order <see cref="TerrainDescription"/> keeps their
/// names, tiles and animated-below bytes (it indexes its tables by <c>(int)kind</c>).
/// </summary>
public enum TileKind
{
    Floor,
    FloorDecoration,
    NorthWall,
    NorthWallDecoration,
    WestWall,
    WestWallDecoration,
    Furniture,
}
