using System.Collections.Concurrent;
using Jalleren.Rendering;

namespace Jalleren.Launcher.Drawing;

/// <summary>
/// What the launcher is drawn with: its artwork, PNG files by name in the launcher folder beside
/// the program (none ships, and the screen draws without it), and its four fonts, DejaVu Serif
/// from the fonts folder beside the program or from Debian's fonts-dejavu-core.
/// </summary>
public static class Assets
{
    /// <summary>Where the artwork is looked for.</summary>
    private static readonly string ArtFolder = Path.Combine(AppContext.BaseDirectory, "launcher");

    /// <summary>Where the fonts are looked for, in order.</summary>
    private static readonly string[] FontFolders =
        [Path.Combine(AppContext.BaseDirectory, "fonts"), "/usr/share/fonts/truetype/dejavu"];

    private static readonly ConcurrentDictionary<string, RgbaImage?> Images = new();

    /// <summary>The body text; the other faces fall back to it for characters they lack.</summary>
    public static TrueTypeFont Text { get; } = Font("DejaVuSerif.ttf")
        ?? throw new FileNotFoundException("No DejaVuSerif.ttf in " + string.Join(" or ", FontFolders)
            + " (Debian: fonts-dejavu-core).");

    /// <summary>The italic face (Debian's fonts-dejavu-extra), or the text face when there is none.</summary>
    public static TrueTypeFont Italic { get; } = Font("DejaVuSerif-Italic.ttf") ?? Text;

    /// <summary>The bold face, or the text face when there is none (see <see cref="HasStrong"/>).</summary>
    public static TrueTypeFont Strong { get; } = Font("DejaVuSerif-Bold.ttf") ?? Text;

    /// <summary>The titles' face: the bold one, DejaVu having no display face of its own.</summary>
    public static TrueTypeFont Display { get; } = Strong;

    /// <summary>Whether Strong is a bold font of its own; without one, strong text is drawn twice.</summary>
    public static bool HasStrong => !ReferenceEquals(Strong, Text);

    /// <summary>The artwork of that name, read once; null when it is not there.</summary>
    public static RgbaImage? Art(string name) => Images.GetOrAdd(name, _ =>
        File.Exists(Path.Combine(ArtFolder, name + ".png")) ? PngCodec.Read(Path.Combine(ArtFolder, name + ".png")) : null);

    /// <summary>
    /// The artwork's slice margins in its pixels (left, top, right, bottom), from the four numbers
    /// in its .slice file; null when it has none and is drawn whole.
    /// </summary>
    public static (int Left, int Top, int Right, int Bottom)? Slice(string name)
    {
        var file = Path.Combine(ArtFolder, name + ".slice");
        if (!File.Exists(file))
            return null;
        var margins = File.ReadAllText(file).Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray();
        return (margins[0], margins[1], margins[2], margins[3]);
    }

    /// <summary>The first font file of that name in the font folders, or null.</summary>
    private static TrueTypeFont? Font(string file) =>
        FontFolders.Select(folder => Path.Combine(folder, file)).Where(File.Exists)
            .Select(path => new TrueTypeFont(File.ReadAllBytes(path))).FirstOrDefault();
}
