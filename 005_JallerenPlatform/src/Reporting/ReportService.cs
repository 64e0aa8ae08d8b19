using System;
using System.Collections.Generic;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// The session's reporting state, made once at the start and filled in as the program learns
/// its settings file, game folder and game: where reports go, the session log, the saves used,
/// and what a report made at any moment gathers (<see cref="Input"/>).
/// </summary>
public sealed class ReportService(ReportLocations locations, string version, string commit, SessionLog? log, Scrubber scrubber)
{
    public ReportLocations Locations { get; } = locations;
    public SessionLog? Log { get; } = log;
    public SaveTracker Saves { get; } = new(locations.Session);
    public string? SettingsFile { get; set; }
    public string? GameFolder { get; set; }
    public List<string> SavesFolders { get; } = [];
    public Func<IEnumerable<(string, string)>>? Facts { get; set; }

    /// <summary>Saves the last frame for a report and returns its file; null while no game shows one.</summary>
    public Func<string>? Screenshot { get; set; }

    /// <summary>What a report made now carries; a last frame that cannot be had is left out and logged.</summary>
    public ReportInput Input(bool crash, string source, string? playerText, Exception? exception, int logCount = 2)
    {
        string screenshot = "";
        // After a crash the game that draws the frame may be broken itself.
        try { screenshot = Screenshot?.Invoke() ?? ""; }
        catch (Exception e) when (e is not OutOfMemoryException) { Log?.WriteLine("report: no last frame: " + e.Message, true); }
        return new(Locations.Reports, Locations.Logs, version, commit, crash, source, playerText ?? "", exception!,
            [.. Facts?.Invoke() ?? []], SettingsFile ?? "", GameFolder ?? "", [.. SavesFolders], Saves, screenshot,
            scrubber, logCount);
    }
}
