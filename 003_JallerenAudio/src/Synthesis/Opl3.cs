/*
 * Emulates an OPL3 FM chip one sample at a time. Write decodes each register write into chip-wide
 * flags, per-operator settings or per-channel settings, and re-derives key states whenever a key
 * or rhythm bit changes. Generate advances shared clocks, a noise shift register and the tremolo
 * and vibrato positions, and steps every operator's phase and envelope. It then plays each channel
 * as a two-operator, four-operator or rhythm voice and sums the results into left and right.
 * Operators turn phases into samples through log-sine and exponential tables, adding envelope,
 * level, key-scale and tremolo attenuation in the log domain.
 */
namespace Jalleren.Audio.Synthesis;

/// <summary>
/// An emulation of the Yamaha YMF262 (OPL3) FM synthesis chip. It has
/// eighteen two-operator channels, and pairs of them can be joined into
/// four-operator voices. It also covers the OPL2-compatible mode, rhythm mode
/// with its percussion voices, the eight waveforms, tremolo, vibrato, the
/// attack/decay/sustain/release envelopes and the stereo panning bits.
/// </summary>
public sealed class Opl3
{
    /// <summary>
    /// The output rate in samples per second, a 14.31818 MHz clock divided by 288, which is about
    /// 49716.
    /// </summary>
    public const double SampleRate = 14318180.0 / 288.0;

    /// <summary>
    /// Envelope and total attenuation run from 0, which is full volume, up to this value; Operate
    /// silences an operator whose summed attenuation reaches it.
    /// </summary>
    private const int MaxAttenuation = 511;
    /// <summary>
    /// Nine channels per register bank; the nine of bank 1 only sound in OPL3 mode.
    /// </summary>
    private const int Channels = 18;

    /// <summary>
    /// Counts Generate calls; envelope steps are timed against it.
    /// </summary>
    private uint _envelopeClock;
    /// <summary>
    /// A second counter at the same rate; tremolo reads it divided by 64 and vibrato shifted down
    /// by 10.
    /// </summary>
    private uint _lfoClock;
    private bool _opl3;
    private bool _waveformSelect;
    private bool _noteSelect;
    private bool _deepTremolo;
    private bool _deepVibrato;
    private bool _rhythm;
    /// <summary>
    /// The low six bits of register 0x104. Bits 0 to 2 join channels 0-3, 1-4 and 2-5 of bank 0
    /// into four-operator voices, and bits 3 to 5 do the same for bank 1.
    /// </summary>
    private int _fourOperator;
    /// <summary>
    /// Timer flags; only register 4 changes them.
    /// </summary>
    private byte _status;
    /// <summary>
    /// Two banks of 18 operators each; OperatorAt gives an operator's index within its bank.
    /// </summary>
    private readonly Operator[] _operators = new Operator[36];
    private readonly Channel[] _channels = new Channel[Channels];
    /// <summary>
    /// A copy of every accepted write, with bank 1 from 0x100 up; UpdateKeys reads the rhythm bits
    /// of 0xBD from here.
    /// </summary>
    private readonly byte[] _registers = new byte[512];
    /// <summary>
    /// Seeded nonzero, because a shift register that starts at zero would stay at zero.
    /// </summary>
    private uint _noise = 1u;

    public Opl3()
    {
        for (int i = 0; i < _operators.Length; i++)
            _operators[i] = new Operator();
        for (int channel = 0; channel < Channels; channel++)
        {
            int bank = channel / 9;
            int index = channel % 9;
            // Channels 0 to 2 of a bank use register offsets 0 to 2, channels 3 to 5 use offsets 8
            // to 10, and channels 6 to 8 use offsets 16 to 18. The carrier is three operators
            // after the modulator. Example: channel 4 gives offset 9, modulator 7 and carrier 10.
            int first = (bank * 18) + OperatorAt[(index % 3) + ((index / 3) * 8)];
            _channels[channel] = new Channel(_operators[first], _operators[first + 3]);
            // The back link lets Advance read the channel's F-number and block.
            _operators[first].Channel = _channels[channel];
            _operators[first + 3].Channel = _channels[channel];
        }
    }

