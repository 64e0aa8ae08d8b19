using System.Buffers.Binary;
using System.IO.Enumeration;

namespace Jalleren.Content;

/// <summary>
/// The game folder's files, found by name without regard to letter case, so the upper-case names
/// the code uses (<c>DARKLAND.EXE</c>, <c>pics\Illmcaps.pic</c>, <c>SAVES/DEFAULT</c>) also find the
/// files on a case-sensitive filesystem. Folders in a name may be split by a backslash or a slash.
/// </summary>
public sealed class GameFiles
{
    private byte[]? _config;

    public GameFiles(string folder) => Root = folder;

    /// <summary>The game folder itself.</summary>
    public string Root { get; }

    /// <summary>
    /// The whole file. <c>CONFIG.DRK</c> comes with the values <see cref="OverrideConfig"/> set.
    /// A missing file throws <see cref="FileNotFoundException"/>.
    /// </summary>
    public byte[] Read(string name)
    {
        if (_config != null && IsConfig(name)) return _config.ToArray();
        return File.ReadAllBytes(Find(name) ?? throw new FileNotFoundException($"{name} is not in the game folder {Root}.", name));
    }

    public bool Exists(string name) => (_config != null && IsConfig(name)) || Find(name) != null;

    /// <summary>
    /// The names (without folder) of the files in <paramref name="folder"/> that match the DOS
    /// <paramref name="mask"/> (<c>?</c> one character, <c>*</c> any run), in name order.
    /// </summary>
    public IEnumerable<string> List(string folder, string mask)
    {
        string? path = Find(folder, directory: true);
        if (path == null) return [];
        return Directory.EnumerateFiles(path)
            .Select(Path.GetFileName)
            .Where(name => FileSystemName.MatchesSimpleExpression(mask, name!, ignoreCase: true))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList()!;
    }

    /// <summary>
    /// The settings file's override of CONFIG.DRK: each value given replaces its word, as if the file
    /// held it (the layout <see cref="Formats.Config.StartupConfigDecoder"/> reads: card, port, IRQ,
    /// DMA, little-endian words). A missing or short file is filled out with zero bytes.
    /// </summary>
    public void OverrideConfig(int? card, int? port, int? irq, int? dma)
    {
        byte[] config = Find("CONFIG.DRK") is { } path ? File.ReadAllBytes(path) : [];
        if (config.Length < Formats.Config.StartupConfigDecoder.ConfigByteLength)
            Array.Resize(ref config, Formats.Config.StartupConfigDecoder.ConfigByteLength);
        int?[] values = [card, port, irq, dma];
        for (int i = 0; i < values.Length; i++)
            if (values[i] is int value)
                BinaryPrimitives.WriteUInt16LittleEndian(config.AsSpan(i * 2), (ushort)value);
        _config = config;
    }

    /// <summary>A game folder is one that holds DARKLAND.EXE.</summary>
    public static bool IsGameFolder(string folder)
        => Directory.Exists(folder) && new GameFiles(folder).Find("DARKLAND.EXE") != null;

    private static bool IsConfig(string name) => string.Equals(name, "CONFIG.DRK", StringComparison.OrdinalIgnoreCase);

    /// <summary>The path of a file (or folder) under <see cref="Root"/>, each step matched ignoring case.</summary>
    private string? Find(string name, bool directory = false)
    {
        string path = Root;
        string[] steps = name.Split('\\', '/', StringSplitOptions.RemoveEmptyEntries);
        for (int i = 0; i < steps.Length; i++)
        {
            bool last = i == steps.Length - 1;
            bool wantDirectory = !last || directory;
            // The exact name is tried first, which is all a case-insensitive filesystem needs.
            string exact = Path.Combine(path, steps[i]);
            if (wantDirectory ? Directory.Exists(exact) : File.Exists(exact)) { path = exact; continue; }
            if (!Directory.Exists(path)) return null;
            string? match = (wantDirectory ? Directory.EnumerateDirectories(path) : Directory.EnumerateFiles(path))
                .FirstOrDefault(entry => string.Equals(Path.GetFileName(entry), steps[i], StringComparison.OrdinalIgnoreCase));
            if (match == null) return null;
            path = match;
        }
        return path;
    }
}
