using Jalleren.Platform;
using Jalleren.Presentation;
using Jalleren.Tests.Content;
using static Jalleren.Tests.Content.ContentFiles;

namespace Jalleren.Tests.Presentation;

public class StartUpTests
{
    [Fact]
    public void TheBannerAndTheMemoryFiguresShowOnTheTextConsoleBeforeTheDataFilesAreChecked()
    {
        using var game = new ContentFiles().StartUpFiles();
        var host = new TestHost().Press(Keys.Enter);
        new JallerenGame(host, game.Files()) { CommandLine = ["-o"], PlayOpening = false }.Run();

        Assert.Equal(("Jalleren", false), (host.TextRow(1), host.Closed));
        // No DARKLAND.EXE: the need is 308,912 bytes and the no-sound driver's 944.
        Assert.Equal(["Need 309856 (302 KB)", "Have 648192", "Left -338336"], [host.TextRow(14), host.TextRow(15), host.TextRow(16)]);
        // Then the graphics console says the list file is missing, in its ink, and the game ends.
        Assert.Contains((byte)7, host.Shown.Pixels.AsSpan(0, 320 * 8).ToArray());
    }

    [Theory]
    [InlineData(new[] { "X" }, null, "Unknown argument: X")]
    [InlineData(new[] { "-z" }, null, "Unknown argument: -Z")]
    [InlineData(new[] { "-ap" }, null, "Sound driver not found: -AP")]
    [InlineData(new string[0], "misc.exe", "2 - Filename not found")]
    [InlineData(new string[0], "banner.dat", "banner.dat: No such file or directory")]
    public void ABadStartIsPrintedOnTheTextConsoleAndEndsTheProgram(string[] commandLine, string? missing, string printed)
    {
        using var game = new ContentFiles().StartUpFiles();
        if (missing is not null) File.Delete(Path.Combine(game.Folder, missing));
        var host = new TestHost().Press(Keys.Enter);
        new JallerenGame(host, game.Files()) { CommandLine = commandLine }.Run();

        Assert.Contains(printed, Enumerable.Range(0, 25).Select(host.TextRow));
        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
    }

    [Fact]
    public void AProgramTooBigForConventionalMemoryIsRefusedAfterItsFigures()
    {
        // 700 pages of program: more than the 648,192 bytes DOS leaves.
        using var game = new ContentFiles().StartUpFiles().With("DARKLAND.EXE", Join([(byte)'M', (byte)'Z'], Word(0), Word(700), new byte[26]));
        var host = new TestHost().Press(Keys.Enter);
        new JallerenGame(host, game.Files()).Run();

        Assert.Equal(("Need 668512 (652 KB)", false), (host.TextRow(14), host.Closed));
        Assert.DoesNotContain((byte)7, host.Shown.Pixels);
    }

    [Fact]
    public void ASamplingDriverChosenWithTheASwitchStillNeedsTheOpeningSamples()
    {
        // -aa picks asound.dlc, whose opening needs opendark.dgt, and there is none.
        using var game = new ContentFiles().StartUpFiles().With("asound.dlc", [0]);
        var host = new TestHost().Press(Keys.Enter);
        new JallerenGame(host, game.Files()) { CommandLine = ["-aa"] }.Run();

        Assert.Equal((0, false), (host.StepsLeft, host.Closed));
        // The game ends on the missing samples, before the opening plays any tune.
        Assert.Empty(host.Music);
    }
}
