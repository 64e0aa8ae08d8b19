using System;
using System.Collections.Generic;
using System.IO;
using Jalleren.Content;
using Jalleren.Platform;

namespace Jalleren.Audio.Mt32;

/// The chosen sound: its setup and, for the MT-32 driver, the emulator.
public sealed record SelectedSound(SoundSetup Setup, IMidiSynth? Midi) : IDisposable
{
    public SynthAudio Start(GameFiles files, IPcmOutput output, Action<AudioEvent>? traced = null) =>
        new(files, output, Setup, Midi, traced);

    public void Dispose() => Midi?.Dispose();
}

/// What the pick means as an answer: the setup; the MT-32 driver's emulator when
/// the pick is the Roland driver and its ROMs are there; the FM drivers when the
/// pick is one of them, or when the Roland driver's ROMs are gone; silence when
/// the card is "none".
public static class SoundSelection
{
    /// A line "--sound" lets through as a warning rather than a notice.
    public const string WarningPrefix = "warning: ";

    public static bool IsWarning(string line) => line.StartsWith(WarningPrefix, StringComparison.Ordinal);

    /// The MT-32 ROM folder, in this order: the caller's own pick, the
    /// environment, the folder next to the program if it exists, or the shared
    /// local-paths file. Otherwise the folder next to the program.
    public static string RomFolder(string? chosen)
    {
        if (!string.IsNullOrWhiteSpace(chosen))
        {
            return chosen;
        }
        string? fromEnv = Environment.GetEnvironmentVariable("JALLEREN_MT32_ROMS");
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv;
        }
        string beside = Path.Combine(AppContext.BaseDirectory, "MT32_ROMS");
        // An existing folder beside the program beats the local-paths file. If that file gives
        // nothing, the missing folder is returned anyway and Find reports it as not found.
        return Directory.Exists(beside) ? beside : LocalPaths.Get("mt32roms", "JALLEREN_MT32_ROMS") ?? beside;
    }

    /// The chosen sound: the setup and its synth, or null with the reason
    /// printed. The pick is the caller's, or else the command line's via --sound
    /// ("none" for silence).
    public static SelectedSound? Select(
        GameFiles files, string? choice, string romFolder, int sampleRate,
        Action<string> report, IReadOnlyList<string>? commandLine = null)
    {
        // Exact, case-sensitive match, checked before any setup is built.
        if (choice == "none")
        {
            report("no sound (sound card \"none\").");
            return null;
        }
        SoundSetup setup;
        try
        {
            // No explicit pick means the command line decides; a null command line counts as
            // empty.
            setup = choice is null ? SoundSetup.FromCommandLine(files, commandLine ?? []) : SoundSetup.ForChoice(files, choice);
        }
        catch (Exception error) when (error is ArgumentException or FileNotFoundException)
        {
            // Only bad arguments and missing driver files mean silence; other exceptions reach the
            // caller.
            report(error.Message + "; no sound.");
            return null;
        }

        IMidiSynth? midi = null;
        if (setup.Kind == DriverKind.Roland)
        {
            // romFolder goes through RomFolder too, so a blank one falls back to the environment
            // and the defaults.
            Mt32Synth? synth = Mt32Synth.TryOpen(RomFolder(romFolder), setup.Module, sampleRate, out string message);
            if (synth is null)
            {
                report($"{WarningPrefix}{setup.TownsDriverName} is the Roland driver, but {message}; the OPL3 FM drivers play instead.");
                var fallback = FmFallback(files, setup.Card, report);
                if (fallback is null)
                {
                    return null;
                }
                // midi stays null, because the fallback is an FM setup.
                setup = fallback;
            }
            else
            {
                midi = synth;
                report("MIDI by " + synth.Description);
            }
        }
        // Any other driver kind is still described but yields no selection.
        if (setup.Kind is not (DriverKind.Fm or DriverKind.Roland))
        {
            report(setup.Describe() + ".");
            return null;
        }
        report(setup.Describe() + ".");
        return new SelectedSound(setup, midi);
    }

    /// The FM setup to play when the picked driver has nothing to play with:
    /// the OPL3 FM path when its FM drivers are there, otherwise the
    /// Sound Blaster's OPL2.
    private static SoundSetup? FmFallback(GameFiles files, SoundCardSettings card, Action<string> report)
    {
        // An OPL3 card keeps its own settings; any other card becomes a Sound Blaster Pro 2 with
        // the rest of its settings.
        SoundCardSettings fallback = card.Card is >= SoundCard.SoundBlasterPro and <= SoundCard.ProAudioSpectrum16
            ? card with { } : card with { Card = SoundCard.SoundBlasterPro2 };
        try
        {
            return SoundSetup.ForFmCard(files, fallback);
        }
        catch (FileNotFoundException error)
        {
            report(WarningPrefix + error.Message + "; trying the Sound Blaster's OPL2 drivers.");
        }
        try
        {
            // The original card, not the OPL3 one, is switched to Sound Blaster.
            return SoundSetup.ForFmCard(files, card with { Card = SoundCard.SoundBlaster });
        }
        catch (FileNotFoundException error)
        {
            report(WarningPrefix + error.Message + "; no sound.");
            return null;
        }
    }
}
