using Jalleren.Audio;
using Jalleren.Audio.Packs;
using Jalleren.Audio.Mt32;
using Jalleren.Content;
using Jalleren.Launcher;
using Jalleren.Platform;
using Jalleren.Platform.Reporting;
using Jalleren.Presentation;
using Jalleren.Rendering;

namespace Jalleren.Host.Sdl;

/// <summary>
/// Asks how the game should start, before the game itself boots: opens a window sized to
/// the screen, runs the launcher on it, and writes the player's changes to the settings file.
/// Every screen of the launcher is drawn onto that one window (see SdlLauncherSurface).
/// </summary>
internal static class LauncherHost
{
    /// <summary>The guide to making packs, opened in the browser.</summary>
    private const string PackGuide = "https://code.example/jalleren-restoration/blob/master/docs/PACKS.md";

    private const string ReleasesPage = "https://code.example/jalleren-restoration/releases";

    /// <summary>
    /// Largest first. SizeFor takes the first that fits, and the last one is both the minimum and
    /// the fallback.
    /// </summary>
    internal static readonly (int Width, int Height)[] Sizes = [(1280, 720), (1080, 608), (960, 540)];

    /// <summary>Opens the launcher's window at the largest of <see cref="Sizes"/> that fits the main screen, with the smallest as its minimum.</summary>
    public static SdlHost Open(string title, bool gpu = false)
    {
        // A size fits with 10% width and 15% height to spare. On a 1366 × 768 screen, 1280 × 720
        // would need 1408 × 828, so 1080 × 608 is chosen (1188 × 699.2).
        var (width, height) = SizeFor(SdlHost.MainScreen());
        var host = new SdlHost(title, width, height, frameless: true, gpu: gpu);
        host.MinimumSize(Sizes[^1].Width, Sizes[^1].Height);
        host.Clear();
        return host;
    }

    /// <summary>
    /// Reopens as the largest of <see cref="Sizes"/> the monitor the window is actually on
    /// can show (its usable area, so the title bar and border stay on screen): the picture is
    /// the game's point, and the small window is only for a screen that can't show that much.
    /// Where the screen can't be asked, it is the largest.
    /// </summary>
    public static void Fit(SdlHost host)
    {
        var (width, height) = SizeFor(host.UsableScreen());
        host.Reopen(width, height, fullscreen: false, frameless: true, gpu: host.Gpu);
        host.MinimumSize(Sizes[^1].Width, Sizes[^1].Height);
    }

    /// <summary>The largest that fits <paramref name="screen"/> with room to spare, the smallest when none does, and the largest when the screen is unknown.</summary>
    private static (int Width, int Height) SizeFor((int Width, int Height)? screen)
        => Sizes.FirstOrDefault(s => !screen.HasValue
                                     || (s.Width * 1.10 <= screen.Value.Width && s.Height * 1.15 <= screen.Value.Height),
                                Sizes[^1]);

