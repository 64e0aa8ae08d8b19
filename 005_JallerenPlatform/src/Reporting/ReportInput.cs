using System.Collections.Generic;

namespace Jalleren.Platform.Reporting;

/// <summary>
/// Everything gathered before a bug report is built.
/// </summary>
public sealed record ReportInput(
    string ReportsFolder,
    string LogsFolder,
    string Version,
    string Commit,
    bool Crash,
    string Source,
    string PlayerText,
    System.Exception Exception,
    IReadOnlyList<(string, string)> Facts,
    string SettingsFile,
    string GameFolder,
    IReadOnlyList<string> SavesFolders,
    SaveTracker Saves,
    string ScreenshotFile,
    Scrubber Scrubber,
    int LogCount = 2,
    System.DateTime? Now = null);
