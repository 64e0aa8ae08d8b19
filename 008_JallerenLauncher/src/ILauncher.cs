namespace Jalleren.Launcher;

/// <summary>
/// The launcher window as the program runs it: shown on a host's surface until the player
/// chooses, then the choice with the settings it leaves.
/// </summary>
public interface ILauncher
{
    LauncherResult Run(LauncherContext context, ILauncherSurface surface);
}

/// <summary>How the launcher was left: Play starts the game, Quit (Save and quit, Esc, Close) does not.</summary>
public enum LauncherChoice
{
    Play,
    Quit
}

/// <summary>
/// Why the program shows the launcher. FirstRun is the default, the one reason whose notice is a
/// welcome rather than a problem.
/// </summary>
public enum LauncherReason
{
    FirstRun,
    Setup,
    GameNotFound,
    GameStartFailed
}