    /// <summary>Says whether the four-operator registers and the panning mean something.</summary>
    public bool Opl3Mode => _opl3;

    /// <summary>The status register, for a driver that polls for completed timers.</summary>
    public byte Status => _status;

    /// <summary>What was last written to a register, verbatim.</summary>
    public byte RegisterValue(int register) => _registers[register & 0x1FF];

    /// <summary>Writes a register of the requested bank.</summary>
    public void Write(int register, byte value)
    {
        // Bit 8 picks the bank, so 0x1A0 is register 0xA0 of bank 1; any higher bits are dropped.
        register &= 0x1FF;
        int bank = register >> 8;
        int location = register & 0xFF;
        // Bank 1 writes are dropped outside OPL3 mode, and are not stored either. The exception is
        // 0x105, so that OPL3 mode can be switched on.
        if (bank == 1 && !_opl3 && location != 0x05) return;
        _registers[register] = value;
        if (bank == 0) switch (location)
        {
            case 1: _waveformSelect = (value & 0x20) != 0; return;
            case 4:
                // Bit 7 clears all flags. Otherwise a started, unmasked timer raises its flag
                // together with bit 7 as soon as it is started: 0xC0 for timer 1 and 0xA0 for
                // timer 2.
                if ((value & 0x80) != 0) _status = 0;
                else
                {
                    if ((value & 0x01) != 0 && (value & 0x40) == 0) _status |= 0xC0;
                    if ((value & 0x02) != 0 && (value & 0x20) == 0) _status |= 0xA0;
                }
                return;
            case 8: _noteSelect = (value & 0x40) != 0; return;
            // Besides the depth flags, this register holds the rhythm key bits, so key states are
            // recomputed.
            case 0xBD:
                _deepTremolo = (value & 0x80) != 0;
                _deepVibrato = (value & 0x40) != 0;
                _rhythm = (value & 0x20) != 0;
                UpdateKeys();
                return;
        }
        else switch (location)
        {
            case 0x04: _fourOperator = value & 0x3F; return;
            // Only bit 0 counts; clearing it hides bank 1 and the panning bits again.
            case 0x05: _opl3 = (value & 0x01) != 0; return;
        }
        // Operator registers. The low five bits address the operator: gap offsets hit -1 entries,
        // and offsets 0x16 and above fail the length check.
        if (location is >= 0x20 and <= 0x95 or >= 0xE0)
        {
            int index = location & 0x1F;
            if (index >= OperatorAt.Length || OperatorAt[index] < 0) return;
            Operator op = _operators[(bank * 18) + OperatorAt[index]];
            switch (location & 0xE0)
            {
                case 0x20:
                    op.Tremolo = (value & 0x80) != 0;
                    op.Vibrato = (value & 0x40) != 0;
                    op.Sustained = (value & 0x20) != 0;
                    op.KeyScaleRate = (value & 0x10) != 0;
                    // The multiple is stored doubled so that field 0, a half, stays whole; Advance
                    // halves the phase step to make up for it.
                    op.Multiplier = MultiplierTimesTwo[value & 0x0F];
                    break;
                case 0x40:
                    // KSL field 0 maps to 8, which Advance reads as no scaling; fields 1, 2 and 3
                    // become shifts of 1, 2 and 0.
                    op.KeyScaleLevel = KeyScaleShift[value >> 6];
                    // The six-bit level times four, on the same 0..511 scale as the envelope; 63
                    // gives 252.
                    op.TotalLevel = (value & 0x3F) << 2;
                    break;
                case 0x60:
                    op.AttackRate = value >> 4;
                    op.DecayRate = value & 0x0F;
                    break;
                case 0x80:
                    // The sustain nibble times 16 on the envelope scale, except 15, which becomes
                    // 0x1F0 (496) rather than 240.
                    op.SustainLevel = (value >> 4) == 0x0F ? 0x1F0 : (value >> 4) << 4;
                    op.ReleaseRate = value & 0x0F;
                    break;
                default: op.Waveform = value & 0x07; break;
            }
            return;
        }
        if (location is >= 0xA0 and <= 0xA8 or >= 0xB0 and <= 0xB8 or >= 0xC0 and <= 0xC8)
        {
            // The low nibble, 0 to 8, picks the channel within the bank.
            Channel channel = _channels[(bank * 9) + (location & 0x0F)];
            switch (location & 0xF0)
            {
                // The F-number is ten bits: the low eight come from here and the top two from
                // 0xB0-0xB8.
                case 0xA0: channel.Number = (channel.Number & 0x300) | value; break;
                case 0xB0:
                    channel.Number = (channel.Number & 0xFF) | ((value & 0x03) << 8);
                    channel.Block = (value >> 2) & 0x07;
                    channel.KeyOn = (value & 0x20) != 0;
                    // SetKey acts only on an edge, so recomputing every key leaves channels whose
                    // key is unchanged playing on.
                    UpdateKeys();
                    break;
                default:
                    channel.Feedback = (value >> 1) & 0x07;
                    channel.Additive = (value & 0x01) != 0;
                    // Outside OPL3 mode these bits are stored, but Generate ignores them.
                    channel.Left = (value & 0x10) != 0;
                    channel.Right = (value & 0x20) != 0;
                    break;
            }
        }
    }

