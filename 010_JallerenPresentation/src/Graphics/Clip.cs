namespace Jalleren.Presentation.Graphics;

/// <summary>
/// A clip rectangle for <see cref="SpriteDrawing"/>: <see cref="Left"/> and <see cref="Top"/>
/// inclusive, <see cref="Right"/> and <see cref="Bottom"/> exclusive.
/// </summary>
public readonly record struct Clip(int Left, int Top, int Right, int Bottom);
