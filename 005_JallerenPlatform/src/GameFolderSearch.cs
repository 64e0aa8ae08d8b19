using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.Versioning;
using System.Text.Json;
using System.Text.RegularExpressions;
using Microsoft.Win32;

namespace Jalleren.Platform;

//
// Finding the game's folder without asking the user: the scan looks in the
// folder the program is in, in its parent, in what GOG's and Steam's records
// and Windows' installed programs say, in Steam libraries, in what Heroic
// recorded, in Wine prefixes and in the usual folders.
//
// A folder or record that cannot be read is skipped, and the scan goes on
// with the rest.
//
public static partial class GameFolderSearch
{
    /// <summary>
    /// GogId names GOG's registry keys and is the appName matched in Heroic's record.
    /// </summary>
    public const string GogId = "1207658972";
    public const string SteamAppId = "327930";

    // The game's folder at a candidate: the folder itself, or a DARKLAND folder
    // inside it -- nested one deep, the way GOG installs the game.
    public static string? GameFolderIn(string folder, Func<string, bool> isGameFolder)
    {
        // A blank candidate is dropped before isGameFolder sees it.
        if (string.IsNullOrWhiteSpace(folder))
            return null;
        // The candidate itself wins over a DARKLAND folder inside it.
        if (isGameFolder(folder))
            return folder;
        // The exact upper-case name is tried before the listing, which is all a case-insensitive
        // filesystem needs.
        string nested = Path.Combine(folder, "DARKLAND");
        if (isGameFolder(nested))
            return nested;

        // A DARKLAND folder in any letter case, for case-sensitive filesystems.
        if (Directory.Exists(folder))
            foreach (string item in Directory.EnumerateDirectories(folder))
                if (string.Equals(Path.GetFileName(item), "DARKLAND", StringComparison.OrdinalIgnoreCase)
                    && isGameFolder(item))
                    return item;

        return null;
    }

    // The first candidate that holds the game, with how it was found; none
    // where no candidate does.
    public static (string Folder, string FoundBy)? Find(
        IEnumerable<(string Folder, string FoundBy)> candidates, Func<string, bool> isGameFolder)
    {
        // Candidates are produced lazily, so the scan reads registries, files and drives only up
        // to the first hit. A found folder ends the scan before later sources are touched.
        foreach ((string folder, string foundBy) in candidates)
        {
            try
            {
                // An IOException, UnauthorizedAccessException or ArgumentException, such as one
                // from a malformed path in a record, skips this candidate alone.
                string? found = GameFolderIn(folder, isGameFolder);
                if (found is not null)
                    return (found, foundBy);
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException)
            {
                // A folder that cannot be reached: the scan goes on.
            }
        }

        return null;
    }

    // The folders the game may be in, in the order a scan looks at them: the
    // program's own folder and its parent, then what the operating system's
    // records say, then the usual folders.
    public static IEnumerable<(string Folder, string FoundBy)> Candidates(string programFolder)
    {
        // This is always the first candidate, so a copy beside the program wins over any installed
        // one.
        yield return (programFolder, "the program's folder");

        // The path is trimmed first because a trailing separator makes GetParent return the folder
        // itself: "/opt/dl/" would give "/opt/dl", while "/opt/dl" gives "/opt". A root has no
        // parent and adds nothing here.
        DirectoryInfo? parent = Directory.GetParent(Path.TrimEndingDirectorySeparator(programFolder));
        if (parent is not null)
            yield return (parent.FullName, "the folder above the program");

        // Every system but Linux, Windows included, also gets UsualFolders after these sources.
        if (OperatingSystem.IsWindows())
        {
            foreach (string registered in GogFolders())
                yield return (registered, "GOG's registration");
            foreach (string library in SteamFolders())
                yield return (library, "Steam's library");
            foreach (string installed in InstalledProgramFolders())
                yield return (installed, "Windows' installed programs");
        }

        if (OperatingSystem.IsLinux())
        {
            foreach (var linux in LinuxCandidates(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                                                  Environment.GetEnvironmentVariable))
                yield return linux;
        }
        else
        {
            foreach (string datapath in UsualFolders())
                yield return (datapath, "a usual folder");
        }
    }

    // GOG's registry keys for the game: the folder it was installed in.
    private static IEnumerable<string> GogFolders()
    {
        // This check lets the platform analyzer accept the Registry calls; off Windows the
        // sequence is empty.
        if (!OperatingSystem.IsWindows())
            yield break;

        // The "path" value, under the key as a 32-bit and as a 64-bit install
        // registered it.
        foreach (string key in new[] { "SOFTWARE\\WOW6432Node\\GOG.com\\Games\\" + GogId,
                                       "SOFTWARE\\GOG.com\\Games\\" + GogId })
        {
            // Both registry views may hold the key, so the same folder can come twice; Find stops
            // at the first anyway.
            string? path = Value(Registry.LocalMachine, key, "path");
            if (path is not null)
                yield return path;
        }
    }

