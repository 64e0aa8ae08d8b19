using System.Runtime.InteropServices;
using Jalleren.Platform;
using Jalleren.Platform.Reporting;
using Jalleren.Presentation;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The program's side of problem reports: the report service made at the start (with the session
/// log), the facts and saves folders a report carries, and a report made on request, whose folder
/// and the issue form are then opened. Nothing is sent.
/// </summary>
internal static class ReportHost
{
    /// <summary>The service for this session; <paramref name="sessionLog"/> false (the sound check) keeps no log.</summary>
    public static ReportService Start(string? settingsFile, string version, string[] args, bool sessionLog)
    {
        var locations = ReportLocations.ForUser();
        SessionLog? log = sessionLog
            ? SessionLog.Start(locations.Logs, ["Jalleren Restoration Project " + version, "Command line: " + string.Join(' ', args)])
            : null;
        log?.CaptureConsole();
        // The informational version carries the commit after a '+'.
        string commit = version.Contains('+') ? version[(version.IndexOf('+') + 1)..] : "";
        return new ReportService(locations, version, commit, log, Scrubber.ForCurrentUser()) { SettingsFile = settingsFile };
    }

    /// <summary>Where saved games may be: the folder asked for, the game's own, the user's.</summary>
    public static IEnumerable<string> SavesFolders(ResolvedSettings settings, string? gameFolder) =>
        new[] { settings.SavesFolder, gameFolder is null ? null : JallerenGame.DefaultSaveDirectory(gameFolder),
                SaveLocation.UserFolder() }.OfType<string>();

    /// <summary>The settings, the system and the program, as a report lists them.</summary>
    public static IReadOnlyList<(string Name, string Value)> Facts(ResolvedSettings settings, string? gameFolder) =>
    [
        ("System", RuntimeInformation.OSDescription + " " + RuntimeInformation.OSArchitecture),
        (".NET", RuntimeInformation.FrameworkDescription),
        ("Game folder", gameFolder ?? "none"),
        ("Window", settings.Window is { } window ? $"{window.Width}x{window.Height}" : "default"),
        ("Fullscreen", settings.Fullscreen ? "yes" : "no"),
        ("Filter", PictureFilters.Name(settings.Filter) + (settings.CrtCurvature ? ", curved" : "")),
        ("Sound", settings.NoAudio ? "off" : settings.SoundChoice ?? "the game's own setup"),
        ("HD pack", settings.HdPack ?? "none"),
        ("Audio pack", settings.AudioPack ?? "none"),
        ("Mods", settings.Mods.Count == 0 ? "none" : string.Join(", ", settings.Mods)),
        ("Game command line", string.Join(' ', settings.CommandLine)),
    ];

    /// <summary>
    /// A report made now from <paramref name="source"/>: its lines, the first starting "Report saved"
    /// when it was made; its folder and the issue form are opened.
    /// </summary>
    public static IReadOnlyList<string> Manual(ReportService reports, string source, string? playerText = null, int logCount = 2)
    {
        ReportResult result;
        try { result = ReportBuilder.Build(reports.Input(false, source, playerText, null, logCount)); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return ["The report could not be made: " + e.Message];
        }
        reports.Log?.WriteLine("Report saved: " + result.Zip);
        CrashHandler.Open(Path.GetDirectoryName(result.Zip)!);
        CrashHandler.Open(CrashHandler.IssueForm);
        return ["Report saved: " + result.Zip, .. result.Notes];
    }
}
