using System.Runtime.InteropServices;
using Jalleren.Audio.Driver;
using Jalleren.Audio.Machine;
using Jalleren.Content;
using Jalleren.Platform;

namespace Jalleren.Audio;

/// <summary>
/// The game's sound driver run as the timer client, with the OPL chip, the PC speaker and the
/// sample DAC (or a MIDI synthesiser) behind it, mixed into the output.
///
/// <para>A request is queued with the tick it is due at and carried out on the driver once
/// rendering reaches that tick, so the game's calls return as soon as it is queued.</para>
///
/// <para>The driver only runs under <see cref="Render"/>'s lock, so its work never lands in
/// the middle of a render.</para>
/// </summary>
public sealed partial class SynthAudio : IAudio, IPcmSource, IGameTimer
{
    /// <summary>The sample file a piece of music plays from, if it has one.</summary>
    private static string? SampleFileFor(int piece) => piece switch
    {
        >= 47 and <= 53 => "OPENDARK.DGT",
        45 or (>= 54 and <= 56) => "ENDDARK1.DGT",
        >= 57 and <= 59 => "ENDDARK2.DGT",
        _ => null,
    };

    /// <summary>
    /// Without settings this plays a Sound Blaster at these values. No output is attached, so the
    /// caller pulls Render, and Ticks follows the rendered frames.
    /// </summary>
    public SynthAudio(GameFiles files, int sampleRate, SoundCardSettings? card = null)
        : this(files, sampleRate,
            SoundSetup.ForFmCard(files, card ?? new SoundCardSettings(SoundCard.SoundBlaster, 544, 7, 1)),
            null, null)
    {
    }

    public SynthAudio(GameFiles files, IPcmOutput output, SoundSetup setup,
        IMidiSynth? midi = null, Action<AudioEvent>? traced = null)
        : this(files, output.SampleRate, setup, midi, traced)
    {
        // Set before Start, because once started the output may call Render and Ticks.
        _output = output;
        output.Start(this);
    }

    /// <summary>The cards and engines this player plays: the game's own driver files.</summary>
    public SoundSetup Setup => _setup;

    /// <summary>Stereo frames written out so far.</summary>
    public long RenderedFrames => Interlocked.Read(ref _renderedFrames);

    /// <summary>The last tick rendering has started.</summary>
    public long RenderedTicks => Interlocked.Read(ref _ticks);

    /// <summary>
    /// The game clock the output is playing to: the last tick whose rendering the output has
    /// reached.
    /// </summary>
    public long Ticks
    {
        get
        {
            var played = _output?.FramesPlayed ?? RenderedFrames;
            lock (_tickLock)
            {
                var tick = _ticks;
                while (tick > 0 && _ticks - tick < 4095 && _tickPositions[tick % 4096] > played) tick--;
                return tick;
            }
        }
    }

    // ---- IAudio ------------------------------------------------------------------------------

    /// <summary>
    /// Whether the sound driver for a card is on the disk of this install — otherwise the game
    /// is playing without sound.
    /// </summary>
    public static bool CanPlay(GameFiles files, SoundCard card = SoundCard.SoundBlaster)
    {
        try
        {
            // Building the setup is the test. Only a missing file means no sound; any other
            // exception propagates.
            SoundSetup.ForFmCard(files,
                new SoundCardSettings(card, 544, 7, 1));
            return true;
        }
        catch (FileNotFoundException)
        {
            return false;
        }
    }

    public void PlayMusic(int tune) => Request(RequestTick, battle: false, tune);

    public void PlayMusicAt(int tune, long tick) => Request(tick, battle: false, tune);

    /// <summary>
    /// Stopping is music number 1 on the towns driver.
    /// </summary>
    public void StopMusic() => Request(RequestTick, battle: false, number: 1);

    public void PlaySound(int effect) => Request(RequestTick, battle: true, effect);