    // Steam's key, the folder it is installed in, and every library its
    // libraryfolders file lists, which the user may keep on a drive of their own.
    private static IEnumerable<string> SteamFolders()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        // The user's SteamPath is preferred; the machine-wide InstallPath is read only when that
        // is missing or empty.
        string? steam = Value(Registry.CurrentUser, "Software\\Valve\\Steam", "SteamPath")
                        ?? Value(Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Valve\\Steam", "InstallPath");
        if (steam is null)
            yield break;

        // Steam's own folder is a library too and comes first.
        var libraries = new List<string> { steam };
        string vdf = Path.Combine(steam, "steamapps", "libraryfolders.vdf");
        if (TryRead(vdf) is { } text)
            libraries.AddRange(SteamLibraries(text));

        // The libraryfolders file may list Steam's own folder again.
        foreach (string library in libraries.Distinct(StringComparer.OrdinalIgnoreCase))
            yield return Path.Combine(library, "steamapps", "common", "Jalleren");
    }

    // The "path" entries of a Steam libraryfolders file, with the file's
    // doubled backslashes undone.
    public static IEnumerable<string> SteamLibraries(string vdf) =>
        SteamPath().Matches(vdf).Select(m => m.Groups[1].Value.Replace("\\\\", "\\"));

    /// <summary>
    /// A file line "path"  "D:\\Games" gives D:\Games. The key and value need whitespace between
    /// them, an empty value never matches, and a value stops at its first quote.
    /// </summary>
    [GeneratedRegex("\"path\"\\s+\"([^\"]+)\"")]
    private static partial Regex SteamPath();

