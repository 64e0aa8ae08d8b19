using Jalleren.Audio.Synthesis;

namespace Jalleren.Audio.Machine;

/// <summary>
/// The OPL3's ports as a driver reaches them: 388h-38Bh, and the Sound Blaster's base to
/// base+3 and base+8 and base+9. An even port latches a register index and the odd port
/// after it writes that register; the second pair of ports reaches the second bank.
/// </summary>
internal sealed class FmPorts
{
    private readonly int _soundBlasterBase;
    /// <summary>
    /// One latched index per bank, so writing one bank leaves the other bank's index alone.
    /// </summary>
    private readonly int[] _index = new int[2];

    public FmPorts(Opl3 chip, int soundBlasterBase)
    {
        _soundBlasterBase = soundBlasterBase;
        Chip = chip;
    }

    public Opl3 Chip { get; }
    /// <summary>
    /// &amp;&amp; binds tighter than ||, so each range test stays whole.
    /// </summary>
    public bool Handles(int port) =>
        port is >= 0x388 and <= 0x38b
        || port >= _soundBlasterBase && port <= _soundBlasterBase + 3
        || port == _soundBlasterBase + 8 || port == _soundBlasterBase + 9;

    /// <summary>
    /// Every FM port reads back the chip's status.
    /// </summary>
    public byte In(int port) => Chip.Status;

    public void Out(int port, byte value)
    {
        // Folds each port range to offsets 0-3. Example: with base 220h, port 229h gives offset 1,
        // the first bank's data port.
        int offset = port is >= 0x388 and <= 0x38b ? port - 0x388
            : port >= _soundBlasterBase + 8 ? port - _soundBlasterBase - 8
            : port - _soundBlasterBase;
        // Offsets 0-1 reach bank 0 and offsets 2-3 reach bank 1.
        int bank = offset >> 1;
        if ((offset & 1) == 0)
        {
            _index[bank] = value;
            return;
        }
        // The bank goes into bit 8 of the register number. Example: bank 1, index 05h writes
        // register 105h.
        Chip.Write(bank << 8 | _index[bank], value);
    }
}

/// <summary>
/// The 8237 DMA controller's first four channels: address and count registers, page
/// registers, masks and modes, read a byte at a time by the Sound Blaster.
/// </summary>
internal sealed class DmaController
{
    private readonly DmaChannel[] _channels = { new(), new(), new(), new() };
    /// <summary>
    /// One byte flip-flop shared by every channel; ports 0Ch and 0Dh reset it to the low byte.
    /// </summary>
    private bool _highByte;

    /// <summary>
    /// The index is the channel number: 87h for channel 0, 83h for 1, 81h for 2, 82h for 3.
    /// </summary>
    private static readonly int[] PagePorts = { 0x87, 0x83, 0x81, 0x82 };

    public bool Handles(int port) => port is >= 0x0 and <= 0xf || Array.IndexOf(PagePorts, port) >= 0;

    public byte In(int port)
    {
        // Ports 8-Fh always read 0.
        if (port >= 0x8) return 0;   // the controller's request and status registers
        // Port >> 1 selects the channel; even ports read the address and odd ports read the count.
        // Example: port 5 is channel 2's count.
        var channel = _channels[port >> 1];
        ushort value = (port & 1) == 0 ? channel.Address : channel.Count;
        byte result = _highByte ? (byte)(value >> 8) : (byte)value;
        _highByte = !_highByte;
        return result;
    }

    public void Out(int port, byte value)
    {
        int page = Array.IndexOf(PagePorts, port);
        if (page >= 0) { _channels[page].Page = value; return; }
        if (port < 8)
        {
            var channel = _channels[port >> 1];
            if ((port & 1) == 0)
            {
                channel.BaseAddress = Merge(channel.BaseAddress, value);
                // Programming the base also resets the current value, so the next transfer starts
                // from what was written.
                channel.Address = channel.BaseAddress;
            }
            else
            {
                channel.BaseCount = Merge(channel.BaseCount, value);
                channel.Count = channel.BaseCount;
            }
            // Each write flips the flip-flop, so a value takes two writes, low byte then high
            // byte.
            _highByte = !_highByte;
            return;
        }
        switch (port)
        {
            case 0xa:
                // Bits 0-1 select the channel, and bit 2 masks it when set.
                _channels[value & 3].Masked = (value & 4) != 0;
                break;
            case 0xb:
                _channels[value & 3].Mode = value;
                break;
            case 0xc:
                _highByte = false;
                break;
            case 0xd:   // master clear
                _highByte = false;
                foreach (var channel in _channels)
                    channel.Masked = true;
                break;
            case 0xf:   // write all mask bits
                for (int c = 0; c < 4; c++)
                    _channels[c].Masked = (value & (1 << c)) != 0;
                break;
        }
    }

    /// <summary>
    /// Replaces one byte, chosen by the flip-flop, and keeps the other.
    /// </summary>
    private ushort Merge(ushort old, byte value) =>
        _highByte ? (ushort)((old & 0xff) | value << 8) : (ushort)((old & 0xff00) | value);

