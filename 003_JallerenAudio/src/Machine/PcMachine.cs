using Jalleren.Audio.Synthesis;

namespace Jalleren.Audio.Machine;

/// <summary>
/// The machine a sound driver runs on: memory and an 8086, an interrupt mask, and the port
/// devices a driver talks to.
/// </summary>
internal sealed class PcMachine : IPortBus
{
    /// <summary>
    /// A far call returns to ReturnSegment:ReturnOffset, where the run loop stops. Every
    /// interrupt vector points to an IRET at IretOffset in the same segment until a driver
    /// sets its own.
    /// </summary>
    private const ushort ReturnSegment = 0xf000;

    private const ushort ReturnOffset = 0xfff0;
    private const ushort IretOffset = 0xff00;
    private const ushort StackSegment = 0x9000;

    /// <summary>
    /// How many instructions a call runs between checks on a card the driver may be waiting on.
    /// </summary>
    private const long BusyWaitInstructions = 20_000;

    /// <summary>A call that exceeds this many instructions has gone astray rather than worked.</summary>
    private const long RunawayInstructions = 50_000_000;

    private readonly FmPorts _fm;
    private readonly SoundBlasterDsp _dsp;
    private readonly TimerCounter _counter;
    private readonly int _irq;
    private readonly DmaController _dma = new();
    private bool _interruptPending;
    private byte _interruptMask = 0xff;
    private int _depth;
    private long _callStart;

    public const double InstructionsPerSecond = 3e6;

    /// <summary>Machine time since the outermost running call began, in seconds; 0 between calls.</summary>
    public double SecondsIntoCall =>
        _depth != 0 ? (Cpu.Instructions - _callStart) / InstructionsPerSecond : 0;

    /// <summary>The PC's speaker.</summary>
    public PcSpeaker Speaker { get; } = new();

    /// <summary>The MPU-401 a MIDI driver writes through.</summary>
    public Mpu401 Mpu { get; } = new();

    public PcMachine(Opl3 chip, SoundCardSettings card)
    {
        Cpu = new Cpu8086(this) { SoftwareInterrupt = DosAndBios };
        _irq = card.Irq;
        _fm = new(chip, card.Port);
        _dsp = new(card.Port, card.Dma, _dma, Cpu.Memory, () => _interruptPending = true)
        {
            // A transfer started partway through a call begins that far into the output.
            CallTime = () => SecondsIntoCall
        };
        _counter = new(() => Cpu.Instructions);

        // 0xCF is the IRET opcode; a vector the driver never sets returns at once.
        Cpu.Write8(ReturnSegment, IretOffset, 0xcf);  // IRET for every vector
        for (int vector = 0; vector < 256; vector++)
        {
            Cpu.Write16(0, vector * 4, IretOffset);
            Cpu.Write16(0, vector * 4 + 2, ReturnSegment);
        }

        Cpu.SetSeg(Cpu8086.SS, StackSegment);
        // The stack starts at the top of segment 9000h and grows down.
        Cpu.SetReg(Cpu8086.SP, 0xfffe);
    }

    public Cpu8086 Cpu { get; }
    public SoundBlasterDsp Dsp => _dsp;

    /// <param name="waitsForCard">
    /// Whether the driver waits on the card's interrupt, so the sample block is played out
    /// whenever the call keeps running.
    /// </param>
    public ushort CallFar(ushort segment, ushort offset, bool waitsForCard,
        params ushort[] arguments)
    {
        // Pushed last to first, so the first argument ends up just above the return address, where
        // the callee looks for it.
        for (int i = arguments.Length - 1; i >= 0; i--)
            Cpu.Push(arguments[i]);
        Cpu.Push(ReturnSegment);
        Cpu.Push(ReturnOffset);
        Cpu.SetSeg(Cpu8086.CS, segment);
        Cpu.IP = offset;
        // Sets IF so the card's interrupt can be taken while the call runs.
        Cpu.Flags |= 0x0200;
        Run(waitsForCard);
        // The far return removes only the return address; the caller drops the arguments
        // afterwards.
        Cpu.SetReg(Cpu8086.SP, (ushort)(Cpu.Reg(Cpu8086.SP) + 2 * arguments.Length));
        return Cpu.Reg(Cpu8086.AX);
    }

    /// <summary>Takes a pending card interrupt while no call is running.</summary>
    public void ServiceInterrupts()
    {
        // A set bit for the IRQ in the mask register means it is masked. Inside a call the run
        // loop delivers the interrupt itself.
        if (!_interruptPending || _depth > 0 || (_interruptMask & (1 << _irq)) != 0)
            return;
        Cpu.Flags |= 0x0200;
        // Builds an interrupt frame whose IRET lands on the return address, which stops the run
        // loop. IF is set first, so the IRET leaves interrupts enabled.
        Cpu.Push((ushort)Cpu.Flags);
        Cpu.Push(ReturnSegment);
        Cpu.Push(ReturnOffset);
        EnterInterrupt();
        Run(waitsForCard: false);
    }

