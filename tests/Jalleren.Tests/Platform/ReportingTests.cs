/*
 * Checks three reporting helpers. SessionLog names its files, formats its lines and keeps only the
 * newest sessions. Scrubber takes the user's home folder and name out of text. SaveTracker copies
 * a loaded save and remembers the last save used, and a new tracker on the same session folder
 * reads that back.
 */
using Jalleren.Platform.Reporting;

namespace Jalleren.Tests.Platform;

public class ReportingTests
{
    [Fact]
    public void SessionLogKeepsTimedLinesAndOnlyTheFiveNewestSessions()
    {
        using var temp = new TempFolder();
        var start = new DateTime(2024, 5, 1, 12, 0, 0);
        // Six earlier sessions a minute apart; with the seventh below, pruning keeps five, so the
        // two oldest files go.
        for (int i = 0; i < 6; i++)
            SessionLog.Start(temp.Path, [], start.AddMinutes(i))!.Dispose();

        // This has the same minute as the last loop session, so its name gains a -2 suffix rather
        // than reusing that file.
        var log = SessionLog.Start(temp.Path, ["Jalleren 1.0"], start.AddMinutes(5))!;
        // A text holding CR LF is split, and each part is written as its own log line.
        log.WriteLine("saved\r\nDKSAVE1.SAV");
        log.WriteLine("no drive", error: true);
        log.Dispose();
        // Writes after Dispose are dropped without an exception, so the file ends at the error
        // line.
        log.WriteLine("dropped");

        var logs = SessionLog.Logs(temp.Path);
        Assert.Equal(5, logs.Count);
        Assert.DoesNotContain(logs, l => l.EndsWith("120000.log") || l.EndsWith("120100.log"));
        Assert.Contains(log.Path, logs);
        Assert.EndsWith("jalleren-20240501-120500-2.log", log.Path);
        string[] lines = File.ReadAllLines(log.Path);
        // The first 12 characters of each line are its time stamp; after them, "   " marks a plain
        // line and " ! " an error line.
        Assert.Equal(["   Jalleren 1.0", "   saved", "   DKSAVE1.SAV", " ! no drive"], lines.Select(l => l[12..]));
    }

    /// <summary>
    /// Matching ignores case and slash direction and copes with doubled backslashes. It also
    /// removes other users' home folders but leaves a shared Public folder and other drive paths
    /// alone.
    /// </summary>
    [Theory]
    [InlineData(@"C:\Users\Alice\Saves\DKSAVE1.SAV", @"<user>\Saves\DKSAVE1.SAV")]
    [InlineData("c:/users/alice/x", "<user>/x")]
    [InlineData(@"C:\\Users\\Alice\\x", @"<user>\\x")]
    [InlineData(@"D:\Users\Bob\x and D:\Games", @"<user>\x and D:\Games")]
    [InlineData("/home/carol/game and /Users/Public/x", "<user>/game and /Users/Public/x")]
    [InlineData("alice played ALICE's game", "<user> played <user>'s game")]
    public void ScrubberTakesTheUserOutOfReportText(string text, string expected)
        => Assert.Equal(expected, new Scrubber(@"C:\Users\Alice\", "alice").Scrub(text));

    /// <summary>
    /// A name this short is left in running text but is still removed as part of a home folder
    /// path.
    /// </summary>
    [Fact]
    public void ShortUserNamesAreNotReplacedOnTheirOwn()
        => Assert.Equal("Al and <user>", new Scrubber("", "Al").Scrub("Al and /home/al"));

    [Fact]
    public void LoadedSaveIsCopiedWithItsCompanionsAndRememberedAcrossRestarts()
    {
        using var temp = new TempFolder();
        string saves = temp.Combine("saves"), session = temp.Combine("session");
        Directory.CreateDirectory(saves);
        // Of these four files, only DKSAVE1.SAV and DKSAVE1.MODS.JSON count as the loaded save's
        // files; DKSAVE10.SAV and DKSAVE1.TXT are left out.
        foreach (var name in new[] { "DKSAVE1.SAV", "DKSAVE1.MODS.JSON", "DKSAVE10.SAV", "DKSAVE1.TXT" })
            File.WriteAllText(Path.Combine(saves, name), name);

        new SaveTracker(session).Used(saves, "dksave1.sav", loading: true);
        var again = new SaveTracker(session);

        Assert.Equal(["DKSAVE1.MODS.JSON", "DKSAVE1.SAV"],
            Directory.EnumerateFiles(again.AtLoadFolder).Select(Path.GetFileName).Order(StringComparer.Ordinal));
        // The lower-case name given to Used comes back in the folder's own case.
        Assert.Equal((saves, "DKSAVE1.SAV", true), (again.Last!.Folder, again.Last.Name, again.Last.Loaded));
        Assert.NotNull(again.AtLoadWhen);
    }

    [Fact]
    public void SavingReplacesTheNoteButKeepsTheLastLoadsCopy()
    {
        using var temp = new TempFolder();
        string saves = temp.Combine("saves"), session = temp.Combine("session");
        Directory.CreateDirectory(saves);
        File.WriteAllText(Path.Combine(saves, "DKSAVE2.SAV"), "x");
        var tracker = new SaveTracker(session);
        tracker.Used(saves, "DKSAVE2.SAV", loading: true);
        // A call with loading: false replaces the remembered last save but copies nothing, so the
        // at-load folder still holds only DKSAVE2.SAV.
        tracker.Used(saves, "DKSAVE3.SAV", loading: false);

        Assert.Equal(("DKSAVE3.SAV", false), (new SaveTracker(session).Last!.Name, new SaveTracker(session).Last!.Loaded));
        Assert.Single(Directory.EnumerateFiles(tracker.AtLoadFolder));
    }
}