    /// <summary>One byte for the card, advancing its address and count the way the card reads it.</summary>
    public bool TryRead(int channelNumber, byte[] memory, out byte value)
    {
        var channel = _channels[channelNumber & 3];
        // A masked channel yields 80h, the unsigned 8-bit midpoint.
        value = 0x80;
        if (channel.Masked)
            return false;
        // The physical address is page times 64K plus the address. The address wraps within its
        // 64K page without carrying into the page. Example: page 2, address 0 is byte 20000h.
        value = memory[(channel.Page << 16 | channel.Address) & 0xfffff];
        // Mode bit 5 makes the address count down.
        channel.Address = (ushort)(channel.Address + ((channel.Mode & 0x20) != 0 ? -1 : 1));
        // The count is one less than the number of bytes, so the byte read at count 0 is the last.
        // Example: a count of 3 moves 4 bytes.
        if (channel.Count-- == 0)
        {
            if ((channel.Mode & 0x10) != 0)   // autoinitialise
            {
                channel.Address = channel.BaseAddress;
                channel.Count = channel.BaseCount;
            }
            else
            {
                channel.Masked = true;
                // Without autoinitialise the channel masks itself at terminal count and its count
                // reads FFFFh.
                channel.Count = 0xffff;
            }
        }
        return true;
    }

    private sealed class DmaChannel
    {
        public ushort BaseAddress { get; set; }
        public ushort Address { get; set; }
        public ushort BaseCount { get; set; }
        public ushort Count { get; set; }
        public byte Page { get; set; }
        public byte Mode { get; set; }
        /// <summary>
        /// Channels start masked until the driver unmasks them.
        /// </summary>
        public bool Masked { get; set; } = true;
    }
}

