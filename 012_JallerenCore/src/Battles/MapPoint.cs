namespace Jalleren.Core.Battles;

/// <summary>
/// Screen coordinates as the level file stores them.
/// </summary>
public readonly record struct MapPoint(int X, int Y)
{
    /// <summary>Tile column.</summary>
    public int Column => X >> 5;

    /// <summary>Tile row.</summary>
    public int Row => Y >> 4;

    /// <summary>
    /// Centre of a 32x16 tile: column 2, row 3 gives (80, 56), which maps back.
    /// </summary>
    public static MapPoint CentreOf(int column, int row) => new(
        column * 32 + 16,
        row * 16 + 8);
}
