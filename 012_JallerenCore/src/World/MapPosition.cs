namespace Jalleren.Core.World;

/// <summary>
/// A point on the world map.
/// </summary>
public readonly record struct MapPosition(int X, int Y);
