/*
 * Checks how the game folder is found: among the candidates near the program, in a Steam library
 * named by libraryfolders.vdf and in a Heroic install record. It also checks where saves go and
 * how local paths are resolved. HoldsGame tests only that DARKLAND.EXE exists, so the bytes
 * MakeGame writes do not matter to it. Find returns the first folder that passes, with a label
 * saying where it was found.
 */
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class FoldersTests
{
    private static bool HoldsGame(string folder) => File.Exists(Path.Combine(folder, "DARKLAND.EXE"));

    private static void MakeGame(string folder)
    {
        Directory.CreateDirectory(folder);
        File.WriteAllBytes(Path.Combine(folder, "DARKLAND.EXE"), [0x4D, 0x5A]);
    }

    [Fact]
    public void GameInALowerCaseFolderBesideTheProgramIsFound()
    {
        using var temp = new TempFolder();
        Directory.CreateDirectory(temp.Combine("app"));
        // The game folder is lower case and sits beside "app", and Find still reaches it.
        MakeGame(temp.Combine("darkland"));

        var found = GameFolderSearch.Find(GameFolderSearch.Candidates(temp.Combine("app")), HoldsGame);

        Assert.Equal((temp.Combine("darkland"), "the folder above the program"), found);
    }

    [Fact]
    public void LinuxScanFindsTheGameInASteamLibraryTheVdfLists()
    {
        using var temp = new TempFolder();
        string home = temp.Combine("home"), library = temp.Combine("disk", "lib");
        Directory.CreateDirectory(Path.Combine(home, ".steam", "steam", "steamapps"));
        // The vdf's "path" entry points outside the home folder, and the game is looked for under
        // its steamapps/common folder.
        File.WriteAllText(Path.Combine(home, ".steam", "steam", "steamapps", "libraryfolders.vdf"),
            $"\"0\" {{ \"path\"  \"{library}\" }}");
        MakeGame(Path.Combine(library, "steamapps", "common", "Jalleren", "DARKLAND"));

        var found = GameFolderSearch.Find(GameFolderSearch.LinuxCandidates(home, _ => null, []), HoldsGame);

        Assert.Equal((Path.Combine(library, "steamapps", "common", "Jalleren", "DARKLAND"), "Steam's library"), found);
    }

    /// <summary>
    /// The record may be an object with an "installed" array or a bare array. Entries with another
    /// app name or an empty path are skipped. A non-array "installed" or text that is not JSON
    /// gives null.
    /// </summary>
    [Theory]
    [InlineData("""{ "installed": [ { "appName": "1207658972", "install_path": "" }, { "appName": "1207658972", "install_path": "/g/dl" } ] }""", "/g/dl")]
    [InlineData("""[ { "appName": "1", "install_path": "/other" }, { "appName": "1207658972", "install_path": "/g" } ]""", "/g")]
    [InlineData("""{ "installed": 3 }""", null)]
    [InlineData("""not json""", null)]
    public void HeroicRecordGivesTheGamesFirstNonEmptyPath(string json, string? expected)
        => Assert.Equal(expected, GameFolderSearch.HeroicInstallPath(json, GameFolderSearch.GogId));

    /// <summary>
    /// In the C# source "\\\\" is two backslashes in the text, which come back as one; the entry
    /// with an empty path is dropped.
    /// </summary>
    [Fact]
    public void SteamLibrariesUndoDoubledBackslashes()
        => Assert.Equal([@"D:\Games", "/mnt/s"],
            GameFolderSearch.SteamLibraries("\"path\"\t\t\"D:\\\\Games\"\n\"path\" \"\"\n\"path\" \"/mnt/s\""));

    /// <summary>
    /// The flag is true only when saves fall back to the user folder; a named folder wins even when
    /// nothing is writable.
    /// </summary>
    [Fact]
    public void SavesGoToTheGameUnlessItCannotBeWrittenOrAFolderWasNamed()
    {
        using var temp = new TempFolder();
        string game = temp.Combine("game", "SAVES"), user = temp.Combine("user");

        Assert.Equal(new SaveLocationChoice(game, false), SaveLocation.Choose(null, game, user, SaveLocation.CanWrite));
        Assert.Equal(new SaveLocationChoice(user, true), SaveLocation.Choose(null, game, user, _ => false));
        Assert.Equal(new SaveLocationChoice("/named", false), SaveLocation.Choose("/named", game, user, _ => false));
        // The temporary folder stays empty, so neither choosing nor the CanWrite check creates any
        // folder or file.
        Assert.Empty(Directory.EnumerateFileSystemEntries(temp.Path));
    }

    [Fact]
    public void LocalPathFromTheEnvironmentIsTakenAsGiven()
    {
        const string variable = "JALLEREN_TEST_LOCAL_PATH";
        // The variable is saved here and restored in finally, so the change cannot reach other
        // tests.
        string? before = Environment.GetEnvironmentVariable(variable);
        try
        {
            Environment.SetEnvironmentVariable(variable, "relative/game");
            Assert.Equal("relative/game", LocalPaths.Get("game", variable));
        }
        finally { Environment.SetEnvironmentVariable(variable, before); }
    }

    /// <summary>
    /// A relative path resolves against root when it is given, and otherwise against the
    /// repository's parent, with the trailing slash ignored. An absolute path comes back unchanged.
    /// </summary>
    [Theory]
    [InlineData("game", "/src/jalleren/", null, "/src/game")]
    [InlineData("game", "/src/jalleren", "/root", "/root/game")]
    [InlineData("/abs/game", "/src/jalleren", "/root", "/abs/game")]
    public void RelativeLocalPathsResolveAgainstTheRootOrTheRepositorysParent(string path, string repository, string? root, string expected)
        => Assert.Equal(expected, LocalPaths.Resolve(path, repository, root));
}