    /// <summary>
    /// Sets each operator's key from its channel's key bit. For channels six to eight of bank 0 in
    /// rhythm mode, the rhythm bits are ORed in as well.
    /// </summary>
    private void UpdateKeys()
    {
        byte register = _registers[0xBD];
        for (int channel = 0; channel < Channels; channel++)
        {
            Channel calls = _channels[channel];
            // In rhythm mode, the rhythm bits key the operators of channels six
            // to eight as well as the channels' own key bits.
            bool keyOn = calls.KeyOn;
            bool carrierKeyOn = calls.KeyOn;
            if (_rhythm && channel is >= 6 and <= 8)
                switch (channel)
                {
                    case 6:
                        // Bit 0x10 keys both bass-drum operators.
                        keyOn |= (register & 0x10) != 0;
                        carrierKeyOn |= (register & 0x10) != 0;
                        break;
                    case 7:
                        // The hi-hat bit 0x01 keys the modulator and the snare bit 0x08 keys the
                        // carrier.
                        keyOn |= (register & 0x01) != 0;
                        carrierKeyOn |= (register & 0x08) != 0;
                        break;
                    default:
                        // The tom-tom bit 0x04 keys the modulator and the cymbal bit 0x02 keys the
                        // carrier.
                        keyOn |= (register & 0x04) != 0;
                        carrierKeyOn |= (register & 0x02) != 0;
                        break;
                }
            calls.Modulator.SetKey(keyOn);
            calls.Carrier.SetKey(carrierKeyOn);
        }
    }

    /// <summary>
    /// Generates one sample of both outputs.
    /// </summary>
    public void Generate(out int left, out int right)
    {
        _envelopeClock++;
        _lfoClock++;
        // The noise generator: a shift register with feedback taps.
        _noise = (_noise & 1) != 0 ? (_noise >> 1) ^ 0x00400181u : _noise >> 1;
        // The tremolo is a triangle over 210 steps, one step every 64 samples.
        int tremoloPosition = (int)(_lfoClock / 64 % 210);
        // A triangle that rises from 0 to 104 and falls back; position 150 gives 59. Deep tremolo
        // then spans 0..26 attenuation steps, and shallow tremolo spans 0..6.
        int tremolo = tremoloPosition < 105 ? tremoloPosition : 209 - tremoloPosition;
        tremolo = _deepTremolo ? tremolo >> 2 : tremolo >> 4;
        // Eight vibrato positions, each held for 1024 samples.
        int vibratoPosition = (int)((_lfoClock >> 10) & 7);

        // Every operator is advanced, including those whose channel is not played this sample.
        foreach (Operator calls in _operators)
            calls.Advance(_envelopeClock, vibratoPosition, _deepVibrato, _noteSelect);

        left = right = 0;
        for (int channel = 0; channel < Channels; channel++)
        {
            // The channels of bank 1 are silent outside OPL3 mode.
            if (channel >= 9 && !_opl3) break;
            Channel calls = _channels[channel];
            // A channel that is the second half of a four-operator pair is
            // played together with the first half, three channels before it.
            int pair = channel % 9;
            int value;
            // Example: channel 13 is pair 4 of bank 1, which is bit 1 + 3 = 4; if that bit is set,
            // channel 10 has already played it.
            if (_opl3 && pair is >= 3 and <= 5 && (_fourOperator & (1 << (pair - 3 + ((channel / 9) * 3)))) != 0)
                continue;
            // Channel 10 checks the same bit 4 and plays itself with channel 13 as a four-operator
            // voice.
            if (_opl3 && pair <= 2 && (_fourOperator & (1 << (pair + ((channel / 9) * 3)))) != 0)
                value = FourOperator(calls, _channels[channel + 3], tremolo);
            else if (_rhythm && channel is >= 6 and <= 8)
                value = Rhythm(channel, tremolo);
            else
                value = TwoOperator(calls, tremolo);
            // Outside OPL3 mode both outputs get every channel; in OPL3 mode
            // the two panning bits choose.
            if (!_opl3 || calls.Left) left += value;
            if (!_opl3 || calls.Right) right += value;
        }
    }

