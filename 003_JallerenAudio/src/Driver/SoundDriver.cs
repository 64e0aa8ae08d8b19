using Jalleren.Audio.Machine;

namespace Jalleren.Audio.Driver;

/// <summary>
/// A sound driver loaded at LoadSegment with its relocations applied, and called far through
/// its entry table: start, play, stop, and the frame and fast ticks the timer drives.
/// </summary>
internal sealed class SoundDriver : ITimerClient
{
    public const ushort LoadSegment = 0x1000;
    /// <summary>
    /// Segment 2000h is linear address 20000h, the Base used in Start.
    /// </summary>
    public const ushort SampleSegment = 0x2000;
    private readonly PcMachine _machine;
    private readonly DriverImage _image;

    /// <summary>
    /// Slot numbers are checked against the driver's own FirstSlot and table count.
    /// </summary>
    private const int StartSlot = 100;
    private const int PlaySlot = 101;
    private const int StopSlot = 102;
    private const int FrameTickSlot = 103;
    private const int FastTickSlot = 104;

    public SoundDriver(PcMachine machine, byte[] file)
    {
        _machine = machine;
        // Throws InvalidDataException if the file is not an MZ image.
        _image = DriverImage.Parse(file);
        _image.LoadInto(machine.Cpu.Memory, LoadSegment);
    }

    /// <summary>
    /// Calls the driver's start entry with the sample's segment and length and the card's
    /// port, card, irq and dma.
    /// </summary>
    public void Start(SoundCardSettings card, byte[]? sample)
    {
        // The sample goes into conventional memory at SampleSegment.
        ushort sampleSegment = 0, sampleLength = 0, sampleLengthHigh = 0;
        if (sample != null)
        {
            const int Base = 0x20000;
            // Caps the sample at D0000h bytes, so it ends at F0000h, below the segment that holds
            // the return address and the IRET.
            int length = Math.Min(sample.Length, 0x100000 - Base - 0x10000);
            Array.Copy(sample, 0, _machine.Cpu.Memory, Base, length);
            sampleSegment = SampleSegment;
            sampleLength = (ushort)length;
            // The length is split into a low word and a high word. Example: 70,000 bytes gives low
            // 4,464 and high 1.
            sampleLengthHigh = (ushort)(length >> 16);
        }

        // The start call may wait on the card's interrupt, so blocks are played out while it runs.
        Call(StartSlot, waitsForCard: true, sampleSegment, sampleLength, sampleLengthHigh,
            (ushort)card.Port, (ushort)card.Card, (ushort)card.Irq, (ushort)card.Dma);
    }

    /// <returns>The play call's return value.</returns>
    public int Play(int number) => (short)Call(PlaySlot, waitsForCard: false, (ushort)number);
    public void Stop() => Call(StopSlot, waitsForCard: false);

    /// <summary>
    /// Signed, because GameTimer leaves fast mode on a negative result.
    /// </summary>
    public int FrameTick() => (short)Call(FrameTickSlot, waitsForCard: false);
    public void FastTick() => Call(FastTickSlot, waitsForCard: false);

    private ushort Call(int slot, bool waitsForCard, params ushort[] arguments) =>
        _machine.CallFar(LoadSegment, _image.EntryPoint(slot), waitsForCard, arguments);
}
