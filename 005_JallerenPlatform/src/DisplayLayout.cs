/*
 * Turns the command-line size options into a window size, then centres the 720x400 text picture
 * and the graphics picture in that window at the largest size that keeps their aspect ratio. It
 * also maps a window point back to a 320x200 graphics pixel, using one of two rounding rules.
 */
using System.Globalization;

namespace Jalleren.Platform;

/// <summary>One graphics rectangle inside the SDL window.</summary>
public readonly record struct DisplayRectangle(int X, int Y, int Width, int Height);

/// <summary>How the EGA text window and the 320x200 graphics picture share one window.</summary>
public static class DisplayLayout
{
    public const int BaseWidth = 720;
    public const int BaseHeight = 400;

    /// <summary>
    /// The two options cannot both be given; with neither, the window is 720x400.
    /// </summary>
    public static (int Width, int Height) WindowSize(int? scale, (int Width, int Height)? resolution)
    {
        if (scale is not null && resolution is not null)
            throw new ArgumentException("--scale and --resolution cannot be used together.");
        if (scale is int zoom)
        {
            if (zoom <= 0) throw new ArgumentOutOfRangeException(nameof(scale), "--scale needs a positive whole number.");
            return (BaseWidth * zoom, BaseHeight * zoom);
        }
        if (resolution is (int width, int height))
        {
            if (width <= 0 || height <= 0)
                throw new ArgumentOutOfRangeException(nameof(resolution), "--resolution needs WIDTHxHEIGHT.");
            return (width, height);
        }
        return (BaseWidth, BaseHeight);
    }

    public static (int Width, int Height) ParseResolution(string text)
    {
        // NumberStyles.None rejects signs and spaces, so "1440x800" parses but " 1440x800" or
        // "-1x5" throw.
        string[] parts = text.Split('x', 'X');
        if (parts.Length != 2 ||
            !int.TryParse(parts[0], NumberStyles.None, CultureInfo.InvariantCulture, out int width) ||
            !int.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out int height) ||
            width <= 0 || height <= 0)
            throw new FormatException("--resolution needs WIDTHxHEIGHT with positive numbers, e.g. 1440x800.");
        return (width, height);
    }

    public static DisplayRectangle Text(int windowWidth, int windowHeight) =>
        Fit(BaseWidth, BaseHeight, windowWidth, windowHeight);

    /// <summary>
    /// 640x400 has the same aspect ratio as the 320x200 picture.
    /// </summary>
    public static DisplayRectangle Graphics(int windowWidth, int windowHeight) =>
        Fit(640, BaseHeight, windowWidth, windowHeight);

    public static DisplayRectangle Fit(int pictureWidth, int pictureHeight, int windowWidth, int windowHeight)
    {
        int width, height;
        // This compares the aspect ratios by cross-multiplying in long, which avoids overflow and
        // floating point. For a 640x400 picture in a 1280x1000 window, 512000 <= 640000, so the
        // width fills, height becomes 800 and Y becomes 100.
        if ((long)windowWidth * pictureHeight <= (long)windowHeight * pictureWidth)
        {
            width = windowWidth;
            height = (int)((long)windowWidth * pictureHeight / pictureWidth);
        }
        else
        {
            height = windowHeight;
            width = (int)((long)windowHeight * pictureWidth / pictureHeight);
        }
        return new DisplayRectangle((windowWidth - width) / 2, (windowHeight - height) / 2, width, height);
    }

    public static (int X, int Y) ToScreen(DisplayRectangle graphics, int x, int y, PictureSampling sampling = PictureSampling.Centre)
    {
        if (sampling == PictureSampling.SdlSoftware)
            return (Math.Clamp(UnderSoftware(x - graphics.X, graphics.Width, 320), 0, 319),
                    Math.Clamp(UnderSoftware(y - graphics.Y, graphics.Height, 200), 0, 199));
        return (Math.Clamp(Under(x - graphics.X, graphics.Width, 320), 0, 319),
                Math.Clamp(Under(y - graphics.Y, graphics.Height, 200), 0, 199));
    }

    internal static int UnderSoftware(int offset, int shown, int pixels)
    {
        if (offset < 0)
            return -1;
        // The scale is in 16.16 fixed point and truncated: shown 640 and pixels 320 give 32768, so
        // offset 3 gives (98304+16384)>>16 = 1.
        long scale = ((long)pixels << 16) / Math.Max(1, shown);
        return (int)((offset * scale + scale / 2) >> 16);
    }

    internal static int Under(int offset, int shown, int pixels)
    {
        // Pixel j covers [j*shown/pixels, (j+1)*shown/pixels).
        long numerator = (2L * offset + 1) * pixels;
        long denominator = 2L * Math.Max(1, shown);
        long picture = Math.DivRem(numerator, denominator, out long remainder);
        // DivRem truncates toward zero, so a negative remainder needs one subtracted to floor. A
        // zero remainder means the column centre lies exactly on a boundary, and the lower pixel
        // is taken.
        return (int)(remainder == 0 || remainder < 0 ? picture - 1 : picture);
    }

    /// <summary>
    /// This is true exactly when Under landed on a boundary and took the lower pixel.
    /// </summary>
    public static bool IsTie(int offset, int shown, int pixels) =>
        ((2L * offset + 1) * pixels) % (2L * Math.Max(1, shown)) == 0;
}