    /// <summary>
    /// Apply a cue to the driver <b>now</b>, after every queued request, and return what the
    /// driver's call returns (-1 once the player has faulted).
    /// </summary>
    public int PlayMusicNow(int tune)
    {
        // Read before taking _lock, so the file read never holds up Render.
        LoadSampleFileFor(battle: false, tune);
        lock (_lock)
        {
            if (Fault != null) return -1;
            try
            {
                // Every queued request is carried whatever its tick, so this cue lands after all
                // of them.
                CarryDue(everything: true);
                _context = 'r';
                Traced?.Invoke(new AudioEvent(AudioEventKind.Request, _ticks, _renderedFrames, _context, tune, 0));
                return Carry(battle: false, number: tune);
            }
            catch (InvalidOperationException ex)
            {
                // From here Render outputs silence and later calls return -1.
                Fault = ex.Message;
                return -1;
            }
        }
    }

    private void Request(long tick, bool battle, int number)
    {
        // The sample file is read here, on the caller's thread, so the driver's call finds it
        // cached.
        LoadSampleFileFor(battle, number);
        lock (_requestLock)
        {
            // Keep the queue in tick order, after the requests due at the same tick.
            var i = _requests.Count;
            for (; i > 0 && _requests[i - 1].Item1 > tick; i--)
            {
            }

            // Inserted rather than appended, because PlayMusicAt can stamp a tick earlier than
            // requests already queued.
            _requests.Insert(i, (tick, battle, number));
        }
    }

    /// <summary>
    /// The tick a request is stamped with: the tick the output is playing, plus the output's
    /// latency in ticks, rounded up, and one more.
    /// </summary>
    public long RequestTick => _output == null
        ? RenderedTicks
        : Ticks + (long)Math.Ceiling(_output.LatencyFrames / (double)SampleRate /
            (FrameTicker.FrameSeconds * 7 / 6)) + 1;

    private void CarryDue(bool sameDriverOnly = false, bool everything = false)
    {
        while (true)
        {
            (long Tick, bool Battle, int Number) due;
            lock (_requestLock)
            {
                if (_requests.Count == 0) break;
                var next = _requests[0];
                // The queue is in tick order, so the first request not yet due ends the pass.
                if (!everything && next.Item1 > _ticks) break;
                // From a tick callback, stop at a request for the other driver. Swapping replaces
                // _timer, so the swap is left to Interrupt or Render.
                if (sameDriverOnly && next.Item2 != _battle) break;
                due = next;
                // Removed under _requestLock, but carried outside it, so Request callers never
                // wait on the driver.
                _requests.RemoveAt(0);
            }

            _context = 'r';
            Traced?.Invoke(new AudioEvent(AudioEventKind.Request, _ticks, _renderedFrames, _context,
                due.Number, 0));
            Carry(due.Battle, due.Number);
        }
    }

    /// <summary>Run the machine's pending interrupt services, traced as interrupt work.</summary>
    private void ServiceInterrupts()
    {
        _context = 'i';
        _machine.ServiceInterrupts();
    }

    /// <summary>Follow a timer track from a tick on.</summary>
    public void Follow(TimerTrack track, long afterTick)
    {
        lock (_lock)
        {
            _ticker.Follow(track, afterTick);
        }
    }

    private void OnTickStarting(long tick)
    {
        lock (_tickLock)
        {
            _ticks = tick;
            // This records the frame each tick starts at, which Ticks compares with the frames
            // played. It shares _tickLock with Ticks so the tick and its slot always match.
            _tickPositions[tick % 4096] = _renderedFrames;
        }

        Traced?.Invoke(new AudioEvent(AudioEventKind.Tick, tick, _renderedFrames, _context, 0, 0));
    }

    private void OnTick(long tick)
    {
        CarryDue(sameDriverOnly: true);
    }

    private void Interrupt()
    {
        _timer.Interrupt(_traced);
        ServiceInterrupts();
        // Added to rather than reset, so any overshoot carries into the next interval. For
        // example, -0.00002 plus an interval of 0.01 gives 0.00998.
        _untilInterrupt += _timer.InterruptInterval;
        // Requests are carried only after the interrupt is serviced and the next one scheduled.
        CarryDue();
    }

