namespace Jalleren.Platform.Reporting;

/// <summary>What the crash message box says: its title and its text.</summary>
public sealed record CrashNotice(string Title, string Message);
