using System.ComponentModel;
using System.Diagnostics;

namespace Jalleren.Host.Sdl;

/// <summary>
/// The pickers on Linux: SDL's (the desktop portal, else zenity), and kdialog where SDL could
/// show none; the launcher's events are pumped while one is open.
/// </summary>
internal static class LinuxDialogs
{
    public static string PickFolder(nint window, string title, string start, Func<bool> whileOpen) =>
        SdlDialogs.Pick(window, title, start, true, whileOpen)
        ?? Run(whileOpen, "--title", title, "--getexistingdirectory", start) ?? "";

    public static string PickFile(nint window, string title, string start, Func<bool> whileOpen) =>
        SdlDialogs.Pick(window, title, start, false, whileOpen)
        ?? Run(whileOpen, "--title", title, "--getopenfilename", start) ?? "";

    /// <summary>kdialog's answer ("" for a cancel), or null when it is not there.</summary>
    private static string? Run(Func<bool> whileOpen, params string[] arguments)
    {
        var start = new ProcessStartInfo("kdialog") { RedirectStandardOutput = true, UseShellExecute = false };
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        try
        {
            using var process = Process.Start(start)!;
            Task<string> output = process.StandardOutput.ReadToEndAsync();
            while (!process.HasExited)
            {
                if (!whileOpen()) { process.Kill(); return ""; }
                Thread.Sleep(20);
            }
            return process.ExitCode == 0 ? output.Result.TrimEnd('\n') : "";
        }
        catch (Win32Exception) { return null; }
    }
}