    // ---- IPcmSource --------------------------------------------------------------------------

    // Renders at the output's rate: the FM chip's frames are interpolated to it, the MIDI
    // synthesiser renders at it.
    public void Render(Span<short> interleavedStereo)
    {
        lock (_lock)
        {
            if (Fault != null)
            {
                interleavedStereo.Clear();
                return;
            }

            try
            {
                // Due requests are applied before any frame of this buffer is mixed.
                CarryDue();
                if (_midi != null) MixMidi(interleavedStereo);
                else MixFm(interleavedStereo);
            }
            catch (InvalidOperationException ex)
            {
                // A fault silences the output from here on.
                Fault = ex.Message;
                interleavedStereo.Clear();
            }
        }
    }

    private int Carry(bool battle, int number)
    {
        // A request for the other driver swaps it first, which also clears _sampleFile.
        if (battle != _battle) SwapDriver(battle);
        var needed = SampleFileNeeded(battle, number);
        // The driver restarts only when the sample file changes and the install has it. A missing
        // file leaves the current one playing.
        if (needed != null && needed != _sampleFile && SampleFile(needed) is { } sample)
        {
            _sampleFile = needed;
            _driver.Start(_setup.Card, sample);
        }

        return _driver.Play(number);
    }

    /// <summary>
    /// The sample file a request needs, when there is one: music only, on a card that plays
    /// samples.
    /// </summary>
    private string? SampleFileNeeded(bool battle, int number)
    {
        // Battle effects never use a sample file.
        return !battle && _setup.Card.PlaysSamples ? SampleFileFor(number) : null;
    }

    /// <summary>
    /// Read (and cache) the sample file a request will install, keeping the reading out of the
    /// driver's call.
    /// </summary>
    private void LoadSampleFileFor(bool battle, int number)
    {
        if (SampleFileNeeded(battle, number) is { } file) SampleFile(file);
    }

    /// <summary>The data bytes of the file a request names (absent when the install has none).</summary>
    private byte[]? SampleFile(string name)
    {
        lock (_requestLock)
        {
            if (_sampleFiles.TryGetValue(name, out var cached)) return cached;
        }

        // Read outside the lock; a missing file is cached as null, so it is looked up only once.
        var bytes = _files.Exists(name) ? _files.Read(name) : null;
        lock (_requestLock)
        {
            // Another thread may have read it first: return the cached entry.
            _sampleFiles.TryAdd(name, bytes);
            // TryAdd keeps the first entry, so every caller gets the same array.
            return _sampleFiles[name];
        }
    }

    private void SwapDriver(bool battle)
    {
        _driver.Stop();
        _battle = battle;
        // LoadDriver also replaces _timer and restarts the interrupt countdown.
        _driver = LoadDriver(battle ? _setup.BattleDriver : _setup.TownsDriver);
        _sampleFile = null;
    }

    /// <summary>Load a driver file, start it without a sample file and program a new timer for it.</summary>
    private SoundDriver LoadDriver(byte[] file)
    {
        var driver = new SoundDriver(_machine, file);
        driver.Start(_setup.Card, null);
        _timer = new GameTimer(_ticker)
        {
            TickStarting = OnTickStarting,
            Ticked = OnTick,
        };
        _untilInterrupt = _timer.InterruptInterval;
        return driver;
    }

    // ---- FM ----

    private void MixFm(Span<short> output)
    {
        // With an odd-length span, the last slot is left untouched.
        for (int i = 0; i + 1 < output.Length; i += 2)
        {
            // Step the chip until the output position falls between two of its frames, then
            // interpolate between them.
            while (_position >= 1)
            {
                _position--;
                _previousLeft = _currentLeft;
                _previousRight = _currentRight;
                NextChipFrame(out _currentLeft, out _currentRight);
            }

            // _position stays in [0, 1) here: the fraction of the way from the previous chip frame
            // to the current one.
            var left = _previousLeft + (_currentLeft - _previousLeft) * _position;
            var right = _previousRight + (_currentRight - _previousRight) * _position;
            output[i] = Clip(left * Volume);
            output[i + 1] = Clip(right * Volume);
            _position += _step;
            Interlocked.Increment(ref _renderedFrames);
        }
    }

