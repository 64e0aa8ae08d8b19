namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// One entry of the furniture list: its width and height in view pixels,
/// followed by its per-orientation bounding-box offsets.
/// </summary>
public sealed record FurnitureShape(int Width, int Height, int[] BoxX, int[] BoxY);
