/*
 * Builds a crash report from a session log that is still open, a settings file, a saves folder and
 * a screenshot hook that throws, then opens the resulting zip to check what went in. ReportService
 * gathers these inputs and SaveTracker records the loaded save. ReportBuilder.Build turns
 * ReportService.Input into the zip, plus the report text, entry list and notes that it returns.
 */
using System.IO.Compression;
using Jalleren.Platform.Reporting;

namespace Jalleren.Tests.Platform;

public class ProblemReportTests
{
    [Fact]
    public void CrashReportZipHoldsScrubbedLogSettingsSavesAndFacts()
    {
        using var temp = new TempFolder();
        var locations = ReportLocations.ForUser(temp.Path);
        using var log = SessionLog.Start(locations.Logs, ["Jalleren 1.0 run by alice"])!;   // still open, as in a session
        string settings = temp.Combine("jalleren.settings.json"), saves = temp.Combine("saves");
        File.WriteAllText(settings, """{ "gameFolder": "/home/alice/game" }""");
        Directory.CreateDirectory(saves);
        File.WriteAllBytes(Path.Combine(saves, "DKSAVE1.SAV"), [1, 2, 3]);
        var reports = new ReportService(locations, "1.0", "abc123", log, new Scrubber("/home/alice", "alice"))
        {
            SettingsFile = settings, Facts = () => [("Sound", "sb")], Screenshot = () => throw new IOException("no game"),
        };
        // Because the save is marked as loaded, the zip holds it twice: once from the saves folder
        // and once as the saves/at-load copy.
        reports.Saves.Used(saves, "dksave1.sav", loading: true);

        ReportResult result = ReportBuilder.Build(reports.Input(true, "unhandled exception", null, new InvalidOperationException("boom")));

        using var zip = ZipFile.OpenRead(result.Zip);
        string Entry(string name) => new StreamReader(zip.GetEntry(name)!.Open()).ReadToEnd();
        Assert.StartsWith(Path.Combine(locations.Reports, "jalleren-crash-"), result.Zip);
        // Entries come in a fixed order: the log, then settings, then saves, then the at-load
        // copy, with report.txt last.
        Assert.Equal(["logs/" + Path.GetFileName(log.Path), "settings/jalleren.settings.json", "saves/DKSAVE1.SAV",
            "saves/at-load/DKSAVE1.SAV", "report.txt"], zip.Entries.Select(e => e.FullName));
        Assert.Equal(result.Entries, zip.Entries.Select(e => e.FullName));
        Assert.Contains("Jalleren 1.0 run by <user>", Entry(result.Entries[0]));
        Assert.Contains("no game", Entry(result.Entries[0]));                       // the failed last frame was logged
        // The home folder in the settings text is replaced by <user> before the file goes into the
        // zip.
        Assert.Equal("""{ "gameFolder": "<user>/game" }""", Entry("settings/jalleren.settings.json"));
        Assert.Equal(result.ReportText, Entry("report.txt"));
        Assert.Contains("boom", result.ReportText);
        Assert.Contains("Sound: sb", result.ReportText);
        // The thrown IOException does not stop the build; it becomes this note and a log line.
        Assert.Equal(["no picture of the last frame"], result.Notes);
    }
}