    /// <summary>
    /// The modulator's feedback: its last two outputs summed and shifted down
    /// according to the channel's feedback level.
    /// </summary>
    private int FeedbackOf(Channel channel) =>
        channel.Feedback == 0 ? 0 : (channel.Modulator.Previous + channel.Modulator.Output) >> (9 - channel.Feedback);

    private int TwoOperator(Channel channel, int tremolo)
    {
        // Feedback level 7 shifts the sum of the last two outputs down by 2, and level 1 shifts it
        // down by 8.
        int modulator = Operate(channel.Modulator, channel.Modulator.PhaseIndex + FeedbackOf(channel), tremolo);
        // Stored after use, so on the next sample FeedbackOf sees this output as Output and the
        // one before as Previous.
        channel.Modulator.Remember(modulator);
        return channel.Additive
            ? modulator + Operate(channel.Carrier, channel.Carrier.PhaseIndex, tremolo)
            : Operate(channel.Carrier, channel.Carrier.PhaseIndex + modulator, tremolo);
    }

    /// <summary>
    /// The two connection bits choose how four operators combine. Only operator 1 has feedback, and
    /// only its output is remembered.
    /// </summary>
    private int FourOperator(Channel first, Channel second, int tremolo)
    {
        int outputOne = Operate(first.Modulator, first.Modulator.PhaseIndex + FeedbackOf(first), tremolo);
        first.Modulator.Remember(outputOne);
        Operator firstCarrier = first.Carrier;
        Operator secondModulator = second.Modulator, secondCarrier = second.Carrier;
        switch ((first.Additive ? 1 : 0) | (second.Additive ? 2 : 0))
        {
            // Both bits clear: one chain, 1 into 2 into 3 into 4.
            case 0:
            {
                int outputTwo = Operate(firstCarrier, firstCarrier.PhaseIndex + outputOne, tremolo);
                int outputThree = Operate(secondModulator, secondModulator.PhaseIndex + outputTwo, tremolo);
                return Operate(secondCarrier, secondCarrier.PhaseIndex + outputThree, tremolo);
            }
            // Only the second bit set: two chains, 1 into 2 plus 3 into 4.
            case 2:
            {
                int outputThree = Operate(secondModulator, secondModulator.PhaseIndex, tremolo);
                return Operate(firstCarrier, firstCarrier.PhaseIndex + outputOne, tremolo)
                    + Operate(secondCarrier, secondCarrier.PhaseIndex + outputThree, tremolo);
            }
            // Only the first bit set: operator 1 alone, plus the chain 2 into 3 into 4.
            case 1:
            {
                int outputTwo = Operate(firstCarrier, firstCarrier.PhaseIndex, tremolo);
                int outputThree = Operate(secondModulator, secondModulator.PhaseIndex + outputTwo, tremolo);
                return outputOne + Operate(secondCarrier, secondCarrier.PhaseIndex + outputThree, tremolo);
            }
            // Both bits set: operator 1, the pair 2 into 3, and operator 4, summed.
            default:
            {
                int outputTwo = Operate(firstCarrier, firstCarrier.PhaseIndex, tremolo);
                return outputOne + Operate(secondModulator, secondModulator.PhaseIndex + outputTwo, tremolo)
                    + Operate(secondCarrier, secondCarrier.PhaseIndex, tremolo);
            }
        }
    }

