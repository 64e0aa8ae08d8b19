namespace Jalleren.Audio.Machine;

/// <summary>
/// The PC speaker: the 8253's counter 2 gated by bit 0 of port 61h and connected to the
/// speaker by bit 1. The counter's square wave is averaged over each output sample and
/// passed through a filter that removes its DC level.
/// </summary>
internal sealed class PcSpeaker
{
    public const double PitClock = 1_193_182;

    private byte _port61;
    private int _lowByte;
    private double _remaining;
    private double _filterIn;
    private double _filterOut;

    /// <summary>Ports 42h, counter 2's data, and 61h.</summary>
    public static bool Handles(int port) => port is 0x42 or 0x61;

    /// <summary>Whether a control word on port 43h selects counter 2.</summary>
    public static bool IsCounter2Control(byte value) => value >> 6 == 2;

    /// <summary>
    /// Bit 5 shows counter 2's output; the low four bits read back what was written.
    /// </summary>
    public byte In(int port) => port == 0x61 ? (byte)((_port61 & 0x0f) | (_outputHigh ? 0x20 : 0)) : (byte)0xff;

    public void Out(int port, byte value)
    {
        if (port == 0x61)
        {
            bool wasEnabled = (_port61 & 1) != 0;
            _port61 = value;
            // Only a rising edge of the gate restarts the counter, beginning with a high half.
            if ((value & 1) != 0 && !wasEnabled)
                StartHalf(high: true, restart: true);
            return;
        }

        // The timer's registers are reached through a data port that takes the low byte
        // first, so a count is always two writes.
        if (_lowByteNext) { _lowByte = value; _lowByteNext = false; return; }
        _lowByteNext = true;
        int low = _lowByte | (value << 8);
        // A count of 0 stands for 65536, the counter's full range.
        int count = low == 0 ? 65536 : low;
        if (_waitingForCount)
        {
            // The first count after a control word starts the counter at once.
            _waitingForCount = false;
            _reload = count;
            _pendingReload = -1;
            StartHalf(high: true, restart: true);
            return;
        }
        // Otherwise the new count takes effect at the start of the next half-period.
        _pendingReload = count;
    }

    /// <summary>A control word for counter 2.</summary>
    public void Control(byte value)
    {
        if ((value & 0x30) == 0) return;    // latch command: no count follows
        _lowByteNext = true;
        _waitingForCount = true;
        _outputHigh = true;
    }

    /// <summary>One output sample at <paramref name="outputRate"/>, filtered.</summary>
    public double Next(double outputRate)
    {
        // PIT counts per output sample. Example: at 44,100 Hz, about 27.06.
        double raw = Level(PitClock / outputRate);
        const double Cutoff = 188.49555921538757; // 2π·30
        // A one-pole high-pass filter near 30 Hz that takes the speaker's DC level out. At 44,100
        // Hz the feedback factor is about 0.9957.
        double filtered = raw - _filterIn + _filterOut * (1.0 - Cutoff / outputRate);
        _filterIn = raw;
        _filterOut = filtered;
        return filtered;
    }

    private double Level(double counts)
    {
        bool gate = (_port61 & 2) != 0;     // bit 1 connects the timer output to the speaker
        bool timer = (_port61 & 1) != 0;    // bit 0 gates channel 2 itself
        if (!timer || _waitingForCount)
        {
            if (!timer) _outputHigh = true;   // the gate falling leaves the output high
            return gate ? (_outputHigh ? 1.0 : -1.0) : 0.0;
        }

        double sum = 0;
        double left = counts;
        while (left > 0)
        {
            double span = Math.Min(left, _remaining);
            sum += _outputHigh ? span : -span;
            left -= span;
            _remaining -= span;
            if (_remaining <= 0)
            {
                // A count written while the counter runs takes effect only at a half-period
                // boundary.
                if (_pendingReload >= 0) { _reload = _pendingReload; _pendingReload = -1; }
                StartHalf(!_outputHigh, restart: false);
            }
        }
        // The average over the sample, between -1 and 1.
        return gate ? sum / counts : 0.0;
    }

    private void StartHalf(bool high, bool restart)
    {
        _outputHigh = high;
        // An odd reload makes the high half one count longer. Example: 5 gives 3 high and 2 low.
        // The floor of 1 keeps a reload of 1 from giving a zero-length half that would loop
        // forever.
        int half = Math.Max(1, high ? (_reload + 1) / 2 : _reload / 2);
        // When not restarting, the overshoot (zero or negative) is carried into the new half, so
        // the period does not drift.
        _remaining = restart ? half : _remaining + half;
    }

    private int _reload = 65536;
    private int _pendingReload = -1;
    private bool _lowByteNext = true;
    private bool _waitingForCount = true;
    private bool _outputHigh = true;
}