/// <summary>
/// The Sound Blaster DSP: reset, the command and argument bytes, the time constant and block
/// length, the sample transfer over DMA, and the interrupt raised at the end of each block.
/// </summary>
/// <remarks>
/// A reset is a write of 1 and then 0 to base+6, after which the data port answers 0xaa.
/// </remarks>
internal sealed class SoundBlasterDsp(int basePort, int dmaChannel, DmaController dma, byte[] memory,
    Action raiseInterrupt)
{
    private readonly Queue<byte> _output = new();
    private readonly List<byte> _arguments = new();
    private int _command = -1;
    private int _argumentCount;
    private bool _resetting, _speaker, _playing, _autoInit, _paused;
    private int _blockLength = 2047;
    private int _remaining;
    private double _position;
    private int _timeConstant = 165;
    private byte _previous = 128, _current = 128;
    private double _startDelay;

    /// <summary>
    /// Seconds into the current machine call, read when a transfer starts; the transfer's
    /// first byte is delayed by that much.
    /// </summary>
    public Func<double>? CallTime { get; init; }

    /// <summary>Raised when a transfer starts, with its start delay and its length in bytes.</summary>
    public Action<double, int>? TransferStarted { get; set; }

    /// <summary>The card's sample clock, 1,000,000 / (256 - time constant).</summary>
    public double Rate => 1_000_000.0 / (256 - _timeConstant);
    public bool Transferring => _playing && !_paused;

    /// <summary>
    /// Offsets from the base: 4, 5, reset at 6, read data at Ah, write at Ch and read status at Eh.
    /// </summary>
    public bool Handles(int port) => port >= 0 && port - basePort is 4 or 5 or 6 or 0xa or 0xc or 0xe;

    public byte In(int port) => (port - basePort) switch
    {
        0xa => _output.Count > 0 ? _output.Dequeue() : (byte)0xff,
        0xc => 0,   // write buffer is always ready
        0xe => _output.Count > 0 ? (byte)0xff : (byte)0x7f,   // bit 7: data available
        _ => 0xff
    };

    public void Out(int port, byte value)
    {
        switch (port - basePort)
        {
            case 0x6:
                // A 1 arms the reset and a following 0 completes it; a 0 without a preceding 1
                // does nothing.
                if ((value & 1) != 0) _resetting = true;
                else if (_resetting)
                {
                    _resetting = false;
                    Reset();
                    _output.Enqueue(0xaa);
                }
                break;

            case 0xc:
                Command(value);
                break;
        }
    }

    private void Reset()
    {
        _output.Clear();
        _arguments.Clear();
        _command = -1;
        _playing = _paused = false;
        _speaker = false;
        _previous = _current = 128;
    }

    private void Command(byte value)
    {
        // A negative command means the next byte is a command; otherwise bytes collect as
        // arguments until there are enough.
        if (_command < 0)
        {
            _command = value;
            _arguments.Clear();
            // Commands with no case below still have their argument bytes counted, so those bytes
            // are not read as new commands.
            _argumentCount = value switch
            {
                0x10 or 0x40 or 0xe0 => 1,
                0x14 or 0x16 or 0x17 or 0x24 or 0x48 or 0x74 or 0x75 or 0x76 or 0x77 or 0x80 => 2,
                _ => 0
            };
        }
        else
        {
            _arguments.Add(value);
        }

        // A command without arguments runs on its own byte.
        if (_arguments.Count < _argumentCount)
            return;

        int command = _command;
        // Cleared before dispatch, so the next byte always starts a new command.
        _command = -1;
        // Two-byte arguments are low byte first. Example: FFh, 07h gives 2047, which means a
        // 2048-byte block.
        int arg = _arguments.Count >= 2 ? _arguments[0] | _arguments[1] << 8 : 0;
        switch (command)
        {
            case 0x10:              // direct 8-bit output
                _previous = _current = _arguments[0];
                break;
            case 0x14:              // single-cycle 8-bit output
            case 0x91:              // high-speed single-cycle 8-bit output
                // 14h takes its length from its argument, and 91h takes the length set by 48h.
                StartBlock(command == 0x91 ? _blockLength : arg, autoInit: false);
                break;
            case 0x1c or 0x90:      // auto-init and high-speed auto-init 8-bit output
                StartBlock(_blockLength, autoInit: true);
                break;
            case 0x20:              // direct 8-bit input
                _output.Enqueue(0x80);
                break;
            case 0x40:              // time constant
                _timeConstant = _arguments[0];
                break;
            case 0x48:              // block length
                _blockLength = arg;
                break;
            case 0x80:              // silence: the interrupt is raised at once
                raiseInterrupt();
                break;
            case 0xd0:
                // Pausing stops Transferring, so neither Next nor FinishBlock takes bytes until
                // 0xd4.
                _paused = true;
                break;
            case 0xd4:
                _paused = false;
                break;
            case 0xd1:
                _speaker = true;
                break;
            case 0xd3:
                _speaker = false;
                break;
            case 0xd8:              // speaker status
                _output.Enqueue(_speaker ? (byte)0xff : (byte)0x00);
                break;
            case 0xda:
                // The transfer runs to the end of the current block, then stops there.
                _autoInit = false;
                break;
            case 0xe0:
                // Answers with the argument's bitwise complement. Example: A5h reads back as 5Ah.
                _output.Enqueue((byte)~_arguments[0]);
                break;
            case 0xe1:              // DSP version
                // Major version byte first, then minor.
                _output.Enqueue(2);
                _output.Enqueue(1);
                break;
            case 0xf2:
                raiseInterrupt();   // confirms interrupts are working
                break;
        }
    }

    private void StartBlock(int lengthMinusOne, bool autoInit)
    {
        // Lengths count one less than the number of bytes.
        _remaining = lengthMinusOne + 1;
        // With no CallTime the transfer starts without delay.
        _startDelay = CallTime?.Invoke() ?? 0;
        TransferStarted?.Invoke(_startDelay, _remaining);
        _autoInit = autoInit;
        _playing = true;
        _paused = false;
    }

    /// <summary>One destination-rate sample, advancing the card by its own clock.</summary>
    public int Next(double outputRate)
    {
        // A transfer's start delay runs out first; after that the card's clock advances and
        // takes bytes from DMA.
        if (Transferring && _startDelay > 0)
            _startDelay -= 1.0 / outputRate;
        else if (Transferring)
        {
            // Card samples per output sample. Example: a time constant of 165 gives about 10,989
            // Hz, or about 0.249 per sample at 44,100 Hz.
            _position += Rate / outputRate;
            // Stops early if the block ends mid-sample and the transfer stops.
            while (_position >= 1 && Transferring)
            {
                _position -= 1;
                TakeByte();
            }
        }
        // With the speaker off the transfer still advances, so the block still ends and raises its
        // interrupt.
        if (!_speaker)
            return 0;
        // Interpolated between the last two bytes.
        double blend = Math.Clamp(_position, 0, 1);
        // Unsigned samples are centred on 128, giving -128 to 127.
        return (int)(_previous + (_current - _previous) * blend) - 128;
    }

    /// <summary>
    /// Plays out what is left of the block at once, for drivers that wait on the interrupt
    /// that ends it.
    /// </summary>
    public void FinishBlock()
    {
        _startDelay = 0;
        // An auto-init transfer never stops by itself, so the budget caps it at 131072 bytes.
        int budget = 131072;
        while (Transferring && budget-- > 0)
            TakeByte();
    }

    private void TakeByte()
    {
        // A failed read still counts, with the 80h it yields, so the block ends and the interrupt
        // arrives even from a masked channel.
        dma.TryRead(dmaChannel, memory, out var value);
        _previous = _current;
        _current = value;
        // Every block end raises the interrupt. Auto-init reloads the length from the last block
        // length set.
        if (--_remaining <= 0)
        {
            if (_autoInit)
                _remaining = _blockLength + 1;
            else
                _playing = false;
            raiseInterrupt();
        }
    }
}
