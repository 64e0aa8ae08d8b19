using System.Collections.Concurrent;
using System.Diagnostics;
using Jalleren.Content;
using Jalleren.Content.Formats.Graphics;
using Jalleren.Launcher;
using Jalleren.Platform;
using Jalleren.Rendering;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The pictures the launcher shows its filters with. They are made on a background thread,
/// all of them again each time the picture, the window's size or the curvature changes, and
/// the previous set stays shown until the new one is done.
/// </summary>
internal sealed class FilterPreviews : IFilterPreviews
{
    /// <summary>The picture they are all made of: the village.</summary>
    internal const string PictureName = "VILLAGE4";
    /// <summary>The rectangle of it that is kept.</summary>
    internal const int CropX = 128, CropY = 48, CropWidth = 120, CropHeight = 75;
    /// <summary>
    /// Only Prepare takes the lock. Get reads _ready and _previous without it, relying on each
    /// being swapped as a whole reference.
    /// </summary>
    private readonly object _gate = new();
    private ConcurrentDictionary<PictureFilter, FilterPreview> _ready = new();
    private ConcurrentDictionary<PictureFilter, FilterPreview> _previous = new();
    private int _generation;
    private (string? Game, int Width, int Height, bool Curvature)? _asked;

    internal Task Work { get; private set; } = Task.CompletedTask;

    /// <summary>Milliseconds the latest set took to make, once it is done; null while it is being made.</summary>
    internal double? ReadyAfterMilliseconds { get; private set; }

    public void Prepare(string? gameFolder, int width, int height, bool curvature)
    {
        // A zero or negative size is ignored, and the last request stays in force.
        if (width <= 0 || height <= 0) return;
        lock (_gate)
        {
            var key = (gameFolder, width, height, curvature);
            if (_asked == key) return;       // The same picture at the same size is already made or on its way.
            _asked = key;
            // Raising the generation makes a Make still running stop at its next check.
            int generation = ++_generation;
            // When a new request comes before any filter of the current set is done, _ready is
            // empty, so _previous keeps the older full set instead of being emptied.
            if (!_ready.IsEmpty) _previous = _ready; // The most recent set stays shown until the new one is done.

            _ready = [];
            // A local copy lets the task fill its own dictionary even after a later Prepare has
            // replaced _ready.
            var ready = _ready;
            ReadyAfterMilliseconds = null;
            Work = Task.Run(() => Make(generation, ready, gameFolder, width, height, curvature));
        }
    }

    /// <summary>
    /// Each filter comes from the new set once it is made and from the previous set until then, so
    /// both sets can be shown side by side during a remake.
    /// </summary>
    public FilterPreview? Get(PictureFilter filter)
        => _ready.TryGetValue(filter, out var shown) || _previous.TryGetValue(filter, out shown) ? shown
            : null;

    private void Make(int generation, ConcurrentDictionary<PictureFilter, FilterPreview> ready,
                      string? folder, int width, int height, bool curvature)
    {
        var stopwatch = Stopwatch.StartNew();
        var (source, their) = Source(folder);
        // The loop stops at the generation check, because asking again would start over.
        foreach (PictureFilter filter in Enum.GetValues<PictureFilter>())
        {
            // Checked before each filter, so an outdated run stops after at most the filter in
            // progress.
            if (generation != _generation) return;     // These are out of date already.
            var pixels = PictureFilterReference.Render(source, CropWidth, CropHeight, filter,
                                                       width, height, curvature ? 0.06f : 0f);
            ready[filter] = new FilterPreview(width, height, pixels, their);
        }
        // Only the run that is still current reports its time. A superseded run leaves the value
        // null.
        if (generation == _generation)
            ReadyAfterMilliseconds = stopwatch.Elapsed.TotalMilliseconds;
    }

    internal static (uint[] Source, bool Their) Source(string? folder)
    {
        if (folder != null && GameFiles.IsGameFolder(folder))
        {
            try
            {
                Pic pic = new GameAssets(new GameFiles(folder)).Picture(PictureName);
                IndexedImage image = pic.Image;
                IReadOnlyList<Rgb24?>? embedded = pic.EmbeddedPalette?.Entries;
                // The crop needs a picture of at least 248 × 123 (128 + 120, 48 + 75). A smaller
                // one throws IndexOutOfRangeException, which is caught, and the pattern is shown
                // instead.
                var pixels = new uint[CropWidth * CropHeight];
                for (int y = 0; y < CropHeight; y++)
                for (int x = 0; x < CropWidth; x++)
                {
                    byte index = image.Pixels[(CropY + y) * image.Width + CropX + x];
                    // A non-null entry of the embedded palette wins over the picture's palette for
                    // the same index.
                    Rgb24 colour = embedded != null && index < embedded.Count && embedded[index] is { } own
                        ? own : pic.Palette[index];
                    // Packed as opaque ARGB, e.g. R 0x12, G 0x34, B 0x56 gives 0xFF123456.
                    pixels[y * CropWidth + x] = 0xFF000000u | (uint)colour.R << 16 | (uint)colour.G << 8 | colour.B;
                }
                return (pixels, true);
            }
            catch (Exception e) when (e is IOException or InvalidDataException or ArgumentException
                or IndexOutOfRangeException or UnauthorizedAccessException) {}
        }
        // Their own picture unreadable or no game folder: a pattern with every kind of edge
        // in it, enough to tell that the filters are doing anything, labelled as what it is.
        return (Pattern(), false);
    }

    /// <summary>A dark band, a green checkerboard, a brown bank against water, a grey ramp and some writing.</summary>
    internal static uint[] Pattern()
    {
        var pixels = new uint[CropWidth * CropHeight];
        // The rows below 26 split at x 40 and 80. The bank meets the water where (x−40)+(y−26)
        // reaches 45, and the ramp steps by 24 every 5 columns, from grey 40 at x 80 to 208 at x
        // 119.
        for (int y = 0; y < CropHeight; y++)
        for (int x = 0; x < CropWidth; x++)
            pixels[y * CropWidth + x] = y < 26 ? 0xff1c1c24u                    // A dark band on top,
          : x < 40 ? (((x ^ y) & 1) == 0 ? 0xff2e8b3au : 0xff8bc34au)           // a green checkerboard,
          : x < 80 ? ((x - 40) + (y - 26) >= 45 ? 0xff3a5fa8u : 0xff7a4e2au)    // a brown bank against water,
          : unchecked(0xff000000 | (uint)(40 + (x - 80) / 5 * 24) * 0x010101);  // and a grey ramp across the rest.

        // Some writing: nine letters, each three dots by five, two pixels a dot.
        string[] rows =
        [
            "110101101101110","010101111101101","110101110101101","101110100110101",
            "100100100100111","010101111101101","101111111101101","110101101101110",
            "011100010001110",
        ];
        for (int r = 0; r < rows.Length; r++)
        for (int c = 0; c < 15; c++)
            if (rows[r][c] == '1')
            {
                // Letter r starts 12 pixels after the one before. The last one ends at x 109 and
                // every dot stays above y 18, so the writing lies inside the dark band.
                int left = 8 + r * 12 + c % 3 * 2, top = 8 + c / 3 * 2;
                for (int dy = 0; dy < 2; dy++)
                for (int dx = 0; dx < 2; dx++)
                    pixels[(top + dy) * CropWidth + left + dx] = 0xfff0ead8u;
            }
        return pixels;
    }
}
