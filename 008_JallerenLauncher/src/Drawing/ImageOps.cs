using Jalleren.Rendering;

namespace Jalleren.Launcher.Drawing;

/// <summary>
/// The launcher's artwork laid on a canvas: scaled, mirrored, and stretched by its slices so that
/// frames and plates keep their borders at any size.
/// </summary>
public static class ImageOps
{
    /// <summary>One pixel, 0xAARRGGBB.</summary>
    public static uint At(this RgbaImage image, int x, int y) => image.Argb[(y * image.Width) + x];

    /// <summary>The whole image scaled to the area, blended by its alpha.</summary>
    public static void Draw(Canvas canvas, RgbaImage image, Rect area) =>
        Piece(canvas, image, 0, 0, image.Width, image.Height, area);

    /// <summary>A copy turned over left to right, top to bottom, or both.</summary>
    public static RgbaImage Mirrored(RgbaImage image, bool x, bool y)
    {
        var argb = new uint[image.Width * image.Height];
        for (var row = 0; row < image.Height; row++)
            for (var column = 0; column < image.Width; column++)
                argb[(row * image.Width) + column] = image.At(x ? image.Width - 1 - column : column,
                    y ? image.Height - 1 - row : row);
        return new RgbaImage(image.Width, image.Height, argb);
    }

    /// <summary>
    /// The part of the image from (sx, sy), sw by sh image pixels, scaled to width by height,
    /// sampled bilinearly; places outside the image repeat its edge.
    /// </summary>
    public static RgbaImage Resized(RgbaImage image, double sx, double sy, double sw, double sh, int width, int height)
    {
        var argb = new uint[Math.Max(0, width) * Math.Max(0, height)];
        for (var y = 0; y < height; y++)
        {
            // Each target pixel's centre, mapped into the image, less half a pixel to reach the
            // sample grid.
            var fy = sy + ((y + 0.5) * sh / height) - 0.5;
            var y0 = (int)Math.Floor(fy);
            var ty = fy - y0;
            for (var x = 0; x < width; x++)
            {
                var fx = sx + ((x + 0.5) * sw / width) - 0.5;
                var x0 = (int)Math.Floor(fx);
                var tx = fx - x0;
                uint Sample(int px, int py) =>
                    image.At(Math.Clamp(px, 0, image.Width - 1), Math.Clamp(py, 0, image.Height - 1));
                var (a, b, c, d) = (Sample(x0, y0), Sample(x0 + 1, y0), Sample(x0, y0 + 1), Sample(x0 + 1, y0 + 1));
                uint pixel = 0;
                for (var shift = 0; shift < 32; shift += 8)
                {
                    double Channel(uint p) => (p >> shift) & 0xff;
                    var top = Channel(a) + ((Channel(b) - Channel(a)) * tx);
                    var bottom = Channel(c) + ((Channel(d) - Channel(c)) * tx);
                    pixel |= (uint)Math.Round(top + ((bottom - top) * ty)) << shift;
                }
                argb[(y * width) + x] = pixel;
            }
        }
        return new RgbaImage(Math.Max(0, width), Math.Max(0, height), argb);
    }

    /// <summary>
    /// The image across the area in three: its left and right columns keep their shape (scaled to
    /// the area's height), the middle stretches to fill the rest.
    /// </summary>
    public static void ThreeSlice(Canvas canvas, RgbaImage image, Rect area, int left, int right)
    {
        var scale = area.Height / (double)image.Height;
        var leftWidth = (int)Math.Round(left * scale);
        var rightWidth = (int)Math.Round(right * scale);
        Piece(canvas, image, 0, 0, left, image.Height, area with { Width = leftWidth });
        Piece(canvas, image, left, 0, image.Width - left - right, image.Height,
            new Rect(area.X + leftWidth, area.Y, area.Width - leftWidth - rightWidth, area.Height));
        Piece(canvas, image, image.Width - right, 0, right, image.Height,
            new Rect(area.Right - rightWidth, area.Y, rightWidth, area.Height));
    }

    /// <summary>
    /// The image over the area in nine: the corners keep their shape at the scale given, the edges
    /// stretch along their length, the middle both ways.
    /// </summary>
    public static void NineSlice(Canvas canvas, RgbaImage image, Rect area, (int Left, int Top, int Right, int Bottom) slice,
        double scale)
    {
        var (left, top, right, bottom) = slice;
        // The source and target columns and rows: start and size of each of the three.
        int[] sourceX = [0, left, image.Width - right], sourceW = [left, image.Width - left - right, right];
        int[] sourceY = [0, top, image.Height - bottom], sourceH = [top, image.Height - top - bottom, bottom];
        int l = (int)Math.Round(left * scale), r = (int)Math.Round(right * scale);
        int t = (int)Math.Round(top * scale), b = (int)Math.Round(bottom * scale);
        int[] targetX = [area.X, area.X + l, area.Right - r], targetW = [l, area.Width - l - r, r];
        int[] targetY = [area.Y, area.Y + t, area.Bottom - b], targetH = [t, area.Height - t - b, b];
        for (var row = 0; row < 3; row++)
            for (var column = 0; column < 3; column++)
                Piece(canvas, image, sourceX[column], sourceY[row], sourceW[column], sourceH[row],
                    new Rect(targetX[column], targetY[row], targetW[column], targetH[row]));
    }

    /// <summary>A part of the image scaled to the area; nothing when either is empty.</summary>
    private static void Piece(Canvas canvas, RgbaImage image, int sx, int sy, int sw, int sh, Rect area)
    {
        if (sw <= 0 || sh <= 0 || area.Width <= 0 || area.Height <= 0)
            return;
        canvas.Image(Resized(image, sx, sy, sw, sh, area.Width, area.Height), area, 1);
    }
}
