using Jalleren.Audio.Synthesis;

namespace Jalleren.Audio.Machine;

/// <summary>
/// The MPU-401's register pair. A command on the status port queues an acknowledge byte;
/// the status read has bit 7 clear while a byte is waiting on the data port, and bytes
/// written to the data port go out as MIDI.
/// </summary>
internal sealed class Mpu401
{
    public const int DataPort = 0x330;
    public const int StatusPort = 0x331;
    private const byte Acknowledge = 0xfe;

    public Action<byte>? MidiOut { get; set; }
    public bool Uart { get; private set; }

    public static bool Handles(int port) => port is DataPort or StatusPort;

    public byte In(int port)
    {
        if (port == DataPort)
            return _input.Count > 0 ? _input.Dequeue() : Acknowledge;
        // Bit 6 stays clear, so the port always accepts writes; bit 7 is clear only while a byte
        // is queued.
        return _input.Count > 0 ? (byte)0x3f : (byte)0xbf;
    }

    public void Out(int port, byte value)
    {
        if (port == StatusPort)
        {
            // Any command replaces whatever is queued with one acknowledge; only 3Fh turns UART
            // mode on.
            Uart = value == 0x3f;
            _input.Clear();
            _input.Enqueue(Acknowledge);
            return;
        }
        MidiOut?.Invoke(value);
    }

    private readonly Queue<byte> _input = new();
}
