namespace Jalleren.Launcher.Drawing;

/// <summary>An area of a canvas in whole pixels: Right and Bottom lie just outside it.</summary>
public readonly record struct Rect(int X, int Y, int Width, int Height)
{
    public int Right => X + Width;
    public int Bottom => Y + Height;

    /// <summary>The area shrunk by the same margin on every side.</summary>
    public Rect Inset(int margin) => new(X + margin, Y + margin, Width - (2 * margin), Height - (2 * margin));

    public bool Contains(int x, int y) => x >= X && x < Right && y >= Y && y < Bottom;

    /// <summary>Whether the two areas share a pixel.</summary>
    public bool Intersects(Rect other) =>
        X < other.Right && other.X < Right && Y < other.Bottom && other.Y < Bottom;
}