    /// <summary>
    /// One rhythm sample for one of the channels six to eight. Channel six is
    /// the bass drum. Channel seven is the hi-hat and the snare drum. Channel
    /// eight is the tom-tom and the cymbal. The hi-hat, snare and cymbal take
    /// their phase from the noise and from the hi-hat and cymbal phases.
    /// </summary>
    private int Rhythm(int channel, int tremolo)
    {
        Operator hihat = _channels[7].Modulator;
        Operator cymbal = _channels[8].Carrier;
        int hihatPhase = hihat.PhaseIndex;
        int cymbalPhase = cymbal.PhaseIndex;
        // Mixes bits of both phases into one flag; together with the noise bit, this flag picks
        // the fixed phases below.
        bool major = (((hihatPhase >> 2) ^ (hihatPhase >> 7) | (hihatPhase >> 3)) & 1) != 0
            || (((cymbalPhase >> 3) ^ (cymbalPhase >> 5)) & 1) != 0;
        bool noiseBit = (_noise & 1) != 0;
        switch (channel)
        {
            case 6:
            {
                Channel drum = _channels[6];
                // The bass drum runs like a two-operator channel with feedback; it is doubled like
                // every rhythm voice.
                int modulator = Operate(drum.Modulator, drum.Modulator.PhaseIndex + FeedbackOf(drum), tremolo);
                drum.Modulator.Remember(modulator);
                // Rhythm-mode operators follow their channel's connection bit.
                return (drum.Additive
                    ? Operate(drum.Carrier, drum.Carrier.PhaseIndex, tremolo)
                    : Operate(drum.Carrier, drum.Carrier.PhaseIndex + modulator, tremolo)) * 2;
            }
            case 7:
            {
                // The hi-hat gets one of four fixed phases, picked by the flag and the noise bit.
                int hihatPhaseValue = major ? (noiseBit ? 0x2D0 : 0x234) : (noiseBit ? 0x034 : 0x0D0);
                // Bit 8 of the hi-hat phase picks 0x200 or 0x100 for the snare, and a set noise
                // bit turns these into 0x300 or 0x000.
                int cymbalTop = (((hihatPhase & 0x100) != 0 ? 0x200 : 0x100) ^ (noiseBit ? 0x100 : 0x000));
                return (Operate(hihat, hihatPhaseValue, tremolo)
                    + Operate(_channels[7].Carrier, cymbalTop, tremolo)) * 2;
            }
            default:
            {
                // The tom-tom reads its own phase, while the cymbal gets 0x300 or 0x100 from the
                // flag.
                Operator drum2 = _channels[8].Modulator;
                return (Operate(drum2, drum2.PhaseIndex, tremolo)
                    + Operate(cymbal, major ? 0x300 : 0x100, tremolo)) * 2;
            }
        }
    }

    /// <summary>
    /// One operator's output. Its envelope, total level, key scaling and
    /// tremolo are summed into an attenuation, which is then applied to the
    /// selected waveform.
    /// </summary>
    private int Operate(Operator op, int phase, int tremolo)
    {
        // All four terms share the envelope's scale. For example, total level 252 plus envelope
        // 260 reaches 512 and mutes the operator.
        int attenuation = op.Envelope + op.TotalLevel + op.KeyScaleAttenuation + (op.Tremolo ? tremolo : 0);
        if (attenuation >= MaxAttenuation) return 0;
        // OPL3 mode allows all eight waveforms. OPL2 mode allows the first four only after bit 5
        // of register 1 is set, and uses the sine otherwise.
        int waveform = _opl3 ? op.Waveform : (_waveformSelect ? op.Waveform & 3 : 0);
        // The phase wraps to ten bits. The shift makes each attenuation step 8 log-sine units, so
        // 32 steps halve the output.
        return Wave(waveform, phase & 1023, attenuation << 3);
    }

