using System.Runtime.InteropServices;
using Jalleren.Audio.Driver;
using Jalleren.Audio.Machine;
using Jalleren.Audio.Synthesis;
using Jalleren.Content;
using Jalleren.Platform;

namespace Jalleren.Audio;

/// <summary>
/// The player's state: the machine the driver runs on, the request queue, the clock the output
/// plays to and the mixing positions; and the MIDI bytes the driver sends gathered into messages.
/// </summary>
public sealed partial class SynthAudio
{
    /// <summary>
    /// The sample DAC's bytes (centred, -128 to 127) scaled to the 16-bit output: a quarter of
    /// its range, beside the FM chip and the speaker.
    /// </summary>
    private const int SampleGain = 64;

    /// <summary>Held while the driver runs or the output is rendered.</summary>
    private readonly object _lock = new();

    /// <summary>Guards the request queue and the sample-file cache.</summary>
    private readonly object _requestLock = new();

    /// <summary>Guards the tick and the frame each tick started at.</summary>
    private readonly object _tickLock = new();

    private readonly GameFiles _files;
    private readonly SoundSetup _setup;
    private readonly IMidiSynth? _midi;
    private readonly IPcmOutput? _output;
    private readonly Opl3 _chip = new();
    private readonly PcMachine _machine;

    /// <summary>The game clock, shared by the towns and the battle driver's timers.</summary>
    private readonly FrameTicker _ticker = new();

    /// <summary>The driver's timer; <see cref="LoadDriver"/> programs a new one for each driver.</summary>
    private GameTimer _timer = null!;

    private readonly ITimerClient _traced;
    private SoundDriver _driver;

    /// <summary>Whether the battle driver is the one loaded.</summary>
    private bool _battle;

    /// <summary>Seconds of output until the timer's next interrupt.</summary>
    private double _untilInterrupt;

    /// <summary>Requests by the tick they are due at, in tick order: (tick, battle, number).</summary>
    private readonly List<(long, bool, int)> _requests = [];

    /// <summary>The sample file the driver was last started with.</summary>
    private string? _sampleFile;

    /// <summary>The sample files read so far, null for one the install lacks.</summary>
    private readonly Dictionary<string, byte[]?> _sampleFiles = new();

    private long _ticks, _renderedFrames;

    /// <summary>The frame each of the last 4096 ticks started at, by tick % 4096.</summary>
    private readonly long[] _tickPositions = new long[4096];

    /// <summary>
    /// Who the driver is working for, on the trace: 'r' a request, 'i' an interrupt service,
    /// 'f' the frame tick, 'x' the fast tick.
    /// </summary>
    private char _context = 'r';

    /// <summary>Where the output stands between the previous chip frame (0) and the current one (1).</summary>
    private double _position;

    /// <summary>Chip frames per output frame.</summary>
    private readonly double _step;

    private int _previousLeft, _currentLeft, _previousRight, _currentRight;

    /// <summary>The MIDI message being gathered from the driver's bytes (a SysEx up to its F7).</summary>
    private readonly List<byte> _message = [];

    /// <summary>The status the next data bytes belong to (running status); 0 with none.</summary>
    private byte _status;

    private SynthAudio(GameFiles files, int sampleRate, SoundSetup setup, IMidiSynth? midi,
        Action<AudioEvent>? traced)
    {
        _files = files;
        SampleRate = sampleRate;
        _setup = setup;
        _midi = midi;
        Traced = traced;
        _traced = new TracedClient(this);
        // The card's port, IRQ and DMA put the FM ports and the DSP where the driver looks.
        _machine = new PcMachine(_chip, setup.Card);
        _machine.Mpu.MidiOut = MidiOut;
        _machine.Dsp.TransferStarted = TracedSampleSink;
        _step = Opl3.SampleRate / sampleRate;
        // Music first: the battle driver is swapped in by the first effect.
        _driver = LoadDriver(setup.TownsDriver);
    }

    /// <summary>The output's frames a second.</summary>
    public int SampleRate { get; }

    /// <summary>The output's gain, applied before clipping.</summary>
    public double Volume { get; set; } = 1;

    /// <summary>Why the driver stopped (it ran astray); from then on the output is silent.</summary>
    public string? Fault { get; private set; }

    /// <summary>Where the trace's events go, if anywhere.</summary>
    private Action<AudioEvent>? Traced { get; }

    /// <summary>
    /// One byte the driver writes to the MPU-401: traced, and gathered into whole messages for
    /// the MIDI synthesiser (running status kept; a real-time byte goes on at once).
    /// </summary>
    private void MidiOut(byte b)
    {
        TracedMidiSink(b);
        if (_midi == null) return;
        if (b >= 0xf8)
        {
            _midi.PlayShortMessage(b);
            return;
        }

        if (b == 0xf7 && _status == 0xf0)
        {
            _message.Add(b);
            _midi.PlaySysex(CollectionsMarshal.AsSpan(_message));
            _message.Clear();
            _status = 0;
            return;
        }

        if (b >= 0x80)
        {
            // A status starts a message, and drops a SysEx left unfinished.
            _message.Clear();
            _status = b;
        }
        else if (_status == 0) return;
        else if (_message.Count == 0) _message.Add(_status);
        _message.Add(b);
        if (_status == 0xf0) return;

        var length = _status switch
        {
            < 0xc0 => 3,
            < 0xe0 => 2,
            < 0xf0 or 0xf2 => 3,
            0xf1 or 0xf3 => 2,
            _ => 1,
        };
        if (_message.Count < length) return;
        // Status in the low byte, the data bytes above it.
        uint message = 0;
        for (var i = 0; i < length; i++) message |= (uint)_message[i] << (8 * i);
        _midi.PlayShortMessage(message);
        _message.Clear();
        // System messages leave no running status.
        if (_status >= 0xf0) _status = 0;
    }
}
