using System;
using System.IO;
using Mt32emu;

namespace Jalleren.Audio.Mt32;

/// <summary>
/// Mt32emu under IMidiSynth: the MT-32's SysEx and note messages go in,
/// rendered stereo samples come out.
/// </summary>
public sealed class Mt32Synth : IMidiSynth
{
    private readonly Mt32Context _context;

    private Mt32Synth(Mt32Context context, string description)
    {
        _context = context;
        Description = description;
    }

    public string Description { get; }

    /// Null with the reason, when the ROMs aren't there; a card without sound
    /// beats no game.
    public static Mt32Synth? TryOpen(string romFolder, RolandModule module, int sampleRate, out string message)
    {
        string[]? roms = Mt32Roms.Find(romFolder, module, out message);
        if (roms is null)
        {
            return null;
        }

        // Declared outside the try so the catch can dispose a context that a later step failed on.
        Mt32Context? context = null;
        try
        {
            // Our QuietReports, so nothing is written to the console.
            context = new Mt32Context(new QuietReports());
            foreach (string rom in roms)
            {
                context.AddRom(rom); // control first, then PCM
            }

            // The library picks the analog output mode that suits the rate.
            context.AnalogOutputMode = Mt32GlobalState.GetBestAnalogOutputMode(sampleRate);
            // Set before OpenSynth so the synth opens at this rate.
            context.SetSampleRate(sampleRate);
            context.OpenSynth();
            Mt32RomInfo info = context.GetRomInfo();
            // roms[0] is the control ROM, and both files come from one folder, so its directory
            // names the pair's source. This replaces Find's empty success message.
            message = $"{info.ControlRomDescription} / {info.PcmRomDescription} ({Path.GetDirectoryName(roms[0])}), mt32emu {Mt32GlobalState.LibraryVersionText}";
            return new Mt32Synth(context, message);
        }
        catch (Exception error) when (error is Mt32EmuException or IOException or DllNotFoundException or BadImageFormatException)
        {
            // Null when the constructor itself threw. Only the filtered exception types end here;
            // any other one reaches the caller.
            context?.Dispose();
            message = "MT-32 emulation unavailable: " + error.Message;
            return null;
        }
    }

    public void PlayShortMessage(uint message) => _context.PlayMessage(message);

    public void PlaySysex(ReadOnlySpan<byte> sysex) => _context.PlaySysex(sysex);

    /// <summary>
    /// Two shorts per frame: 512 frames need a span of 1024.
    /// </summary>
    public void Render(Span<short> interleavedStereo) => _context.Render(interleavedStereo);

    /// <summary>
    /// The synth owns its context and releases it here.
    /// </summary>
    public void Dispose() => _context.Dispose();
}

/// <summary>
/// A report handler that ignores every report.
/// </summary>
internal sealed class QuietReports : IMt32ReportHandler
{
    public void PrintDebug(string message) { }
    public void OnErrorControlROM() { }
    public void OnErrorPCMROM() { }
    public void ShowLCDMessage(string message) { }
    public void OnMIDIMessagePlayed() { }
    public bool OnMIDIQueueOverflow() => false;
    public void OnMIDISystemRealtime(byte data) { }
    public void OnDeviceReset() { }
    public void OnDeviceReconfig() { }
    public void OnNewReverbMode(byte mode) { }
    public void OnNewReverbTime(byte time) { }
    public void OnNewReverbLevel(byte level) { }
    public void OnPolyStateChanged(byte partNumber) { }
    public void OnProgramChanged(byte partNumber, string soundGroupName, string patchName) { }
}