    /// <summary>
    /// Reads the waveform. It decides where to flip the sign, which quarter
    /// of the log-sine to read, and where to go silent for the rest.
    /// </summary>
    internal static int Wave(int waveform, int phase, int attenuation)
    {
        int sample;
        bool flip = false;
        switch (waveform)
        {
            case 0:
                // Sine: negative in the second half.
                flip = (phase & 512) != 0;
                sample = Quarter(phase);
                break;
            case 1:
                // Half-sine: silent in the second half.
                if ((phase & 512) != 0) return 0;
                sample = Quarter(phase);
                break;
            case 2:
                // Absolute sine: both halves positive.
                sample = Quarter(phase);
                break;
            case 3:
                // Only the rising quarter of each half sounds.
                if ((phase & 256) != 0) return 0;
                sample = LogSine[phase & 255];
                break;
            case 4:
                if ((phase & 512) != 0) return 0;
                flip = (phase & 256) != 0;
                // Double-rate sine within the first half: doubling the phase runs a whole sine,
                // and bit 8 sets its sign.
                sample = Quarter(phase << 1);
                break;
            case 5:
                if ((phase & 512) != 0) return 0;
                sample = Quarter(phase << 1);
                break;
            case 6:
                flip = (phase & 512) != 0;
                // Square: log value 0 is full amplitude, and the half sets the sign.
                sample = 0;
                break;
            default:
                flip = (phase & 512) != 0;
                // A ramp in the log domain. Attenuation grows with phase through the first half,
                // and the complement makes it shrink back through the second half.
                sample = ((flip ? ~phase : phase) & MaxAttenuation) << 3;
                break;
        }
        int total = sample + attenuation;
        // 26 or more halvings leave nothing; 6656 is 26 times 256.
        if (total >= 256 * 26) return 0;
        // The low byte is a fraction of a power of two. The table gives the mantissa and bit 10
        // its leading one. Example: total 0 reads Exponent[255] = 1018, giving 2042, doubled to
        // 4084; total 256 halves that to 2042.
        int magnitude = Exponent[(~total) & 255] | 1024;
        magnitude <<= 1;
        magnitude >>= total >> 8;
        return flip ? -magnitude : magnitude;
    }

    /// <summary>
    /// Phase bits 0-7 read a rising quarter, mirrored when bit 8 is set, so one table covers half a
    /// period.
    /// </summary>
    private static int Quarter(int phase) =>
        (phase & 256) == 0 ? LogSine[phase & 255] : LogSine[(~phase) & 255];

    /// <summary>The log-sine: for each n, 256 * -log2(sin((n + 0.5) * pi / 512)), rounded to whole.</summary>
    private static ushort[] BuildLogSine()
    {
        ushort[] table = new ushort[256];
        // Entry 0, a sine near zero, is about 2137, and entry 255 is 0.
        for (int n = 0; n < 256; n++)
            table[n] = (ushort)Math.Round(-Math.Log2(Math.Sin((n + 0.5) * Math.PI / 512.0)) * 256.0);
        return table;
    }

    /// <summary>The exponential: 2 ^ (n / 256) - 1 times 1024, rounded.</summary>
    private static ushort[] BuildExponent()
    {
        ushort[] table = new ushort[256];
        // Entry 0 is 0 and entry 255 is 1018.
        for (int n = 0; n < 256; n++)
            table[n] = (ushort)Math.Round((Math.Pow(2, n / 256.0) - 1) * 1024.0);
        return table;
    }

