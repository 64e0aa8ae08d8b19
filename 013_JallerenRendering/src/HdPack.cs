using System.Text.Json;

namespace Jalleren.Rendering;

/// <summary>
/// HD asset packs: image replacements keyed by the asset name with backslashes
/// turned to slashes, colons to underscores, uppercased:
/// "WPN/SWAT.pak:SWAT.WPN" keys as "WPN/SWAT.PAK_SWAT.WPN". A replacement
/// REPLACES the asset on lookup — misses fall through unchanged. pack.json maps
/// keys the file names cannot express onto other files. Loaded once at startup,
/// read concurrently thereafter.
/// </summary>
public sealed class HdPack
{
    public const string ManifestName = "pack.json";

    private HdPack(string? folder, Dictionary<string, string> files, List<string> problems)
    {
        Folder = folder;
        _files = files;
        _problems = problems;
    }

    public string? Folder { get; }
    public int Count => _files.Count;
    public bool IsEmpty => _files.Count == 0;

    public IReadOnlyList<string> Problems
    { get {
        // This returns a copy taken under the gate, since Load may add problems from preload
        // threads.
        lock (_gate) return [.. _problems];
    } }

    /// <summary>
    /// For example, "wpn\swat.pak:swat.wpn" gives "WPN/SWAT.PAK_SWAT.WPN".
    /// </summary>
    public static string Key(string assetName) =>
        assetName.Replace('\\', '/').Replace(':', '_').ToUpperInvariant();

    /// <summary>
    /// "&lt;folder&gt;/pack.json" — every image under the pack folder answers
    /// for the asset whose key is its path minus the extension; manifest entries
    /// repoint specific keys at other files. Problems are announced, never fatal.
    /// </summary>
    public static HdPack Load(string folder)
    {
        List<string> problems = [];
        // Keys are already uppercased by Key, so ordinal comparison is enough.
        Dictionary<string, string> files = new(StringComparer.Ordinal);
        string root = Path.GetFullPath(folder);
        if (!Directory.Exists(root))
        {
            // A missing folder still gives a pack that keeps the folder and the problem, unlike
            // Empty.
            problems.Add($"HD pack: folder {root} not found; no replacements");
            return new HdPack(root, files, problems);
        }

        // Sorting makes the winner among colliding files the same whatever order the file system
        // lists them in.
        foreach (string file in Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
                                         .Order(StringComparer.Ordinal))
            if (file.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
            {
                string relative = Path.GetRelativePath(root, file);
                // Several files can share a key, such as "a.png" and "A.PNG", because keys are
                // uppercased. Thanks to the ordinal order above, the first one in that order wins.
                files.TryAdd(Key(relative[..^".png".Length]), file);
            }

        string manifest = Path.Combine(root, ManifestName);
        if (File.Exists(manifest))
            ReadManifest(root, manifest, files, problems);
        return new HdPack(root, files, problems);
    }

    /// <summary>The manifest may carry comments and trailing commas.</summary>
    private static readonly JsonDocumentOptions ManifestOptions = new()
    {
        CommentHandling = JsonCommentHandling.Skip,
        AllowTrailingCommas = true,
    };

    private static void ReadManifest(string folder, string manifest,
                                     Dictionary<string, string> files, List<string> problems)
    {
        // A manifest that fails to parse or read adds nothing. The keys taken from image paths
        // stay.
        try
        {
            using JsonDocument document = JsonDocument.Parse(File.ReadAllText(manifest), ManifestOptions);
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                problems.Add($"HD pack: {manifest}: the top level must be an object; ignored");
                return;
            }
            foreach (var property in document.RootElement.EnumerateObject())
            {
                // These keys are accepted without a problem. This reader takes nothing from them.
                if (property.Name == "soundfont" || property.Name.StartsWith("card:", StringComparison.Ordinal))
                    continue;
                if (property.Name != "assets")
                {
                    problems.Add($"HD pack: {manifest}: unknown key \"{property.Name}\" ignored");
                    continue;
                }
                if (property.Value.ValueKind != JsonValueKind.Object)
                {
                    problems.Add($"HD pack: {manifest}: \"assets\" must be an object of asset name: file; ignored");
                    continue;
                }
                foreach (var entry in property.Value.EnumerateObject())
                {
                    // A null, empty or whitespace-only file name is rejected like a non-string
                    // value.
                    if (entry.Value.ValueKind != JsonValueKind.String ||
                        string.IsNullOrWhiteSpace(entry.Value.GetString()))
                    {
                        problems.Add($"HD pack: {manifest}: \"{entry.Name}\" must name a file; ignored");
                        continue;
                    }
                    string file = Path.GetFullPath(Path.Combine(folder, entry.Value.GetString()!));
                    if (!File.Exists(file))
                    {
                        problems.Add($"HD pack: {manifest}: \"{entry.Name}\": {file} not found; ignored");
                        continue;
                    }
                    // This indexer overwrites, unlike TryAdd, so a manifest entry beats an image
                    // found by path. A repeated manifest name keeps its last entry.
                    files[Key(entry.Name)] = file;
                }
            }
        }
        catch (Exception error) when (error is JsonException or IOException or UnauthorizedAccessException)
        {
            problems.Add($"HD pack: {manifest}: {error.Message}; manifest ignored");
        }
    }

    public bool Has(string assetName) => _files.ContainsKey(Key(assetName));

    /// <summary>The replacement for an asset, decoded once and cached; null when
    /// the pack has none or its file will not read (announced once, never fatal).</summary>
    public RgbaImage? Find(string assetName)
    {
        string key = Key(assetName);
        // The caller's asset name is passed on only for the problem message.
        return _files.TryGetValue(key, out string? path) ? Load(key, path, assetName) : null;
    }

    public static HdPack Empty { get; } = new(null, new Dictionary<string, string>(StringComparer.Ordinal), []);

    /// <summary>Every replacement decoded up front, in parallel; every lookup
    /// after it answers from the cache.</summary>
    public Task PreloadAsync() => Task.Run(() =>
        Parallel.ForEach(_files.OrderBy(f => f.Key, StringComparer.Ordinal), f => Load(f.Key, f.Value, f.Key)));

    private RgbaImage? Load(string key, string path, string assetName)
    {
        lock (_gate)
            if (_loaded.TryGetValue(key, out RgbaImage? cached))
                return cached;
        // The decode runs OUTSIDE the gate so the parallel preload overlaps;
        // the second check keeps the first result.
        string? problem = null;
        RgbaImage? loaded;
        try
        {
            loaded = PngCodec.Read(path);
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            problem = $"HD pack: {path}: {error.Message}; {assetName} keeps its original pixels";
            loaded = null;
        }
        lock (_gate)
        {
            // The losing thread's result and problem are dropped, so each key gets one image and
            // at most one message.
            if (_loaded.TryGetValue(key, out RgbaImage? raced))
                return raced;                      // another thread loaded it first
            if (problem is not null) _problems.Add(problem);
            // A failed decode is cached as null, so a broken file is reported once and never
            // retried.
            _loaded[key] = loaded;
            return loaded;
        }
    }

    private readonly Dictionary<string, string> _files;
    private readonly Dictionary<string, RgbaImage?> _loaded = new(StringComparer.Ordinal);
    private readonly List<string> _problems;
    private readonly Lock _gate = new();
}
