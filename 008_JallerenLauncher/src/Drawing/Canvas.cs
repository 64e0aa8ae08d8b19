using Jalleren.Rendering;

namespace Jalleren.Launcher.Drawing;

/// <summary>
/// The pixels the launcher draws into, row by row, each 0x00RRGGBB as the surface shows them
/// (the top byte is not read). Every operation clips to the canvas, so shapes may run past its
/// edges.
/// </summary>
public sealed class Canvas
{
    public Canvas(int width, int height)
    {
        Width = width;
        Height = height;
        Pixels = new uint[width * height];
    }

    public int Width { get; }
    public int Height { get; }
    public uint[] Pixels { get; }

    public void Clear(uint colour) => Array.Fill(Pixels, colour);

    /// <summary>The area's pixels set to one colour.</summary>
    public void Fill(Rect area, uint colour) => Paint(area, (_, _) => colour);

    /// <summary>A border of the given thickness just inside the area.</summary>
    public void Frame(Rect area, int thickness, uint colour)
    {
        Fill(new Rect(area.X, area.Y, area.Width, thickness), colour);
        Fill(new Rect(area.X, area.Bottom - thickness, area.Width, thickness), colour);
        Fill(new Rect(area.X, area.Y + thickness, thickness, area.Height - (2 * thickness)), colour);
        Fill(new Rect(area.Right - thickness, area.Y + thickness, thickness, area.Height - (2 * thickness)), colour);
    }

    /// <summary>One pixel mixed toward a colour: alpha 0 leaves it, 255 replaces it.</summary>
    public void Blend(int x, int y, uint colour, int alpha)
    {
        if (x < 0 || y < 0 || x >= Width || y >= Height || alpha <= 0)
            return;
        var at = (y * Width) + x;
        Pixels[at] = Colours.Mix(Pixels[at], colour, Math.Min(alpha, 255));
    }

    /// <summary>The area's pixels set to a colour worked out from their place in the area (0, 0 at its top left).</summary>
    public void Paint(Rect area, Func<int, int, uint> colourAt)
    {
        for (var y = Math.Max(0, area.Y); y < Math.Min(Height, area.Bottom); y++)
            for (var x = Math.Max(0, area.X); x < Math.Min(Width, area.Right); x++)
                Pixels[(y * Width) + x] = colourAt(x - area.X, y - area.Y);
    }

    /// <summary>An image laid 1:1 at the area's top left, within the area, by its own alpha times the opacity (0 to 1).</summary>
    public void Image(RgbaImage image, Rect area, double opacity)
    {
        for (var y = 0; y < Math.Min(image.Height, area.Height); y++)
            for (var x = 0; x < Math.Min(image.Width, area.Width); x++)
            {
                var pixel = image.Argb[(y * image.Width) + x];
                Blend(area.X + x, area.Y + y, pixel & 0xffffff, (int)Math.Round((pixel >> 24) * opacity));
            }
    }
}