    // The lists of installed programs Windows keeps: the machine's 32-bit and
    // 64-bit ones and the user's. Each entry whose name holds "Jalleren"
    // gives the folder it was installed in ("InstallLocation").
    private static IEnumerable<string> InstalledProgramFolders()
    {
        if (!OperatingSystem.IsWindows())
            yield break;

        (RegistryKey Hive, string Path)[] keys =
        {
            (Registry.LocalMachine, "SOFTWARE\\WOW6432Node\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            (Registry.LocalMachine, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
            (Registry.CurrentUser, "SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Uninstall"),
        };
        // The keys opened with using are closed when the loop ends, and also when Find stops
        // early, since leaving a foreach disposes the iterator.
        foreach ((RegistryKey hive, string key) in keys)
        {
            using RegistryKey? uninstall = hive.OpenSubKey(key);
            if (uninstall is null)
                continue;
            foreach (string entry in uninstall.GetSubKeyNames())
            {
                using RegistryKey? program = uninstall.OpenSubKey(entry);
                // A subkey removed since the listing opens as null and, like an entry with no
                // string DisplayName, is passed over.
                if (program?.GetValue("DisplayName") is not string name
                    || !name.Contains("Jalleren", StringComparison.OrdinalIgnoreCase))
                    continue;
                if (program.GetValue("InstallLocation") is string install && install.Length > 0)
                    yield return install;
            }
        }
    }

    // The folders the game is usually found in, whichever drive: GOG's and Steam's
    // own usual places are the first three of them.
    private static IEnumerable<string> UsualFolders()
    {
        // These come first, so a standard install is found before any drive is listed.
        yield return "C:\\GOG Games\\Jalleren";
        yield return "C:\\Program Files (x86)\\GOG Galaxy\\Games\\Jalleren";
        yield return "C:\\Program Files (x86)\\Steam\\steamapps\\common\\Jalleren";

        DriveInfo[] drives;
        try { drives = DriveInfo.GetDrives(); }
        catch (IOException) { yield break; }

        // Fixed drives only: network shares and removable media are left out.
        foreach (string root in drives.Where(d => d.DriveType == DriveType.Fixed)
                                      .Select(d => d.RootDirectory.FullName))
        {
            // GameFolderIn also looks one level down, so the D:\Jalleren candidate covers
            // D:\Jalleren\DARKLAND too.
            yield return Path.Combine(root, "DARKLAND");
            yield return Path.Combine(root, "Jalleren");
            yield return Path.Combine(root, "Games", "Jalleren");
            yield return Path.Combine(root, "GOG Games", "Jalleren");
        }
    }

    // A registry string value, or none where it is absent, empty or unreadable.
    [SupportedOSPlatform("windows")]
    private static string? Value(RegistryKey root, string key, string name)
    {
        try
        {
            using RegistryKey? subkey = root.OpenSubKey(key);
            // A value of another kind, such as a number, counts as absent.
            return subkey?.GetValue(name) is string value && value.Length > 0 ? value : null;
        }
        catch (Exception ex) when (ex is System.Security.SecurityException
                                     or UnauthorizedAccessException or IOException)
        {
            return null;
        }
    }

    // The folders a Linux machine may keep the game in, in the order they are
    // looked at: Steam's libraries, Heroic's record, launchers' folders, Wine
    // prefixes and the usual folders.
    public static IEnumerable<(string Folder, string FoundBy)> LinuxCandidates(
        string home, Func<string, string?> environment, IReadOnlyList<string>? mountRoots = null)
    {
        // The folders other drives are mounted under.
        mountRoots ??= ["/run/media", "/media", "/mnt"];

        // Both variables fall back to the XDG Base Directory defaults; a blank variable counts as
        // unset.
        string data = Given(environment("XDG_DATA_HOME")) ?? Path.Combine(home, ".local", "share");
        string config = Given(environment("XDG_CONFIG_HOME")) ?? Path.Combine(home, ".config");
        string flatpak = Path.Combine(home, ".var", "app");

        // Where Steam keeps its files: its own folder, the symlinks to it, and
        // its flatpak and snap builds' folders.
        string[] steam =
        {
            Path.Combine(home, ".steam", "steam"),
            Path.Combine(home, ".steam", "root"),
            Path.Combine(data, "Steam"),
            Path.Combine(flatpak, "com.valvesoftware.Steam", ".local", "share", "Steam"),
            Path.Combine(flatpak, "com.valvesoftware.Steam", "data", "Steam"),
            Path.Combine(home, "snap", "steam", "common", ".local", "share", "Steam"),
        };

        // Every mount folder and each folder one level below it also becomes a library, whether or
        // not Steam is there. For example, /media/disk and /media/disk/data both give a
        // steamapps/common/Jalleren candidate.
        var libraries = new List<string>();
        foreach (string s in steam.Where(Directory.Exists))
        {
            // This folder is added even when no libraryfolders file can be read.
            libraries.Add(s);
            // The library list, in either place Steam keeps it
            foreach (string file in new[] { Path.Combine(s, "steamapps", "libraryfolders.vdf"),
                                            Path.Combine(s, "config", "libraryfolders.vdf") })
                if (TryRead(file) is { } text)
                    libraries.AddRange(SteamLibraries(text));
        }

        // Libraries on a mounted drive, at its top or one level below
        foreach (string mounts in mountRoots)
            libraries.AddRange(SubFolders(mounts).SelectMany(m => SubFolders(m).Prepend(m)));

        // Strings are compared exactly, letter case included, as Linux paths are. The list is kept
        // so that the compatdata pass below reads the same libraries.
        var libraryList = libraries.Distinct().ToList();
        // Everything above this line runs when the first Linux candidate is asked for.
        foreach (string library in libraryList)
            yield return (Path.Combine(library, "steamapps", "common", "Jalleren"),
                          "Steam's library");

        // Heroic's record of the GOG games it installed, also in its flatpak build
        string[] heroics =
        {
            Path.Combine(config, "heroic", "gog_store", "installed.json"),
            Path.Combine(flatpak, "com.heroicgameslauncher.hgl", "config", "heroic", "gog_store", "installed.json"),
        };
        // Both files are read and each may give a candidate. A file that is missing, unreadable or
        // has no path for GogId gives none.
        foreach (string file in heroics)
            if (TryRead(file) is { } text && HeroicInstallPath(text, GogId) is { } folder)
                yield return (folder, "Heroic's installed games");

        // The folders GOG, Heroic and Lutris installs usually go to
        foreach (string usual in new[] { Path.Combine(home, "GOG Games", "Jalleren"),
                                         Path.Combine(home, "Games", "Jalleren"),
                                         Path.Combine(home, "Games", "GOG", "Jalleren"),
                                         Path.Combine(home, "Games", "Heroic", "Jalleren") })
            yield return (usual, "a GOG / Heroic / Lutris folder");

        // Wine prefixes: the one WINEPREFIX names, the default one, those under
        // the launchers' folders and Steam's compatdata prefixes
        var prefixes = new List<string>();
        // A WINEPREFIX that is not blank is looked at first.
        if (Given(environment("WINEPREFIX")) is { } boundPrefix)
            prefixes.Add(boundPrefix);
        prefixes.Add(Path.Combine(home, ".wine"));
        string[] holders = { Path.Combine(home, "Games"),
                             Path.Combine(home, "Games", "Heroic", "Prefixes"),
                             Path.Combine(home, "Games", "Heroic", "Prefixes", "default"),
                             Path.Combine(data, "bottles", "bottles"),
                             Path.Combine(flatpak, "com.usebottles.bottles", "data", "bottles", "bottles") };
        // Every subfolder of these holders is taken as a prefix; those without drive_c are skipped
        // below.
        foreach (string holder in holders)
            prefixes.AddRange(SubFolders(holder));
        // Every app's compatdata prefix is tried, each through its pfx folder.
        foreach (string compat in libraryList)
            prefixes.AddRange(SubFolders(Path.Combine(compat, "steamapps", "compatdata"))
                              .Select(p => Path.Combine(p, "pfx")));

        // Identical strings come once, so a WINEPREFIX spelled exactly as the default ~/.wine is
        // not scanned twice.
        foreach (string prefix in prefixes.Distinct())
        {
            string driveC = Path.Combine(prefix, "drive_c");
            if (!Directory.Exists(driveC))
                continue;
            // The entries use '/', which is the separator on Linux; Replace keeps them right
            // wherever the separator differs.
            foreach (string installed in WineInstallFolders)
                yield return (Path.Combine(driveC, installed.Replace('/', Path.DirectorySeparatorChar)),
                              $"a Wine prefix ({prefix})");
        }

        // The usual folders in the home folder and in /opt
        foreach (string usual in new[] { Path.Combine(home, "Jalleren"),
                                         Path.Combine(home, "DARKLAND"),
                                         Path.Combine(home, "Games", "DARKLAND"),
                                         Path.Combine(home, "games", "Jalleren"),
                                         Path.Combine(home, "games", "DARKLAND"),
                                         "/opt/Jalleren",
                                         "/opt/jalleren" })
            yield return (usual, "a usual folder");

        // The usual folders on a mounted drive, at its top or one level below
        foreach (string mounts in mountRoots)
            foreach (string where in SubFolders(mounts).SelectMany(m => SubFolders(m).Prepend(m)))
                foreach (string usual in new[] { "Jalleren", "DARKLAND", "Games/Jalleren", "GOG Games/Jalleren" })
                    yield return (Path.Combine(where, usual.Replace('/', Path.DirectorySeparatorChar)), "a usual folder");
    }

    // The usual install folders below a Wine prefix's drive C
    private static readonly string[] WineInstallFolders =
    {
        "GOG Games/Jalleren",
        "Program Files (x86)/GOG Galaxy/Games/Jalleren",
        "Program Files/GOG Galaxy/Games/Jalleren",
        "Program Files (x86)/Steam/steamapps/common/Jalleren",
        "Games/Jalleren",
        "DARKLAND",
        "Jalleren"
    };

    // The install path Heroic recorded for one game in its installed.json
    public static string? HeroicInstallPath(string json, string gogId)
    {
        // A file that does not parse holds no answer
        try
        {
            using JsonDocument document = JsonDocument.Parse(json);
            JsonElement root = document.RootElement;
            // Both an object holding an "installed" array and a bare array are accepted; anything
            // else gives none.
            JsonElement installed =
                (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("installed", out JsonElement list))
                    ? list : root;
            if (installed.ValueKind != JsonValueKind.Array)
                return null;

            foreach (JsonElement item in installed.EnumerateArray())
            {
                if (item.ValueKind != JsonValueKind.Object)
                    continue;
                // The first entry for gogId that has a non-empty install_path wins; an entry with
                // an empty one is passed over.
                if (!item.TryGetProperty("appName", out JsonElement name) || name.GetString() != gogId)
                    continue;
                if (item.TryGetProperty("install_path", out JsonElement path)
                    && path.GetString() is { Length: > 0 } where)
                    return where;
            }
        }
        catch (JsonException) { }

        return null;
    }

    // The non-empty value of an environment variable, or none
    private static string? Given(string? value) =>
        string.IsNullOrWhiteSpace(value) ? null : value;

    // A file's text, or none where it does not exist or cannot be read
    private static string? TryRead(string file)
    {
        // A file removed between the check and the read raises FileNotFoundException, an
        // IOException, and gives none.
        try { return File.Exists(file) ? File.ReadAllText(file) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    // The folders a folder holds, or none where it will not open
    private static IEnumerable<string> SubFolders(string folder)
    {
        // GetDirectories reads the whole list inside the try, so an error while listing is caught
        // here rather than where the result is used.
        try { return Directory.Exists(folder) ? Directory.GetDirectories(folder) : Array.Empty<string>(); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return Array.Empty<string>(); }
    }
}