    private static readonly ushort[] LogSine = BuildLogSine();
    private static readonly ushort[] Exponent = BuildExponent();
    /// <summary>
    /// Field 0 gives 1, which is a half doubled; fields 11, 13 and 15 repeat the values before
    /// them.
    /// </summary>
    private static readonly int[] MultiplierTimesTwo = { 1, 2, 4, 6, 8, 10, 12, 14, 16, 18, 20, 20, 24, 24, 30, 30 };
    /// <summary>
    /// Indexed by the top four bits of the F-number; Advance multiplies the value by four.
    /// </summary>
    private static readonly int[] KeyScaleLevelBase = { 0, 32, 40, 45, 48, 51, 53, 55, 56, 58, 59, 60, 61, 62, 63, 64 };
    private static readonly int[] KeyScaleShift = { 8, 1, 2, 0 };
    /// <summary>
    /// One row per fraction, the low two bits of the effective rate, and one column per clock step.
    /// The rows hold four to seven ones out of eight, so a higher fraction steps more often.
    /// </summary>
    private static readonly byte[,] EnvelopeSteps =
    {
        { 0, 1, 0, 1, 0, 1, 0, 1 },
        { 0, 1, 0, 1, 1, 1, 0, 1 },
        { 0, 1, 1, 1, 0, 1, 1, 1 },
        { 0, 1, 1, 1, 1, 1, 1, 1 },
    };
    /// <summary>
    /// Maps the low five bits of an operator register to an operator within a bank; -1 marks unused
    /// offsets.
    /// </summary>
    private static readonly int[] OperatorAt =
        { 0, 1, 2, 3, 4, 5, -1, -1, 6, 7, 8, 9, 10, 11, -1, -1, 12, 13, 14, 15, 16, 17 };

    private sealed class Channel
    {
        public Channel(Operator modulator, Operator carrier)
        {
            Modulator = modulator;
            Carrier = carrier;
            Left = true;
            Right = true;
        }

        public Operator Modulator { get; }
        public Operator Carrier { get; }
        public int Number { get; set; }
        public int Block { get; set; }
        public bool KeyOn { get; set; }
        public int Feedback { get; set; }
        public bool Additive { get; set; }
        public bool Left { get; set; }
        public bool Right { get; set; }
    }

    private sealed class Operator
    {
        /// <summary>
        /// A 20-bit accumulator whose top ten bits are the waveform phase.
        /// </summary>
        private uint _phase;
        private bool _key;
        /// <summary>
        /// Starts in release at full attenuation, so an operator is silent until it is first keyed.
        /// </summary>
        private Stage _stage = Stage.Release;

        public Channel Channel { get; set; } = null!;
        public bool Tremolo { get; set; }
        public bool Vibrato { get; set; }
        public bool Sustained { get; set; }
        public bool KeyScaleRate { get; set; }
        public int TotalLevel { get; set; }
        public int AttackRate { get; set; }
        public int DecayRate { get; set; }
        public int SustainLevel { get; set; }
        public int ReleaseRate { get; set; }
        public int Waveform { get; set; }
        /// <summary>
        /// The default of 1 equals multiple field 0, doubled.
        /// </summary>
        public int Multiplier { get; set; } = 1;
        /// <summary>
        /// The default of 8 means no level scaling, as for KSL field 0.
        /// </summary>
        public int KeyScaleLevel { get; set; } = 8;
        public int KeyScaleAttenuation { get; private set; }
        public int Envelope { get; private set; } = MaxAttenuation;
        public int PhaseIndex => (int)(_phase >> 10);
        public int Output { get; private set; }
        public int Previous { get; private set; }

        public void Remember(int output)
        {
            Previous = Output;
            Output = output;
        }

        public void SetKey(bool on)
        {
            // Only a rising edge restarts the phase and the attack, and a falling edge starts the
            // release; a repeated state changes nothing.
            if (on && !_key)
            {
                _phase = 0;
                _stage = Stage.Attack;
            }
            else if (!on && _key)
            {
                _stage = Stage.Release;
            }
            _key = on;
        }