    private void EnterInterrupt()
    {
        _interruptPending = false;
        // IRQs 0-7 use vectors 8-15 and IRQs 8-15 use 70h-77h. Example: IRQ 5 is vector 0Dh, IRQ
        // 10 is 72h.
        int vector = _irq < 8 ? 8 + _irq : 0x70 + _irq - 8;
        // Clears IF and TF, as the processor does on entry to an interrupt.
        Cpu.Flags &= ~0x0300;
        Cpu.IP = Cpu.Read16(0, vector * 4);
        Cpu.SetSeg(Cpu8086.CS, Cpu.Read16(0, vector * 4 + 2));
    }

    private void Run(bool waitsForCard)
    {
        // Only the outermost run sets the start, so SecondsIntoCall counts from the beginning of
        // the whole call.
        if (_depth++ == 0)
            _callStart = Cpu.Instructions;
        long start = Cpu.Instructions;
        long budget = start + BusyWaitInstructions;
        try
        {
        while (Cpu.Seg(Cpu8086.CS) != ReturnSegment || Cpu.IP != ReturnOffset)
        {
            // The pending flag is cleared only after the interrupt is entered. While interrupts
            // are off or the IRQ is masked, it stays pending.
            if (_interruptPending && Cpu.InterruptsEnabled && (_interruptMask & (1 << _irq)) == 0)
            {
                Cpu.Interrupt(_irq < 8 ? 8 + _irq : 0x70 + _irq - 8);
                _interruptPending = false;
            }

            Cpu.Step();
            if (Cpu.Halted)
                throw new InvalidOperationException("sound driver halted the processor");

            // Every BusyWaitInstructions, a driver that waits on the card gets its block played
            // out, so a loop polling for the interrupt can end. The runaway limit counts from this
            // run's start.
            if (Cpu.Instructions >= budget)
            {
                if (waitsForCard)
                    _dsp.FinishBlock();
                budget += BusyWaitInstructions;
                if (Cpu.Instructions - start > RunawayInstructions)
                    throw new InvalidOperationException("sound driver does not return " +
                        $"({Cpu.Seg(Cpu8086.CS):X4}:{Cpu.IP:X4})");
            }
        }
        }
        finally { _depth--; }
    }

    private bool DosAndBios(int vector, Cpu8086 cpu)
    {
        // Only AH=35h and AH=25h of int 21h, and int 1Ah, are answered. Other int 21h functions
        // return with carry clear and no other effect. Any other vector returns false.
        if (vector is 0x1a or 0x21)
        {
            if (vector == 0x21 && cpu.Reg8(Cpu8086.AH) == 0x35)     // get vector
            {
                byte number = cpu.Reg8(Cpu8086.AL);
                cpu.SetReg(Cpu8086.BX, cpu.Read16(0, number * 4));
                cpu.SetSeg(Cpu8086.ES, cpu.Read16(0, number * 4 + 2));
            }
            else if (vector == 0x21 && cpu.Reg8(Cpu8086.AH) == 0x25) // set vector
            {
                byte number = cpu.Reg8(Cpu8086.AL);
                cpu.Write16(0, number * 4, cpu.Reg(Cpu8086.DX));
                cpu.Write16(0, number * 4 + 2, cpu.Seg(Cpu8086.DS));
            }
            else if (vector == 0x1a)                                 // timer ticks since midnight
            {
                // Reports zero ticks since midnight.
                cpu.SetReg(Cpu8086.CX, 0);
                cpu.SetReg(Cpu8086.DX, 0);
            }
            cpu.SetFlag(Cpu8086.Carry, false);
            return true;
        }
        return false;
    }

    public byte In(ushort port)
    {
        if (_fm.Handles(port)) return _fm.In(port);
        if (_dsp.Handles(port)) return _dsp.In(port);
        if (_dma.Handles(port)) return _dma.In(port);
        if (Mpu401.Handles(port)) return Mpu.In(port);
        if (PcSpeaker.Handles(port)) return Speaker.In(port);
        if (TimerCounter.Handles(port)) return _counter.In(port);
        // Port 21h reads back the interrupt mask; ports no device claims read FFh.
        return port == 0x21 ? _interruptMask : (byte)0xff;
    }

    /// <summary>Called before a write reaches its device.</summary>
    public Action<ushort, byte>? PortWritten { get; set; }

    public void Out(ushort port, byte value)
    {
        // Sees every write, including writes to ports no device claims.
        PortWritten?.Invoke(port, value);
        if (_fm.Handles(port)) { _fm.Out(port, value); return; }
        if (_dsp.Handles(port)) { _dsp.Out(port, value); return; }
        if (_dma.Handles(port)) { _dma.Out(port, value); return; }
        if (Mpu401.Handles(port)) { Mpu.Out(port, value); return; }
        if (PcSpeaker.Handles(port)) { Speaker.Out(port, value); return; }
        // Control words on port 43h that select counter 2 go to the speaker, the rest to
        // channel 0.
        if (port == 0x43 && PcSpeaker.IsCounter2Control(value)) { Speaker.Control(value); return; }
        // This has to stay after the counter 2 test, because 43h matches here too and would
        // swallow the speaker's control words.
        if (TimerCounter.Handles(port)) { _counter.Out(port, value); return; }
        if (port == 0x21) _interruptMask = value;
    }
}
