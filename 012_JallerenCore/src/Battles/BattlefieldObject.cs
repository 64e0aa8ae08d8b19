namespace Jalleren.Core.Battles;

/// <summary>
/// One object record as it appears in the level file.
/// </summary>
/// <param name="X">Left edge.</param>
/// <param name="Y">Vertical position.</param>
/// <param name="Width">Width.</param>
/// <param name="Height">Height.</param>
/// <param name="Type">
/// Object type. Value <see cref="GroupMarker"/> is a group marker.
/// </param>
/// <param name="Word8">Fourth word. Role unknown.</param>
/// <param name="Id">Block index.</param>
/// <param name="Room">The room this object belongs to.</param>
public readonly record struct BattlefieldObject(
    int X, int Y,
    int Width, int Height,
    int Type,
    int Word8,
    int Id,
    int Room)
{
    /// <summary>Marker pseudo-type for an enclosing floor object.</summary>
    public const int GroupMarker = 101;

    /// <summary>
    /// The point a gun fires from: the left edge plus 16 and the position plus 8.
    /// </summary>
    public MapPoint Centre => new(X + 16, Y + 8);
}