        public void Advance(uint clock, int vibratoPosition, bool deepVibrato, bool noteSelect)
        {
            int number = Channel.Number;
            int block = Channel.Block;
            // Example: F-number 0x200 at block 4 gives 56 * 4 - 4 * 32 = 96, which shift 1 makes
            // 48 and shift 2 makes 24. A result of zero or less is not applied.
            int scale = (KeyScaleLevelBase[number >> 6] * 4) - ((8 - block) << 5);
            KeyScaleAttenuation = scale <= 0 || KeyScaleLevel == 8 ? 0 : scale >> KeyScaleLevel;

            if (Vibrato)
            {
                int range = (number >> 7) & 7;
                // The range is F-number bits 7-9. Positions 0 to 3 add nothing, half, all and half
                // of it, and positions 4 to 7 subtract the same. Example: 0x200 has range 4, so
                // position 2 adds 4 with deep vibrato and 2 without.
                int offset = (vibratoPosition & 3) switch
                {
                    0 => 0,
                    1 or 3 => range >> 1,
                    _ => range,
                };
                if (!deepVibrato) offset >>= 1;
                number += vibratoPosition >= 4 ? -offset : offset;
            }
            // Example: 0x200 at block 4 with field 1 (stored as 2) gives 4096 * 2 = 8192 per
            // sample, so the 20-bit phase wraps every 128 samples.
            _phase = (_phase + (uint)(((number << block) >> 1) * Multiplier)) & 0xFFFFF;

            // Sustain holds when the sustained bit is set, and otherwise falls at the release
            // rate.
            int rate = _stage switch
            {
                Stage.Attack => AttackRate,
                Stage.Decay => DecayRate,
                Stage.Sustain => Sustained ? 0 : ReleaseRate,
                _ => ReleaseRate,
            };
            int step = 0;
            if (rate != 0)
            {
                // Block times two plus one F-number bit: bit 8 with note select, bit 9 without.
                // Without key-scale rate, only the top two bits of this value count.
                int keyScale = (block << 1) | ((number >> (noteSelect ? 8 : 9)) & 1);
                int effective = Math.Min(63, (rate * 4) + (KeyScaleRate ? keyScale : keyScale >> 2));
                int shift = effective >> 2;
                int fraction = effective & 3;
                // Example: rate 4, block 4, F-number 0x200, no KSR gives key scale 9, which adds
                // 2, so effective 18, shift 4, fraction 2: a step is read from row 2 every 256
                // samples.
                if (shift < 12)
                {
                    int wait = 12 - shift;
                    if (((int)clock & ((1 << wait) - 1)) == 0)
                        step = EnvelopeSteps[fraction, (int)(clock >> wait) & 7];
                }
                else
                {
                    // Shifts 12 to 15 step every sample, multiplying the table's 0 or 1 by up to
                    // 8.
                    step = EnvelopeSteps[fraction, (int)clock & 7] << (shift - 12);
                }
                // An effective attack of 60 or more jumps to full volume, and the switch below
                // moves to decay in this same call.
                if (_stage == Stage.Attack && effective >= 60) Envelope = 0;
            }

            switch (_stage)
            {
                case Stage.Attack:
                    if (Envelope == 0)
                    {
                        _stage = Stage.Decay;
                        return;
                    }
                    if (step != 0)
                    {
                        // ~Envelope is -(Envelope + 1), so each step cuts about an eighth: 511
                        // drops by 64 to 447, and any positive value drops by at least 1.
                        Envelope += (~Envelope * step) >> 3;
                        if (Envelope <= 0)
                        {
                            Envelope = 0;
                            _stage = Stage.Decay;
                        }
                    }
                    break;
                case Stage.Decay:
                    // Decay ends once the envelope reaches the sustain level, for example 496 for
                    // nibble 15.
                    if (Envelope >= SustainLevel)
                    {
                        _stage = Stage.Sustain;
                        return;
                    }
                    Envelope = Math.Min(MaxAttenuation, Envelope + step);
                    break;
                default:
                    // Sustain and release climb by the step until full attenuation; a held sustain
                    // has rate 0 and so a step of 0.
                    Envelope = Math.Min(MaxAttenuation, Envelope + step);
                    break;
            }
        }
    }

    /// <summary>
    /// The envelope stages. Advance picks the rate for the current stage and moves Attack to Decay
    /// to Sustain; SetKey sends an operator to Attack or Release.
    /// </summary>
    private enum Stage
    {
        Attack,
        Decay,
        Sustain,
        Release,
    }
}
