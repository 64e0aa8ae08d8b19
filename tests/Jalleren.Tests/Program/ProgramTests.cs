using System.Diagnostics;

namespace Jalleren.Tests.Program;

/// <summary>The program itself, started as a user starts it, on its command line.</summary>
public sealed class ProgramTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalleren-program-").FullName;

    public void Dispose() => Directory.Delete(_folder, recursive: true);

    /// <summary>Runs JallerenRP with a home and working folder of its own; gives its exit code and output.</summary>
    private (int Code, string Output, string Errors) Run(params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JallerenRP.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = _folder;
        start.Environment.Remove("JALLEREN_DIR");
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
}
