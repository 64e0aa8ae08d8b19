namespace Jalleren.Audio.Machine;

/// <summary>
/// The 8253 channel 0 as a driver reads it: a latch command on port 43h captures a count
/// derived from the instructions executed so far, which is then read back through port 40h
/// low byte first.
/// </summary>
internal sealed class TimerCounter(Func<long> instructions)
{
    private const int InstructionsPerCount = 4;
    private ushort _latched;
    private bool _highByte;

    public static bool Handles(int port) => port is 0x40 or 0x43;

    public byte In(int port)
    {
        // Reads alternate low byte then high byte, starting low after each latch.
        byte value = _highByte ? (byte)(_latched >> 8) : (byte)_latched;
        _highByte = !_highByte;
        return value;
    }

    public void Out(int port, byte value)
    {
        // A top nibble of 0 is a latch command for counter 0; every other control word leaves the
        // latched value alone.
        if (port == 0x43 && (value & 0xf0) == 0)
        {
            // The real counter runs down while instructions run up, hence the complement. Example:
            // 400 instructions give 100 counts, latched as FF9Bh.
            _latched = (ushort)~(instructions() / InstructionsPerCount);
            _highByte = false;
        }
    }
}
