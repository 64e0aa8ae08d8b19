using System.Diagnostics;
using System.IO.Compression;
using System.Text.RegularExpressions;

namespace Jalleren.Tests.Program;

/// <summary>The program itself, started as a user starts it, on its command line.</summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalleren-program-").FullName;
    private string _program = Path.Combine(AppContext.BaseDirectory, "JallerenRP.dll");
    private bool _launcherClosed;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Runs JallerenRP with a home and working folder of its own and SDL's offscreen video (no desktop, so no message box waits); gives its exit code and output.</summary>
    private (int Code, string Output, string Errors) Run(params string[] args)
    {
        var start = new ProcessStartInfo(_launcherClosed ? "timeout" : "dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true };
        // On a virtual display (Debian's xvfb and xdotool), where Esc closes the launcher once its window shows.
        string[] around = _launcherClosed ? ["60", "xvfb-run", "-a", "sh", "-c", "\"$0\" \"$@\" & xdotool search --sync --name Jalleren key --window %1 Escape; wait $!", "dotnet"] : [];
        foreach (string arg in (string[])[.. around, _program, .. args]) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = _folder;
        start.Environment.Remove("JALLEREN_DIR");
        if (!_launcherClosed) start.Environment["SDL_VIDEO_DRIVER"] = "offscreen";
        foreach (string desktop in new[] { "DISPLAY", "WAYLAND_DISPLAY", "XDG_CONFIG_HOME" }) start.Environment.Remove(desktop);
        using var process = Process.Start(start)!;
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output, errors.Result);
    }

    [Fact]
    public void VersionIsPrintedAndAnUnknownOptionGivesTheUsage()
    {
        var version = Run("--version");
        Assert.Equal(0, version.Code);
        Assert.StartsWith("Jalleren Restoration Project ", version.Output);

        var unknown = Run("--bogus");
        Assert.Equal(2, unknown.Code);
        Assert.Contains("Unknown option or missing value: --bogus", unknown.Errors);
        Assert.Contains("Usage: JallerenRP", unknown.Errors);
    }

    [Fact]
    public void WithoutTheLauncherAndNoGameFolderItSaysWhatItNeeds()
    {
        string settings = Path.Combine(_folder, "jalleren.settings.json");
        Assert.Equal(0, Run("--write-settings", settings).Code);

        var run = Run("--settings", settings, "--no-launcher");
        Assert.Equal(1, run.Code);
        Assert.Contains("Jalleren needs the original game files", run.Errors);
    }

    [Fact]
    public void WithNoSettingsFileTheFirstRunWritesTheTemplateBesideTheProgramAndTheLauncherClosedWithoutPlayRemovesIt()
    {
        // A copy of the program, so the file lands in a folder of the test's own.
        string program = Directory.CreateDirectory(Path.Combine(_folder, "program")).FullName;
        foreach (string file in Directory.GetFiles(AppContext.BaseDirectory)) File.Copy(file, Path.Combine(program, Path.GetFileName(file)));
        Directory.CreateSymbolicLink(Path.Combine(program, "runtimes"), Path.Combine(AppContext.BaseDirectory, "runtimes"));
        _program = Path.Combine(program, "JallerenRP.dll");
        string written = Path.Combine(program, "jalleren.settings.json");

        var run = Run("--no-launcher");

        Assert.Contains("no jalleren.settings.json found; wrote the settings template " + written, run.Errors);
        Assert.Empty(Jalleren.Platform.SettingsFile.Load(written).Problems);

        // Made anew at this start, and the launcher left with Esc: the file the game never used goes again.
        File.Delete(written);
        _launcherClosed = true;
        run = Run();
        Assert.Equal(0, run.Code);
        Assert.Contains("wrote the settings template " + written, run.Errors);
        Assert.Contains("the launcher was closed without Play", run.Output);
        Assert.False(File.Exists(written));
    }

    [Fact]
    public void AFailureNobodyCatchesWritesACrashReportAndSaysWhereItIs()
    {
        // An executable the version check rejects: with --no-launcher the start's exception goes uncaught.
        string game = Directory.CreateDirectory(Path.Combine(_folder, "game")).FullName, settings = Path.Combine(_folder, "s.json");
        File.WriteAllBytes(Path.Combine(game, "DARKLAND.EXE"), "MZ"u8.ToArray());
        File.WriteAllText(settings, "{}");

        var run = Run(game, "--settings", settings, "--no-launcher");

        string zip = Regex.Match(run.Errors, @"The program failed: DARKLAND.EXE is not .*\. The report: (\S+\.zip)").Groups[1].Value;
        using var report = ZipFile.OpenRead(Path.Combine(_folder, zip));
        Assert.Contains("settings/s.json", report.Entries.Select(e => e.FullName));
        Assert.Contains("DARKLAND.EXE is not", new StreamReader(report.GetEntry("report.txt")!.Open()).ReadToEnd());
    }
}