    /// <summary>
    /// Blocks until the player chooses: returns the settings to start the game with, the
    /// launcher's changes already written back to the settings file, or null when the player
    /// leaves. <paramref name="saved"/> tells whether the launcher made any changes.
    /// </summary>
    public static GameSettings? Run(SdlHost host, LauncherReason reason, string? problem,
                                    GameSettings settings, CommandLineOptions cli, string? settingsPath,
                                    string version, ReportService reports, out bool saved)
    {
        // The command line wins over the settings file. With neither, the game gets no arguments.
        IReadOnlyList<string> gameCommandLine =
            cli.GameCommandLine ?? settings.CommandLine ?? new List<string>();
        using var sound = new SoundTest(gameCommandLine, SdlLauncherSurface.Wake);

        // A folder counts as holding the game when GameFolderIn finds one from it.
        var given = GivenGameFolder(cli, Environment.GetEnvironmentVariable,
            folder => GameFolderSearch.GameFolderIn(folder, GameFiles.IsGameFolder) != null);

        var context = new LauncherContext(
            settings, given.Arguments, version, reason, problem,
            folder => GameFolderSearch.GameFolderIn(folder, GameFiles.IsGameFolder),
            FoundGameFolders,
            DescribeRoms, sound, ReleaseNotes(),
            url =>
            {
                SdlNative.SDL_OpenURL(url);
            },
            ReleasesPage + "/tag/v" + version, PackFolders, DescribePack, PackGuide,
            given.Folder, chosen => SoundFontLocator.Find(null, null, chosen, AppContext.BaseDirectory, _ => { }),
            () => ReportProblem(reports, settings, cli, settingsPath),
            new FilterPreviews());

        LauncherResult result;
        using (var surface = new SdlLauncherSurface(host))
        {
            result = new Launcher.Launcher().Run(context, surface);
            if (result.Choice == LauncherChoice.Play) surface.ToGame();
            else surface.Leave();
        }
        // The game sets its own minimum once it knows what window it is sizing for.
        host.MinimumSize(1, 1);

        // Saved whether the player starts or leaves, so changes made before leaving are kept.
        Save(settingsPath, result);
        // Tells whether changes were made, whatever Save managed to write.
        saved = result.Changes.Count > 0;
        return result.Choice == LauncherChoice.Play ? result.Settings : null;
    }

    /// <summary>Writes a problem report from the launcher and says in one line where it went.</summary>
    private static string ReportProblem(ReportService reports, GameSettings settings,
                                        CommandLineOptions cli, string? settingsPath)
    {
        // The report keeps its settings file when the path is null or the file is not there.
        reports.SettingsFile = settingsPath is { } file && File.Exists(file) ? file : reports.SettingsFile;
        var folder = GameFolderSearch.GameFolderIn(cli.GameFolder ?? settings.GameFolder, GameFiles.IsGameFolder);
        if (folder != null)
        {
            reports.GameFolder = folder;
            // The saves folders in order: the one asked for, the game's default, the user's. Nulls
            // are dropped by OfType.
            reports.SavesFolders.Clear();
            reports.SavesFolders.AddRange(new[] { cli.SavesFolder ?? settings.SavesFolder,
                                                  JallerenGame.DefaultSaveDirectory(folder),
                                                  SaveLocation.UserFolder() }.OfType<string>());
        }
        var lines = ReportHost.Manual(reports, "launcher", null, 3);
        lines.ToList().ForEach(Console.WriteLine);
        // A first line that begins "Report saved" is success. Otherwise every line is joined into
        // one.
        return lines.Count > 0 && lines[0].StartsWith("Report saved", StringComparison.Ordinal)
            ? lines[0] + " The folder and the report form are open; attach the zip to the form. Nothing was sent."
            : string.Join(' ', lines);
    }

    /// <summary>The game folder given on the command line, else by JALLEREN_DIR, with the overrides; when the given folder holds no game, the gameFolder override is dropped.</summary>
    internal static (string? Folder, IReadOnlyDictionary<string, string> Arguments) GivenGameFolder(
        CommandLineOptions cli, Func<string, string?> environment, Func<string, bool> holdsGame)
    {
        var arguments = new Dictionary<string, string>(cli.Overrides(environment), StringComparer.Ordinal);
        // A blank or whitespace-only folder counts as none, both on the command line and in
        // JALLEREN_DIR.
        var folder = string.IsNullOrWhiteSpace(cli.GameFolder)
            ? environment("JALLEREN_DIR") is { } asked && !string.IsNullOrWhiteSpace(asked) ? asked : null
            : cli.GameFolder;
        // Without any folder given, the gameFolder override is kept.
        if (folder is not null && !holdsGame(folder)) arguments.Remove("gameFolder");
        return (folder, arguments);
    }

    private static void Save(string? settingsPath, LauncherResult result)
    {
        // With no changes nothing is written, not even the template.
        if (result.Changes.Count == 0) return;
        if (settingsPath is null)
        {
            Console.Error.WriteLine("Settings: no settings file could be written; the changes last until the program ends.");
            return;
        }
        // There has to be a file before the changes can be set in it.
        if (!File.Exists(settingsPath) && !SettingsFile.TryWriteTemplate(settingsPath, out var made))
        {
            Console.Error.WriteLine("Settings: " + made);
            return;
        }
        var wrote = SettingsFileEdits.TrySet(settingsPath, result.Changes, out var report);
        (wrote ? Console.Out : Console.Error).WriteLine("Settings: " + report);
    }

