// A plain stand-in for the MT-32 emulator library (mt32emu) and its .NET binding, which no
// registry serves here. The MT-32 is a device: this holds only the members 002's Mt32Synth calls,
// enough for it to open with the two ROM files present and to render. It emulates nothing: the
// ROMs are only read, and while a note is held it renders a plain square wave, else silence.
namespace Mt32emu;

/// <summary>The library's failure to open a synth.</summary>
public sealed class Mt32EmuException(string message) : Exception(message);

/// <summary>How the analog output stage is rendered; the stand-in has only the digital one.</summary>
public enum Mt32AnalogOutputMode
{
    /// <summary>The digital output as it is, with no analog stage.</summary>
    DigitalOnly,
}

/// <summary>What the library reports while it runs; the stand-in reports nothing.</summary>
public interface IMt32ReportHandler
{
    void PrintDebug(string message);
    void OnErrorControlROM();
    void OnErrorPCMROM();
    void ShowLCDMessage(string message);
    void OnMIDIMessagePlayed();
    bool OnMIDIQueueOverflow();
    void OnMIDISystemRealtime(byte data);
    void OnDeviceReset();
    void OnDeviceReconfig();
    void OnNewReverbMode(byte mode);
    void OnNewReverbTime(byte time);
    void OnNewReverbLevel(byte level);
    void OnPolyStateChanged(byte partNumber);
    void OnProgramChanged(byte partNumber, string soundGroupName, string patchName);
}

/// <summary>The ROMs an opened synth runs on, as the library names them.</summary>
public sealed record Mt32RomInfo(string ControlRomDescription, string PcmRomDescription);

/// <summary>The library's global calls.</summary>
public static class Mt32GlobalState
{
    /// <summary>The library's version, marked as the stand-in's.</summary>
    public static string LibraryVersionText => "stand-in (no emulation)";

    /// <summary>The analog mode that suits a sample rate: the stand-in's only one.</summary>
    public static Mt32AnalogOutputMode GetBestAnalogOutputMode(int sampleRate) => Mt32AnalogOutputMode.DigitalOnly;
}

/// <summary>One synth: ROMs added (control first, then PCM), opened at a rate, fed MIDI and rendered.</summary>
public sealed class Mt32Context : IDisposable
{
    private readonly List<string> _roms = [];
    private int _sampleRate = 32000, _notes, _phase;
    private bool _open;

    /// <summary>The reports are taken, never sent: the stand-in has none.</summary>
    public Mt32Context(IMt32ReportHandler handler) { }

    public Mt32AnalogOutputMode AnalogOutputMode { get; set; }

    /// <summary>Reads a ROM file; a missing one throws as a file read does.</summary>
    public void AddRom(string path)
    {
        File.ReadAllBytes(path);
        _roms.Add(path);
    }

    public void SetSampleRate(int sampleRate) => _sampleRate = sampleRate;

    /// <summary>Opens the synth; without a control and a PCM ROM the library refuses.</summary>
    public void OpenSynth()
    {
        if (_roms.Count < 2) throw new Mt32EmuException("control and PCM ROMs are needed");
        _open = true;
    }

    public Mt32RomInfo GetRomInfo() => new(Path.GetFileName(_roms[0]), Path.GetFileName(_roms[1]));

    /// <summary>A short message packed status first (low byte); note-ons and note-offs are counted.</summary>
    public void PlayMessage(uint msg)
    {
        int status = (int)(msg & 0xf0), velocity = (int)(msg >> 16) & 0x7f;
        if (status == 0x90 && velocity > 0) _notes++;
        else if ((status == 0x80 || status == 0x90) && _notes > 0) _notes--;
    }

    public void PlaySysex(ReadOnlySpan<byte> sysex) { }

    /// <summary>Two shorts a frame: a 440 Hz square wave while a note is held, else silence.</summary>
    public void Render(Span<short> interleavedStereo)
    {
        for (int i = 0; i + 1 < interleavedStereo.Length; i += 2)
        {
            _phase = (_phase + 440) % _sampleRate;
            short value = !_open || _notes == 0 ? (short)0 : _phase < _sampleRate / 2 ? (short)4000 : (short)-4000;
            interleavedStereo[i] = interleavedStereo[i + 1] = value;
        }
    }

    public void Dispose() => _open = false;
}
