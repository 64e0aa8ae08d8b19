using System.Diagnostics;
using Jalleren.Tests.Audio;
using Jalleren.Tests.Content;
using Jalleren.Tests.Presentation;

namespace Jalleren.Tests.Program;

/// <summary>
/// The program's sound: its sound check and its audio trace, run as a user runs them on a made game
/// folder (the four driver pairs and CONFIG.DRK of <see cref="SoundCardTests"/>), with SDL's dummy
/// audio driver and offscreen video.
/// </summary>
public sealed class SoundCheckTests : IDisposable
{
    private readonly string _folder = Directory.CreateTempSubdirectory("jalleren-sound-").FullName;
    private readonly string _drivers = SoundCardTests.GameFolder([]);

    public void Dispose()
    {
        Directory.Delete(_folder, recursive: true);
        Directory.Delete(_drivers, recursive: true);
    }

    /// <summary>Starts JallerenRP with a home and working folder of its own, SDL's dummy drivers and the audio trace given (or none).</summary>
    private Process Start(string? trace, params string[] args)
    {
        var start = new ProcessStartInfo("dotnet") { WorkingDirectory = _folder, RedirectStandardOutput = true, RedirectStandardError = true };
        start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "JallerenRP.dll"));
        foreach (string arg in args) start.ArgumentList.Add(arg);
        start.Environment["HOME"] = _folder;
        start.Environment.Remove("JALLEREN_DIR");
        start.Environment["JALLEREN_AUDIO_TRACE"] = trace ?? "";
        start.Environment["SDL_AUDIO_DRIVER"] = "dummy";
        start.Environment["SDL_VIDEO_DRIVER"] = "offscreen";
        return Process.Start(start)!;
    }

    /// <summary>Runs JallerenRP to its end; gives its exit code and output.</summary>
    private (int Code, string Output) Run(params string[] args)
    {
        using var process = Start(null, args);
        Task<string> errors = process.StandardError.ReadToEndAsync();
        string output = process.StandardOutput.ReadToEnd();
        process.WaitForExit();
        return (process.ExitCode, output + errors.Result);
    }

    [Fact]
    public void TheSoundCheckPlaysTheChosenCardAndNothingWithTheSoundOff()
    {
        File.WriteAllBytes(Path.Combine(_drivers, "DARKLAND.EXE"), [0]);

        var chosen = Run("--sound-test", "--sound", "sbpro2", _drivers);
        Assert.Equal(0, chosen.Code);
        Assert.Contains("Sound test: music and effects: Sound Blaster Pro 2 FM", chosen.Output);
        Assert.Contains("frames played", chosen.Output);

        var off = Run("--sound-test", "--sound", "none", _drivers);
        Assert.Equal(1, off.Code);
        Assert.Contains("Sound test: the sound is off", off.Output);
        Assert.DoesNotContain("frames played", off.Output);
    }

    [Fact]
    public void TheAudioTraceGetsTheGamesCallsAndTheDriversRequests()
    {
        // The title screen's pictures and the executable the start checks, beside the drivers.
        using var game = TitleMenuTests.Title(new ContentFiles()).World();
        foreach (string file in Directory.GetFiles(_drivers)) File.Copy(file, Path.Combine(game.Folder, Path.GetFileName(file)));
        string settings = Path.Combine(_folder, "jalleren.settings.json"), trace = Path.Combine(_folder, "audio.trace");
        Assert.Equal(0, Run("--write-settings", settings).Code);

        // The game runs on at its title screen; it is ended once the driver's first request is on the trace, or after 30 s.
        using var process = Start(trace, "--settings", settings, "--no-launcher", "--no-banner", game.Folder);
        _ = process.StandardOutput.ReadToEndAsync();
        _ = process.StandardError.ReadToEndAsync();
        string lines = "";
        for (var waited = Stopwatch.StartNew(); !lines.Contains("request") && !process.HasExited && waited.Elapsed.TotalSeconds < 30; Thread.Sleep(100))
        {
            if (!File.Exists(trace)) continue;
            using var reader = new StreamReader(new FileStream(trace, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            lines = reader.ReadToEnd();
        }
        process.Kill();
        process.WaitForExit();

        // The game's call, as TracingAudio writes it, then the driver's request for tune 47 (2Fh).
        Assert.Matches(@"call \d+ PlayMusicAt 47 ", lines);
        Assert.Matches(@"request \d+ \d+ 2F\s", lines);
    }
}