    /// <summary>
    /// The game folders found from where the program stands, each with where it was found,
    /// each folder once.
    /// </summary>
    private static IReadOnlyList<(string Folder, string Source)> FoundGameFolders()
    {
        var found = new List<(string, string)>();

        // The same folder written differently, e.g. "C:\Games\DL\" and "c:\games\dl", is listed
        // once, with the source of its first find.
        found.AddRange(GameFolderSearch.Candidates(AppContext.BaseDirectory)
            .Select(c => (Folder: GameFolderSearch.GameFolderIn(c.Folder, GameFiles.IsGameFolder), Source: c.FoundBy))
            .Where(c => c.Folder is not null)
            .Select(c => (c.Folder!, c.Source))
            .DistinctBy(c => Path.GetFullPath(c.Item1).TrimEnd('\\', '/'), StringComparer.OrdinalIgnoreCase));

        return found;
    }

    /// <summary>Which Roland ROMs lie in the folder the chosen sound setting points at, so the launcher can say when they are missing.</summary>
    private static RomStatus DescribeRoms(string chosen)
    {
        var folder = SoundSelection.RomFolder(chosen);
        var mt32 = Mt32Roms.Find(folder, RolandModule.Mt32, out _) != null;
        var cm32l = Mt32Roms.Find(folder, RolandModule.Cm32l, out _) != null;
        return new RomStatus(folder, mt32, cm32l);
    }

    /// <summary>
    /// The pack folders there are to pick from: every folder in a "packs" folder beside the
    /// program, in the game's folder and beside the game's folder, each once.
    /// </summary>
    internal static IReadOnlyList<string> PackFolders(string? gameFolder)
    {
        // Roots in this order: beside the program, in the game's folder, beside the game's folder.
        var roots = new List<string> { Path.Combine(AppContext.BaseDirectory, "packs") };
        if (gameFolder != null)
        {
            roots.Add(Path.Combine(gameFolder, "packs"));
            // The trailing separator is trimmed so that "D:\DL\" gives the parent "D:\" rather
            // than "D:\DL".
            var parent = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(gameFolder));
            if (parent != null) roots.Add(Path.Combine(parent, "packs"));
        }

        var found = new List<string>();
        foreach (var root in roots.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            // Each root's folders are sorted on their own. A root that is missing or can't be read
            // adds nothing.
            try { if (Directory.Exists(root)) found.AddRange(Directory.EnumerateDirectories(root).Order(StringComparer.OrdinalIgnoreCase)); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
        var ordered = new List<string>();
        ordered.AddRange(found.Distinct(StringComparer.OrdinalIgnoreCase));
        return ordered;
    }

    /// <summary>
    /// What a pack holds, for the launcher's gallery: how many pictures and sounds it has, and
    /// its first problem — one naming a .json file first, else the first sound problem that
    /// is not about the SoundFont.
    /// </summary>
    internal static PackStatus DescribePack(string folder)
    {
        var pictures = HdPack.Load(folder);
        var sounds = AudioPack.Load(folder, null, null);
        // A .json problem comes first, from sounds before pictures. Picture problems without
        // ".json" are never reported, and with no problem the result is null.
        var problem = sounds.Problems.Concat(pictures.Problems).FirstOrDefault(p => p.Contains(".json", StringComparison.Ordinal))
            ?? sounds.Problems.FirstOrDefault(p => !p.Contains("SoundFont", StringComparison.Ordinal));
        return new PackStatus(pictures.Count, sounds.Count, problem);
    }

    /// <summary>The release notes that lie beside the program; "" when there are none or they can't be read.</summary>
    private static string ReleaseNotes()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "RELEASE_NOTES.md");
        try { return File.Exists(path) ? File.ReadAllText(path) : ""; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return ""; }
    }
}
