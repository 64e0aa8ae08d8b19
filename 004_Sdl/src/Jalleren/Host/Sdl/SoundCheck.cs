using Jalleren.Audio.Mt32;
using Jalleren.Content;
using Jalleren.Platform;

namespace Jalleren.Host.Sdl;

/// <summary>
/// --sound-test: opens the audio device, picks the sound card as the game would, plays a tune
/// for a few seconds and says what worked. Runs before the display, so it checks for SDL itself.
/// </summary>
internal static class SoundCheck
{
    /// <summary>The tune played: the first of the opening's.</summary>
    internal const int TestTune = 47;
    private static readonly TimeSpan PlayTime = TimeSpan.FromSeconds(5);

    /// <summary>0 when a tune was played on the device, 1 otherwise.</summary>
    public static int Run(string? gameFolder, ResolvedSettings settings, TextWriter output)
    {
        // Sound switched off (--no-audio, --sound none): the game opens no device, so neither does the check.
        if (settings.NoAudio)
        {
            output.WriteLine("Sound test: the sound is off (--no-audio or sound card \"none\"), so nothing is played.");
            return 1;
        }
        if (!SdlNative.CanLoad()) return MissingSdl.Tell();
        using SdlAudioOutput? device = SdlAudioOutput.TryOpen(out string problem);
        if (device is null)
        {
            output.WriteLine("Sound test: no audio device (" + problem + ").");
            return 1;
        }
        output.WriteLine("Sound test: " + device.Description + ", " + device.LatencyFrames + " frames a buffer.");
        if (gameFolder is null)
        {
            output.WriteLine("Sound test: no game folder, so no sound card could be tried (the drivers are in it).");
            return 1;
        }
        var files = new GameFiles(gameFolder);
        using SelectedSound? selected = SoundSelection.Select(files, settings.SoundChoice, settings.Mt32Roms ?? "",
            device.SampleRate, line => output.WriteLine("Sound test: " + line), settings.CommandLine);
        if (selected is null) return 1;
        var audio = selected.Start(files, device);
        audio.PlayMusic(TestTune);
        Thread.Sleep(PlayTime);
        audio.StopMusic();
        output.WriteLine($"Sound test: {device.FramesPlayed} frames played, {audio.RenderedTicks} ticks"
                         + (audio.Fault is { } fault ? "; the synthesizer failed: " + fault : "."));
        return device.FramesPlayed > 0 && audio.Fault is null ? 0 : 1;
    }
}