    /// <summary>
    /// One chip frame, with the timer interrupts due before it and the DSP and the speaker
    /// mixed in.
    /// </summary>
    private void NextChipFrame(out int left, out int right)
    {
        // The OPL chip's sample rate.
        const double chipRate = 14318180 / 288.0;

        // One chip frame is 1/49716 s (14318180 / 288). Several interrupts can fall due before one
        // frame.
        _untilInterrupt -= 1 / chipRate;
        while (_untilInterrupt <= 0) Interrupt();

        _chip.Generate(out left, out right);
        var digital = _machine.Dsp.Next(chipRate) * SampleGain +
                      (int)(_machine.Speaker.Next(chipRate) * 6000);
        ServiceInterrupts();
        // The FM output is doubled before the DAC and speaker are added. Clipping comes only after
        // Volume.
        left = left * 2 + digital;
        right = right * 2 + digital;
    }

    // ---- MIDI driver ----

    /// <summary>
    /// The MIDI synthesiser's output, rendered in chunks between the timer's interrupts, with
    /// the sample DAC added on top.
    /// </summary>
    private void MixMidi(Span<short> output)
    {
        var totalFrames = output.Length / 2;
        var done = 0;
        while (done < totalFrames)
        {
            // The tiny 1e-9 keeps float error from adding a frame: 100.0000000001 frames counts as
            // 100, not 101.
            var untilInterrupt = (int)Math.Ceiling(_untilInterrupt * SampleRate - 1e-9);
            if (untilInterrupt <= 0)
            {
                // Nothing is rendered; the count is recomputed after the interrupt moves
                // _untilInterrupt on.
                Interrupt();
                continue;
            }

            // A chunk never crosses the next interrupt.
            var chunk = Math.Min(untilInterrupt, totalFrames - done);
            var buffer = output.Slice(done * 2, chunk * 2);
            // The synthesiser renders the chunk up to the next interrupt.
            _midi!.Render(buffer);
            for (var i = 0; i < chunk; i++)
            {
                // With no chip, the DAC is stepped at the output rate.
                var digital = _machine.Dsp.Next(SampleRate) * SampleGain;
                ServiceInterrupts();
                buffer[2 * i] = Clip((buffer[2 * i] + digital) * Volume);
                buffer[2 * i + 1] = Clip((buffer[2 * i + 1] + digital) * Volume);
            }

            _untilInterrupt -= chunk / (double)SampleRate;
            done += chunk;
            // Interlocked, since RenderedFrames is read from other threads.
            Interlocked.Add(ref _renderedFrames, chunk);
        }
    }

    /// <summary>
    /// Clamped before the cast; a plain cast would wrap on overflow.
    /// </summary>
    private static short Clip(double value) => (short)Math.Clamp(value, short.MinValue, short.MaxValue);

    private void TracedMidiSink(byte b)
    {
        Traced?.Invoke(new AudioEvent(AudioEventKind.MidiByte, _ticks, _renderedFrames, _context, b, 0));
    }

    /// <summary>A sampled string's bytes transferring: the driver's call, with its write delay.</summary>
    private void TracedSampleSink(double delay, int length)
    {
        Traced?.Invoke(new AudioEvent(AudioEventKind.SampleTransfer, _ticks, _renderedFrames,
            _context, length, delay));
    }

    /// <summary>A client of the timer that stamps frame work with its driver (see <see cref="_context"/>).</summary>
    private sealed class TracedClient(SynthAudio audio) : ITimerClient
    {
        public int FrameTick()
        {
            // The context letter tags the trace events raised during this call.
            audio._context = 'f';
            return audio._driver.FrameTick();
        }

        public void FastTick()
        {
            audio._context = 'x';
            audio._driver.FastTick();
        }
    }
}
