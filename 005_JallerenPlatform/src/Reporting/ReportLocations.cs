namespace Jalleren.Platform.Reporting;

/// <summary>
/// Where reporting keeps its files: the reports made, the session logs, and this session's own
/// folder (the last-save note, the copy of a loaded save, the last frame).
/// </summary>
public sealed record ReportLocations(string Reports, string Logs, string Session)
{
    /// <summary>The folders under the user's JallerenRestoration folder, beside its SAVES.</summary>
    public static ReportLocations ForUser(string? appData = null)
    {
        string root = Path.Combine(appData ?? Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "JallerenRestoration");
        return new(Path.Combine(root, "Reports"), Path.Combine(root, "Logs"), Path.Combine(root, "Session"));
    }
}
