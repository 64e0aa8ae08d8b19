/*
 * Emulates a 16-bit real-mode x86 processor over a flat 1 MB byte array, running one instruction
 * per Step call. Step consumes prefixes and dispatches the opcode through a switch. Forms with a
 * ModR/M byte call DecodeModRm, which stores the mode, register field, r/m field and effective
 * address in fields that the ReadRm/WriteRm helpers then use, so it must run before those helpers
 * and before any immediate bytes are fetched. Results and flags come from Alu, Shift, IncDec and
 * Group3, which all update the shared _flags word. Port I/O goes to the injected IPortBus, INT
 * instructions are offered to SoftwareInterrupt before vector dispatch, and unhandled encodings
 * throw InvalidOperationException.
 */
using System;
using System.Numerics;

namespace Jalleren.Audio.Machine;

/// <summary>
/// Intel 8086 core for running the game's 16-bit real-mode x86 sound driver programs.
///
/// The implementation is deliberately straightforward: a switch over opcodes with a
/// lazily decoded ModR/M operand.
/// </summary>
internal sealed class Cpu8086
{
    /// <summary>
    /// 1,048,576 bytes; being a power of two lets Linear wrap addresses with the mask MemorySize -
    /// 1.
    /// </summary>
    public const int MemorySize = 1 << 20;

    /// <summary>
    /// Bit masks at their positions in the FLAGS word. Bit 1 has no constant because the initial
    /// value, the Flags setter and SAHF keep it set.
    /// </summary>
    public const int Carry = 0x0001;
    public const int Parity = 0x0004;
    public const int AuxCarry = 0x0010;
    public const int Zero = 0x0040;
    public const int Sign = 0x0080;
    public const int Trap = 0x0100;
    public const int InterruptEnable = 0x0200;
    public const int Direction = 0x0400;
    public const int Overflow = 0x0800;

    /// <summary>
    /// Word register numbers in ModR/M encoding order, used directly as indices into _reg.
    /// </summary>
    public const int AX = 0;
    public const int CX = 1;
    public const int DX = 2;
    public const int BX = 3;
    public const int SP = 4;
    public const int BP = 5;
    public const int SI = 6;
    public const int DI = 7;

    /// <summary>The byte registers Reg8 reads: AL is AX's low half, AH its high half.</summary>
    public const int AL = 0;
    /// <summary>
    /// Byte register numbers share values with the word constants, so Reg8(CX) reads CL and
    /// Reg8(AX) reads AL. AH is 4, the same number as SP, but Reg8 maps it to the high byte of
    /// register 0.
    /// </summary>
    public const int AH = 4;

    /// <summary>
    /// Segment numbers in the order of the 2-bit segment field, so a masked ModR/M register field
    /// indexes _seg directly.
    /// </summary>
    public const int ES = 0;
    public const int CS = 1;
    public const int SS = 2;
    public const int DS = 3;

    private readonly IPortBus _ports;
    /// <summary>
    /// Fields of the last decoded ModR/M byte, valid only within the instruction that called
    /// DecodeModRm. The effective address fields are meaningful only when _mod is not 3.
    /// </summary>
    private int _mod;
    private int _regField;
    private int _rm;
    /// <summary>
    /// An index into _seg, not a segment value; DataSegment returns a segment value instead.
    /// </summary>
    private int _eaSegment;
    private ushort _eaOffset;
    private readonly ushort[] _reg = new ushort[8];
    private readonly ushort[] _seg = new ushort[4];
    private int _flags = 0x0002;
    /// <summary>
    /// -1 means no segment prefix; Step resets it before decoding each instruction.
    /// </summary>
    private int _segmentOverride = -1;

    /// <summary>
    /// Registers, IP and memory all start at zero, so the caller sets CS:IP and SS:SP and loads
    /// code before the first Step.
    /// </summary>
    public Cpu8086(IPortBus ports)
    {
        _ports = ports;
    }

    /// <summary>The whole 1 MB address space, which a real-mode program addresses directly.</summary>
    public byte[] Memory { get; } = new byte[MemorySize];

    /// <summary>
    /// Advanced by every fetch during decoding; ushort arithmetic wraps it at 0xFFFF within the
    /// code segment.
    /// </summary>
    public ushort IP { get; set; }

    public int Flags
    {
        get => _flags;
        // The mask keeps CF, PF, AF, ZF, SF, TF, IF, DF and OF, drops reserved bits and the upper
        // nibble, then forces bit 1. Setting 0xFFFF stores 0x0FD7.
        set => _flags = (value & 0x0FD5) | 0x0002;
    }

    /// <summary>
    /// Interrupt does not consult this flag, so masking external interrupts is left to whoever
    /// calls it.
    /// </summary>
    public bool InterruptsEnabled => (_flags & InterruptEnable) != 0;
    /// <summary>
    /// Set by HLT and cleared by Interrupt; while set, Step returns at once without counting an
    /// instruction.
    /// </summary>
    public bool Halted { get; set; }

    /// <summary>Instructions executed since construction, which a watchdog can use.</summary>
    public long Instructions { get; private set; }

    /// <summary>
    /// Called for INT n with the vector number. Return true when the interrupt was
    /// handled here rather than dispatched through the guest's own vector table, which
    /// is how BIOS and DOS services are implemented for programs that have neither.
    /// </summary>
    public Func<int, Cpu8086, bool>? SoftwareInterrupt { get; set; }

    /// <summary>General registers, indexed AX CX DX BX SP BP SI DI.</summary>
    public ushort Reg(int r) => _reg[r];
    public void SetReg(int r, ushort value) => _reg[r] = value;

    /// <summary>Segment registers, indexed ES CS SS DS.</summary>
    public ushort Seg(int s) => _seg[s];
    /// <summary>
    /// A new CS takes effect at the next fetch, since Fetch8 and Fetch16 read _seg[CS] each time.
    /// </summary>
    public void SetSeg(int s, ushort value) => _seg[s] = value;

    /// <summary>
    /// Byte registers AL CL DL BL AH CH DH BH, mapped over the word registers the way
    /// the encoding defines them (0-3 low half, 4-7 high half).
    /// </summary>
    public byte Reg8(int r) => r < 4 ? (byte)_reg[r] : (byte)(_reg[r - 4] >> 8);

    /// <summary>
    /// Only the addressed half changes. With AX = 0x1234, SetReg8(AH, 0xAB) leaves AX = 0xAB34.
    /// </summary>
    public void SetReg8(int r, byte value)
    {
        if (r < 4)
            _reg[r] = (ushort)((_reg[r] & 0xFF00) | value);
        else
            _reg[r - 4] = (ushort)((_reg[r - 4] & 0x00FF) | (value << 8));
    }

    public bool GetFlag(int flag) => (_flags & flag) != 0;

    /// <summary>
    /// Several masks can be combined in one call, because the value is ORed in or cleared as a
    /// whole.
    /// </summary>
    public void SetFlag(int flag, bool on) => _flags = on ? _flags | flag : _flags & ~flag;

    /// <summary>
    /// Linear address of a segmented one. The offset is truncated to 16 bits and the
    /// result wraps at 1 MB.
    /// </summary>
    public static int Linear(int segment, int offset) =>
        ((segment << 4) + (offset & 0xFFFF)) & (MemorySize - 1);

    /// <summary>
    /// Addresses go through Linear. Segment 0x1234 with offset 0x0010 gives 0x12350, and segment
    /// 0xFFFF with offset 0x0010 gives 0x100000, which the mask wraps to 0.
    /// </summary>
    public byte Read8(int segment, int offset) => Memory[Linear(segment, offset)];

    /// <summary>
    /// Each byte goes through Linear separately, so a word at offset 0xFFFF of segment 0x1000 takes
    /// its low byte from 0x1FFFF and its high byte from 0x10000.
    /// </summary>
    public ushort Read16(int segment, int offset) =>
        (ushort)(Memory[Linear(segment, offset)] | (Memory[Linear(segment, offset + 1)] << 8));

    public void Write8(int segment, int offset, byte value) => Memory[Linear(segment, offset)] = value;

    /// <summary>
    /// Little-endian, with the same per-byte offset wrap as Read16.
    /// </summary>
    public void Write16(int segment, int offset, ushort value)
    {
        Memory[Linear(segment, offset)] = (byte)value;
        Memory[Linear(segment, offset + 1)] = (byte)(value >> 8);
    }

    /// <summary>
    /// SP is decremented before the write, so SS:SP points at the newest word. An SP of 0 wraps to
    /// 0xFFFE.
    /// </summary>
    public void Push(ushort value)
    {
        _reg[4] -= 2;
        Write16(_seg[2], _reg[4], value);
    }

    /// <summary>
    /// Reads SS:SP and then adds 2, the exact reverse of Push.
    /// </summary>
    public ushort Pop()
    {
        var value = Read16(_seg[2], _reg[4]);
        _reg[4] += 2;
        return value;
    }

    /// <summary>
    /// Reads from CS:IP and advances IP; decoding reads operands in encoding order through these
    /// two fetch methods.
    /// </summary>
    private byte Fetch8()
    {
        var value = Read8(_seg[1], IP);
        IP++;
        return value;
    }

    private ushort Fetch16()
    {
        var value = Read16(_seg[1], IP);
        IP += 2;
        return value;
    }

    /// <summary>
    /// Enter a real-mode interrupt the way the hardware would, leaving execution at the
    /// handler's vector.
    /// </summary>
    public void Interrupt(int vector)
    {
        // Pushes flags, CS and IP in the order IRET pops them back. The saved IP is the current
        // one, which for INT and divide errors already points past the whole instruction.
        Push((ushort)_flags);
        Push(_seg[1]);
        Push(IP);
        // TF and IF are cleared only after the flags were saved, so IRET restores them.
        _flags &= ~(Trap | InterruptEnable);
        // The vector table sits at linear 0 with four bytes per entry, offset before segment;
        // vector 8 reads IP from 0x20 and CS from 0x22.
        IP = Read16(0, vector * 4);
        _seg[1] = Read16(0, vector * 4 + 2);
        // An interrupt wakes a CPU stopped by HLT.
        Halted = false;
    }

    /// <summary>
    /// Enter an INT instruction, offering it to the host first. DOS and BIOS services
    /// do not exist to a bare guest, so the host is what answers them.
    /// </summary>
    private void SoftwareInt(int vector)
    {
        // With no callback, or a callback returning false, the vector is dispatched normally.
        // Returning true pushes no frame, and execution continues after the INT with whatever
        // registers the callback set through the passed instance.
        if (SoftwareInterrupt?.Invoke(vector, this) == true) return;
        Interrupt(vector);
    }

    /// <summary>
    /// Decode the effective address for the next ModR/M operand, consuming any
    /// displacement bytes.
    /// </summary>
    private void DecodeModRm()
    {
        // The fields are mod in bits 7-6, reg in bits 5-3 and r/m in bits 2-0. Mode 3 names a
        // register operand, reads no displacement and computes no address.
        var modRm = Fetch8();
        _mod = modRm >> 6;
        _regField = (modRm >> 3) & 7;
        _rm = modRm & 7;
        if (_mod == 3)
            return;

        // Sums are formed in int and truncated when stored, so BX = 0xFFFF plus SI = 2 gives
        // offset 0x0001.
        int computed;
        int defaultSegment = DS;
        switch (_rm)
        {
            case 0: computed = _reg[BX] + _reg[SI]; break;
            case 1: computed = _reg[BX] + _reg[DI]; break;
            // Addressing through BP defaults to the stack segment, the others to DS.
            case 2: computed = _reg[BP] + _reg[SI]; defaultSegment = SS; break;
            case 3: computed = _reg[BP] + _reg[DI]; defaultSegment = SS; break;
            case 4: computed = _reg[SI]; break;
            case 5: computed = _reg[DI]; break;
            case 6:
                // Mode 0 with r/m 6 has no BP term; it is a 16-bit direct address in DS.
                if (_mod == 0) { computed = Fetch16(); defaultSegment = DS; }
                else { computed = _reg[BP]; defaultSegment = SS; }
                break;
            default: computed = _reg[BX]; break;
        }
        // Mode 1 adds a sign-extended byte and mode 2 a 16-bit word. BX = 0x0100 with byte
        // displacement 0xF0 gives 0x00F0.
        if (_mod == 1) computed += (sbyte)Fetch8();
        else if (_mod == 2) computed += Fetch16();

        _eaOffset = (ushort)computed;
        // A segment prefix replaces the default, including the SS default of BP-based modes.
        _eaSegment = _segmentOverride >= 0 ? _segmentOverride : defaultSegment;
    }

    /// <summary>
    /// Segment used for a plain memory operand: a prefix overrides whatever the
    /// addressing mode would have chosen for itself.
    /// </summary>
    private int DataSegment => _segmentOverride >= 0 ? _seg[_segmentOverride] : _seg[DS];

    /// <summary>
    /// In register mode _rm is a byte register number, so r/m 4 means AH, not SP.
    /// </summary>
    private byte ReadRm8() => _mod == 3 ? Reg8(_rm) : Read8(_seg[_eaSegment], _eaOffset);

    private ushort ReadRm16() => _mod == 3 ? _reg[_rm] : Read16(_seg[_eaSegment], _eaOffset);

    private void WriteRm8(int value)
    {
        if (_mod == 3) SetReg8(_rm, (byte)value);
        else Write8(_seg[_eaSegment], _eaOffset, (byte)value);
    }

    private void WriteRm16(int value)
    {
        if (_mod == 3) _reg[_rm] = (ushort)value;
        else Write16(_seg[_eaSegment], _eaOffset, (ushort)value);
    }

    /// <summary>
    /// Returns the operand zero-extended into an int, which is what Alu's carry and sign tests
    /// expect.
    /// </summary>
    private int ReadRm(bool word) => word ? ReadRm16() : ReadRm8();

    private void WriteRm(bool word, int value)
    {
        if (word) WriteRm16(value); else WriteRm8(value);
    }

    private int ReadRegField(bool word) => word ? _reg[_regField] : Reg8(_regField);

    private void WriteRegField(bool word, int value)
    {
        if (word) _reg[_regField] = (ushort)value;
        else SetReg8(_regField, (byte)value);
    }

    /// <summary>
    /// Only the low 8 bits count, even for word results. The result 0x03 has two set bits, so PF is
    /// set.
    /// </summary>
    private static bool EvenParity(int value) => (BitOperations.PopCount((uint)(value & 0xFF)) & 1) == 0;

    /// <summary>Zero, sign and parity from a result of the given width.</summary>
    private void SetSignZeroParity(int result, bool word)
    {
        // The result is masked to its width first, so a byte sum of 0x100 counts as zero and sets
        // ZF.
        int masked = word ? result & 0xFFFF : result & 0xFF;
        SetFlag(Zero, masked == 0);
        SetFlag(Sign, (masked & (word ? 0x8000 : 0x80)) != 0);
        SetFlag(Parity, EvenParity(masked));
    }

    /// <summary>The eight group arithmetic operations, performed for result and flags.</summary>
    private int Alu(int operation, int a, int b, bool word)
    {
        // OR, AND and XOR clear CF, OF and AF, and SZP come from the result below.
        void Logic()
        {
            SetFlag(Carry, false);
            SetFlag(Overflow, false);
            SetFlag(AuxCarry, false);
        }

        // Operation numbers follow the ModR/M reg field and opcode bits 5-3: 0 ADD, 1 OR, 2 ADC, 3
        // SBB, 4 AND, 5 SUB, 6 XOR, 7 CMP. Callers skip the write-back for 7.
        int mask = word ? 0xFFFF : 0xFF;
        int signBit = word ? 0x8000 : 0x80;
        int result;

        switch (operation)
        {
            case 0: case 2: // ADD, ADC
            {
                // The carry-out shows as an unmasked sum above the mask: 0xFF + 0x01 = 0x100 sets
                // CF, and the masked result 0 sets ZF.
                int carryIn = operation == 2 && GetFlag(Carry) ? 1 : 0;
                result = a + b + carryIn;
                SetFlag(Carry, result > mask);
                // Overflow means the result's sign differs from both operands' signs: 0x7F + 0x01
                // = 0x80 sets OF. AF takes bit 4 of a^b^result, the carry out of the low nibble:
                // 0x0F + 0x01 sets it.
                SetFlag(Overflow, ((a ^ result) & (b ^ result) & signBit) != 0);
                SetFlag(AuxCarry, ((a ^ b ^ result) & 0x10) != 0);
                break;
            }
            case 3: case 5: case 7: // SBB, SUB, CMP
            {
                // A borrow shows as a negative int result: byte 0x00 - 0x01 = -1 sets CF and SF
                // and returns 0xFF. OF is set when the operand signs differ and the result's sign
                // differs from a.
                int borrow = operation == 3 && GetFlag(Carry) ? 1 : 0;
                result = a - b - borrow;
                SetFlag(Carry, result < 0);
                SetFlag(Overflow, ((a ^ b) & (a ^ result) & signBit) != 0);
                SetFlag(AuxCarry, ((a ^ b ^ result) & 0x10) != 0);
                break;
            }
            case 1: result = a | b; Logic(); break;
            case 4: result = a & b; Logic(); break;
            default: result = a ^ b; Logic(); break;
        }

        SetSignZeroParity(result, word);
        // The flags above read the unmasked value, and only the returned result is truncated to
        // the operand width.
        return result & mask;
    }

    /// <summary>INC/DEC leave the carry flag alone, unlike every other arithmetic op.</summary>
    private int IncDec(int value, bool word, bool decrement)
    {
        // Uses ADD or SUB with 1 and then restores the saved CF, while OF, AF, SF, ZF and PF still
        // update. A word DEC of 0x8000 gives 0x7FFF with OF set.
        bool carry = GetFlag(Carry);
        int result = Alu(decrement ? 5 : 0, value, 1, word);
        SetFlag(Carry, carry);
        return result;
    }

    /// <summary>
    /// Operation is the reg field: 0 ROL, 1 ROR, 2 RCL, 3 RCR, 4 and 6 SHL, 5 SHR, 7 SAR. The count
    /// is cut to 5 bits, so CL = 0x21 shifts once, and a zero count leaves the value and every flag
    /// untouched.
    /// </summary>
    private int Shift(int operation, int value, int count, bool word)
    {
        count &= 0x1F;
        if (count == 0)
            return value;

        int mask = word ? 0xFFFF : 0xFF;
        int signBit = word ? 0x8000 : 0x80;
        int original = value;
        // The current CF seeds the rotates through carry. The loop moves one bit per pass, up to
        // 31 passes.
        bool carry = GetFlag(Carry);

        for (int i = 0; i < count; i++)
        {
            switch (operation)
            {
                case 0: // ROL
                    carry = (value & signBit) != 0;
                    value = ((value << 1) | (carry ? 1 : 0)) & mask;
                    break;
                case 1: // ROR
                    carry = (value & 1) != 0;
                    value = (value >> 1) | (carry ? signBit : 0);
                    break;
                case 2: // RCL
                    bool msb = (value & signBit) != 0;
                    value = ((value << 1) | (carry ? 1 : 0)) & mask;
                    carry = msb;
                    break;
                case 3: // RCR
                    bool lsb = (value & 1) != 0;
                    value = (value >> 1) | (carry ? signBit : 0);
                    carry = lsb;
                    break;
                case 4: case 6: // SHL / SAL
                    carry = (value & signBit) != 0;
                    value = (value << 1) & mask;
                    break;
                case 5: // SHR
                    carry = (value & 1) != 0;
                    value >>= 1;
                    break;
                default: // SAR
                    carry = (value & 1) != 0;
                    // SAR keeps the sign bit while shifting, so byte 0x80 becomes 0xC0.
                    value = (value >> 1) | (value & signBit);
                    break;
            }
        }

        // Rotates set only CF and OF, and no case here touches AF. After left operations, OF is
        // the result's top bit XOR CF.
        SetFlag(Carry, carry);
        bool msb2 = (value & signBit) != 0;
        switch (operation)
        {
            case 0: case 2: SetFlag(Overflow, msb2 != carry); break;
            // After right rotates, OF is set when the top two result bits differ: ROR of byte 0x01
            // gives 0x80, so OF is set.
            case 1: case 3: SetFlag(Overflow, msb2 != ((value & (signBit >> 1)) != 0)); break;
            case 4: case 6:
                SetSignZeroParity(value, word);
                SetFlag(Overflow, msb2 != carry);
                break;
            case 5:
                SetSignZeroParity(value, word);
                // SHR reports the operand's original sign bit as OF, and SAR below clears OF.
                SetFlag(Overflow, (original & signBit) != 0);
                break;
            default:
                SetSignZeroParity(value, word);
                SetFlag(Overflow, false);
                break;
        }

        return value;
    }

    private void Group3(bool word)
    {
        // The operand is read before dispatch. For TEST, this puts the immediate fetch after any
        // displacement, matching the encoding.
        var value = ReadRm(word);
        switch (_regField)
        {
            case 0: case 1: // TEST
                Alu(4, value, word ? Fetch16() : Fetch8(), word);
                break;
            case 2: // NOT
                // NOT changes no flags, and WriteRm truncates the inverted int to the operand
                // width.
                WriteRm(word, ~value);
                break;
            case 3: // NEG
                // SUB from zero gives the flags, and CF is then set for any nonzero operand. NEG
                // of 0 clears CF, and NEG of byte 0x80 returns 0x80 with OF set.
                var negated = Alu(5, 0, value, word);
                SetFlag(Carry, value != 0);
                WriteRm(word, negated);
                break;
            case 4: // MUL
                if (word)
                {
                    // The product goes to DX:AX. AX = 0x1000 times 0x0010 gives 0x10000, leaving
                    // AX = 0 and DX = 1 with CF and OF set. Other flags are left unchanged.
                    uint product = (uint)(_reg[AX] * value);
                    _reg[AX] = (ushort)product;
                    _reg[DX] = (ushort)(product >> 16);
                    SetFlag(Carry, _reg[DX] != 0);
                    SetFlag(Overflow, _reg[DX] != 0);
                }
                else
                {
                    // A byte multiply writes the whole 16-bit product to AX. CF and OF show
                    // whether AH ended nonzero.
                    _reg[AX] = (ushort)(Reg8(AL) * value);
                    SetFlag(Carry, (_reg[AX] & 0xFF00) != 0);
                    SetFlag(Overflow, (_reg[AX] & 0xFF00) != 0);
                }
                break;
            case 5: // IMUL
                if (word)
                {
                    // The product fits when it equals its own sign-extended low half. 0x7FFF times
                    // 2 gives 0xFFFE, which as a short is -2, so CF and OF are set.
                    int product = (short)_reg[AX] * (short)value;
                    _reg[AX] = (ushort)product;
                    _reg[DX] = (ushort)(product >> 16);
                    bool fits = product == (short)product;
                    SetFlag(Carry, !fits);
                    SetFlag(Overflow, !fits);
                }
                else
                {
                    int product = (sbyte)Reg8(AL) * (sbyte)value;
                    _reg[AX] = (ushort)product;
                    bool fits = product == (sbyte)product;
                    SetFlag(Carry, !fits);
                    SetFlag(Overflow, !fits);
                }
                break;
            case 6: // DIV
                // A zero divisor dispatches vector 0 with the registers unchanged.
                if (value == 0) { Interrupt(0); break; }
                if (word)
                {
                    // DX:AX divided by the operand; a quotient above 0xFFFF raises vector 0 before
                    // anything is written. DX:AX = 0x00010000 divided by 1 does this.
                    uint dividend = ((uint)_reg[DX] << 16) | _reg[AX];
                    uint quotient = dividend / (uint)value;
                    if (quotient > 0xFFFF) { Interrupt(0); break; }
                    _reg[DX] = (ushort)(dividend % (uint)value);
                    _reg[AX] = (ushort)quotient;
                }
                else
                {
                    // AX / operand puts the quotient in AL and the remainder in AH: 0x0107 (263)
                    // divided by 0x10 gives AX = 0x0710.
                    ushort dividend = _reg[AX];
                    int quotient = dividend / value;
                    if (quotient > 0xFF) { Interrupt(0); break; }
                    _reg[AX] = (ushort)(((dividend % value) << 8) | quotient);
                }
                break;
            default: // IDIV
                if (value == 0) { Interrupt(0); break; }
                if (word)
                {
                    // The shift builds a signed 32-bit dividend. Dividing in long avoids the .NET
                    // overflow for int.MinValue / -1, and the quotient must fit a short.
                    int dividend = (_reg[DX] << 16) | _reg[AX];
                    short divisor = (short)value;
                    long quotient = (long)dividend / divisor;
                    if (quotient != (short)quotient) { Interrupt(0); break; }
                    // C# remainders take the dividend's sign: -7 / 2 leaves AX = 0xFFFD (-3) and
                    // DX = 0xFFFF (-1).
                    _reg[DX] = (ushort)(dividend % divisor);
                    _reg[AX] = (ushort)quotient;
                }
                else
                {
                    short dividend = (short)_reg[AX];
                    sbyte divisor = (sbyte)value;
                    int quotient = dividend / divisor;
                    if (quotient != (sbyte)quotient) { Interrupt(0); break; }
                    // The signed remainder and quotient are each masked to a byte before packing
                    // into AH and AL.
                    _reg[AX] = (ushort)(((dividend % divisor & 0xFF) << 8) | (quotient & 0xFF));
                }
                break;
        }
    }

    private bool Condition(int code)
    {
        // Bits 3-1 of the code pick the test, and bit 0 inverts it. 0x74 has code 4, which selects
        // ZF (jump if equal); 0x75 inverts that test.
        bool result = (code >> 1) switch
        {
            0 => GetFlag(Overflow),
            1 => GetFlag(Carry),
            2 => GetFlag(Zero),
            3 => GetFlag(Carry) || GetFlag(Zero),
            4 => GetFlag(Sign),
            5 => GetFlag(Parity),
            6 => GetFlag(Sign) != GetFlag(Overflow),
            _ => GetFlag(Zero) || GetFlag(Sign) != GetFlag(Overflow),
        };
        return (code & 1) == 0 ? result : !result;
    }

    /// <summary>
    /// String primitives, driven by the direction flag. A repeated one runs to
    /// completion within a single step.
    /// </summary>
    private void StringOp(int opcode, int repeat)
    {
        bool word = (opcode & 1) != 0;
        // Each element moves SI/DI by 1 or 2 bytes, downward when DF is set.
        int step = (GetFlag(Direction) ? -1 : 1) * (word ? 2 : 1);
        bool comparing = opcode is 0xA6 or 0xA7 or 0xAE or 0xAF;

        do
        {
            // Checked before each element, so a repeated instruction with CX = 0 does nothing.
            if (repeat != 0 && _reg[CX] == 0)
                break;

            switch (opcode)
            {
                case 0xA4: case 0xA5: // MOVS
                    // The source honours a segment prefix through DataSegment, while the
                    // destination is always ES:DI. Both index registers wrap at 16 bits.
                    if (word) Write16(_seg[ES], _reg[DI], Read16(DataSegment, _reg[SI]));
                    else Write8(_seg[ES], _reg[DI], Read8(DataSegment, _reg[SI]));
                    _reg[SI] = (ushort)(_reg[SI] + step);
                    _reg[DI] = (ushort)(_reg[DI] + step);
                    break;
                case 0xA6: case 0xA7: // CMPS
                    // Only flags result: source minus destination, with CMP semantics.
                    Alu(7, word ? Read16(DataSegment, _reg[SI]) : Read8(DataSegment, _reg[SI]),
                        word ? Read16(_seg[ES], _reg[DI]) : Read8(_seg[ES], _reg[DI]), word);
                    _reg[SI] = (ushort)(_reg[SI] + step);
                    _reg[DI] = (ushort)(_reg[DI] + step);
                    break;
                case 0xAA: case 0xAB: // STOS
                    if (word) Write16(_seg[ES], _reg[DI], _reg[AX]);
                    else Write8(_seg[ES], _reg[DI], Reg8(AX));
                    _reg[DI] = (ushort)(_reg[DI] + step);
                    break;
                case 0xAC: case 0xAD: // LODS
                    if (word) _reg[AX] = Read16(DataSegment, _reg[SI]);
                    else SetReg8(AX, Read8(DataSegment, _reg[SI]));
                    _reg[SI] = (ushort)(_reg[SI] + step);
                    break;
                default: // SCAS
                    // SCAS computes AL or AX minus ES:DI for flags only.
                    Alu(7, word ? _reg[AX] : Reg8(AX), word ? Read16(_seg[ES], _reg[DI]) : Read8(_seg[ES], _reg[DI]), word);
                    _reg[DI] = (ushort)(_reg[DI] + step);
                    break;
            }

            // Without a prefix, exactly one element is processed.
            if (repeat == 0)
                break;
            // CX drops after each element. MOVS, STOS and LODS repeat until CX is 0. CMPS and SCAS
            // also stop when ZF no longer matches the prefix: 0xF3 needs ZF set, 0xF2 needs it
            // clear, so REPNE SCASB stops at the first match.
            _reg[CX]--;
        }
        while (!comparing || repeat == 0xF3 == GetFlag(Zero));
    }

    public void Step()
    {
        // The whole repeated string run above counts as one instruction here.
        if (Halted) return;
        Instructions++;

        int repeat = 0;
        // Prefix state is per instruction and must not leak into the next Step.
        _segmentOverride = -1;
        // Kept so an error can report the address of the first prefix byte.
        ushort start = IP;

        // Consume prefixes: segment overrides, REP/REPNE and LOCK.
        int opcode;
        // Prefixes accumulate in any order; the last segment prefix and the last repeat prefix
        // win. LOCK is consumed and ignored.
        while (true)
        {
            opcode = Fetch8();
            switch (opcode)
            {
                case 0x26: _segmentOverride = ES; continue;
                case 0x2E: _segmentOverride = CS; continue;
                case 0x36: _segmentOverride = SS; continue;
                case 0x3E: _segmentOverride = DS; continue;
                case 0xF2: case 0xF3: repeat = opcode; continue;
                case 0xF0: continue; // LOCK
            }
            break;
        }

        // Below 0x40, low bits 0-5 are the eight ALU operations in their six operand forms. Low
        // bits 6 and 7 fall through to the switch. For example, 0x2C is operation 5 (SUB) in form
        // 4, AL with an immediate byte.
        if (opcode < 0x40 && (opcode & 7) < 6)
        {
            Arithmetic(opcode);
            return;
        }

        // The low opcode bit picks byte or word for the paired forms; other cases ignore it.
        bool word = (opcode & 1) != 0;
        switch (opcode)
        {
            case 0x06: Push(_seg[ES]); break;
            case 0x07: _seg[ES] = Pop(); break;
            case 0x0E: Push(_seg[CS]); break;
            case 0x16: Push(_seg[SS]); break;
            case 0x17: _seg[SS] = Pop(); break;
            case 0x1E: Push(_seg[DS]); break;
            case 0x1F: _seg[DS] = Pop(); break;
            case 0x27: Daa(); break;
            case 0x2F: Das(); break;
            // ASCII adjust after BCD add/subtract.
            case 0x37: AsciiAdjust(add: true); break;
            case 0x3F: AsciiAdjust(add: false); break;
            // The low three opcode bits name the word register, so 0x43 increments BX.
            case >= 0x40 and <= 0x47:
                _reg[opcode & 7] = (ushort)IncDec(_reg[opcode & 7], true, false);
                break;
            case >= 0x48 and <= 0x4F:
                _reg[opcode & 7] = (ushort)IncDec(_reg[opcode & 7], true, true);
                break;
            case >= 0x50 and <= 0x57:
                // The 8086 pushes SP as it is after the decrement.
                Push(opcode == 0x54 ? (ushort)(_reg[SP] - 2) : _reg[opcode & 7]);
                break;
            case >= 0x58 and <= 0x5F:
                _reg[opcode & 7] = Pop();
                break;
            case 0x60:
            {
                // PUSHA stores SP as it was before the first push, in the order AX, CX, DX, BX,
                // SP, BP, SI, DI.
                ushort spBefore = _reg[SP];
                for (int i = 0; i < 8; i++)
                    Push(i == SP ? spBefore : _reg[i]);
                break;
            }
            case 0x61:
                // POPA pops in reverse order and discards the stored SP, though that pop still
                // advances SP.
                for (int i = 7; i >= 0; i--)
                {
                    var value = Pop();
                    if (i != SP) _reg[i] = value;
                }
                break;
            case 0x68: Push(Fetch16()); break;
            // The immediate byte is sign-extended, so 0xFF pushes 0xFFFF.
            case 0x6A: Push((ushort)(sbyte)Fetch8()); break;
            case 0x69: case 0x6B:
            {
                // The ModR/M operand and its displacement come before the immediate. The product
                // goes to the reg field, and only CF and OF change, signalling that it did not fit
                // 16 bits.
                DecodeModRm();
                int multiplier = opcode == 0x69 ? (short)Fetch16() : (sbyte)Fetch8();
                int product = (short)ReadRm16() * multiplier;
                _reg[_regField] = (ushort)product;
                SetFlag(Carry, product != (short)product);
                SetFlag(Overflow, product != (short)product);
                break;
            }
            case >= 0x70 and <= 0x7F:
            {
                // The target is relative to IP after the two-byte instruction: 0x74 0xFE at 0x0100
                // jumps back to 0x0100.
                sbyte displacement = (sbyte)Fetch8();
                if (Condition(opcode & 0xF))
                    IP = (ushort)(IP + displacement);
                break;
            }
            case 0x80: case 0x81: case 0x82: case 0x83:
            {
                DecodeModRm();
                int a = ReadRm(word);
                // 0x82 behaves like 0x80. 0x83 sign-extends its byte to a word, so 0xFF adds -1.
                int b = opcode switch
                {
                    0x83 => (sbyte)Fetch8() & 0xFFFF,
                    0x81 => Fetch16(),
                    _ => Fetch8(),
                };
                int result = Alu(_regField, a, b, word);
                // CMP (reg field 7) sets flags without writing back.
                if (_regField != 7)
                    WriteRm(word, result);
                break;
            }
            case 0x84: case 0x85:
                DecodeModRm();
                Alu(4, ReadRm(word), ReadRegField(word), word);
                break;
            case 0x86: case 0x87:
            {
                DecodeModRm();
                // Both operands are read before either is written, so the swap survives aliasing.
                int rm = ReadRm(word);
                WriteRm(word, ReadRegField(word));
                WriteRegField(word, rm);
                break;
            }
            case 0x88: case 0x89:
                DecodeModRm();
                WriteRm(word, ReadRegField(word));
                break;
            case 0x8A: case 0x8B:
                DecodeModRm();
                WriteRegField(word, ReadRm(word));
                break;
            case 0x8C:
                DecodeModRm();
                // Only the low two reg bits select the segment, so values 4-7 alias ES through DS.
                WriteRm16(_seg[_regField & 3]);
                break;
            case 0x8D:
                DecodeModRm();
                // Stores the computed offset itself; memory is not read and the segment is
                // ignored.
                _reg[_regField] = _eaOffset;
                break;
            case 0x8E:
                DecodeModRm();
                _seg[_regField & 3] = ReadRm16();
                break;
            case 0x8F:
                DecodeModRm();
                // The address is decoded before the pop moves SP.
                WriteRm16(Pop());
                break;
            case 0x90: // NOP
                break;
            case >= 0x91 and <= 0x97:
                (_reg[AX], _reg[opcode & 7]) = (_reg[opcode & 7], _reg[AX]);
                break;
            case 0x98: // CBW
                // Sign-extends AL into AX: AL = 0x80 gives AX = 0xFF80.
                _reg[AX] = (ushort)(sbyte)Reg8(AL);
                break;
            case 0x99: // CWD
                _reg[DX] = (ushort)((_reg[AX] & 0x8000) != 0 ? 0xFFFF : 0);
                break;
            case 0x9A: // far CALL
            {
                // Offset precedes segment in the instruction. CS is pushed before IP, so RETF pops
                // them in reverse.
                ushort newIp = Fetch16();
                ushort newCs = Fetch16();
                Push(_seg[CS]);
                Push(IP);
                _seg[CS] = newCs;
                IP = newIp;
                break;
            }
            case 0x9B: // WAIT
                break;
            // Bits 12-15 are set in the pushed copy only; POPF drops them again through the Flags
            // setter.
            case 0x9C: Push((ushort)(_flags | 0xF000)); break;
            case 0x9D: Flags = Pop(); break;
            // SAHF loads SF, ZF, AF, PF and CF from AH and keeps the high flag byte. AH = 0xFF
            // yields a low byte of 0xD7.
            case 0x9E: _flags = (_flags & 0xFF00) | (Reg8(AH) & 0xD5) | 0x0002; break;
            case 0x9F: SetReg8(AH, (byte)_flags); break;
            // The 16-bit address comes from the instruction and is relative to DS unless a prefix
            // overrides it.
            case 0xA0: SetReg8(AL, Read8(DataSegment, Fetch16())); break;
            case 0xA1: _reg[AX] = Read16(DataSegment, Fetch16()); break;
            case 0xA2: Write8(DataSegment, Fetch16(), Reg8(AL)); break;
            case 0xA3: Write16(DataSegment, Fetch16(), _reg[AX]); break;
            case >= 0xA4 and <= 0xA7:
            case >= 0xAA and <= 0xAF:
                StringOp(opcode, repeat);
                break;
            case 0xA8: Alu(4, Reg8(AL), Fetch8(), false); break;
            case 0xA9: Alu(4, _reg[AX], Fetch16(), true); break;
            case >= 0xB0 and <= 0xB7:
                // The low three bits are a byte register number, so 0xB4 loads AH.
                SetReg8(opcode & 7, Fetch8());
                break;
            case >= 0xB8 and <= 0xBF:
                _reg[opcode & 7] = Fetch16();
                break;
            case 0xC0: case 0xC1:
            {
                DecodeModRm();
                int value = ReadRm(word);
                // The count byte follows any displacement, and Shift still cuts it to 5 bits.
                WriteRm(word, Shift(_regField, value, Fetch8(), word));
                break;
            }
            case 0xC2:
            {
                // Pops IP, then adds the immediate to SP to discard that many bytes of arguments.
                ushort extra = Fetch16();
                IP = Pop();
                _reg[SP] += extra;
                break;
            }
            case 0xC3:
                IP = Pop();
                break;
            case 0xC4: case 0xC5:
                DecodeModRm();
                _reg[_regField] = Read16(_seg[_eaSegment], _eaOffset);
                // Reads a 32-bit pointer through the decoded address, honouring any prefix: offset
                // into the reg field register, segment into ES or DS.
                _seg[opcode == 0xC4 ? ES : DS] = Read16(_seg[_eaSegment], _eaOffset + 2);
                break;
            case 0xC6: case 0xC7:
                DecodeModRm();
                // The immediate follows any displacement; the reg field is not used.
                WriteRm(word, word ? Fetch16() : Fetch8());
                break;
            case 0xC8:
            {
                ushort frameSize = Fetch16();
                // The nesting level is cut to 5 bits, and frameTop is SP after saving BP. For
                // levels above 1, nesting - 1 outer frame pointers are copied from the old BP
                // chain before frameTop is pushed. ENTER 8,0 just saves BP, sets BP = SP and
                // reserves 8 bytes.
                int nesting = Fetch8() & 0x1F;
                Push(_reg[BP]);
                ushort frameTop = _reg[SP];
                for (int i = 1; i < nesting; i++)
                {
                    _reg[BP] -= 2;
                    Push(Read16(_seg[SS], _reg[BP]));
                }
                if (nesting > 0)
                    Push(frameTop);
                _reg[BP] = frameTop;
                _reg[SP] -= frameSize;
                break;
            }
            case 0xC9:
                // LEAVE undoes ENTER: it drops the locals and restores the caller's BP.
                _reg[SP] = _reg[BP];
                _reg[BP] = Pop();
                break;
            case 0xCA:
            {
                // A far return pops IP, then CS, then releases the immediate byte count of
                // arguments.
                ushort extra = Fetch16();
                IP = Pop();
                _seg[CS] = Pop();
                _reg[SP] += extra;
                break;
            }
            case 0xCB:
                IP = Pop();
                _seg[CS] = Pop();
                break;
            case 0xCC:
                SoftwareInt(3);
                break;
            case 0xCD:
                SoftwareInt(Fetch8());
                break;
            case 0xCE:
                // INTO traps only when OF is set.
                if (GetFlag(Overflow))
                    SoftwareInt(4);
                break;
            // IRET pops IP, CS and flags.
            case 0xCF:
                IP = Pop();
                _seg[CS] = Pop();
                Flags = Pop();
                break;
            case >= 0xD0 and <= 0xD3:
            {
                DecodeModRm();
                // 0xD0 and 0xD1 shift by 1, while 0xD2 and 0xD3 shift by CL.
                int count = opcode < 0xD2 ? 1 : Reg8(CX);
                int value = ReadRm(word);
                WriteRm(word, Shift(_regField, value, count, word));
                break;
            }
            case 0xD4: // AAM
            {
                int radix = Fetch8();
                if (radix == 0) { Interrupt(0); break; }
                int value = Reg8(AL);
                // AH gets the quotient and AL the remainder of AL / immediate: AL = 0x2A (42) with
                // base 10 gives AX = 0x0402. A zero base raises vector 0.
                _reg[AX] = (ushort)(((value / radix) << 8) | (value % radix));
                SetSignZeroParity(_reg[AX], false);
                break;
            }
            case 0xD5: // AAD
            {
                int radix = Fetch8();
                // Folds AH * base + AL into AL and clears AH: 0x0402 with base 10 gives 0x002A.
                // Flags come from that byte.
                _reg[AX] = (ushort)((Reg8(AH) * radix + Reg8(AL)) & 0xFF);
                SetSignZeroParity(_reg[AX], false);
                break;
            }
            case 0xD6: // SALC
                SetReg8(AL, (byte)(GetFlag(Carry) ? 0xFF : 0));
                break;
            case 0xD7: // XLAT
                // The sum is formed in int and wrapped to 16 bits by Linear, so BX + AL stays
                // within the segment.
                SetReg8(AL, Read8(DataSegment, _reg[BX] + Reg8(AL)));
                break;
            case >= 0xD8 and <= 0xDF:
                // Escape to a coprocessor: decode the operand and carry on.
                DecodeModRm();
                break;
            case >= 0xE0 and <= 0xE2:
            {
                sbyte displacement = (sbyte)Fetch8();
                // CX is decremented first, and no flags change. 0xE2 jumps while CX is nonzero,
                // 0xE1 also needs ZF set, and 0xE0 needs it clear. CX = 1 becomes 0 and falls
                // through.
                if ((--_reg[CX] != 0) &&
                    (opcode == 0xE2 || opcode == 0xE1 == GetFlag(Zero)))
                    IP = (ushort)(IP + displacement);
                break;
            }
            case 0xE3:
            {
                sbyte displacement = (sbyte)Fetch8();
                // JCXZ tests CX without decrementing it.
                if (_reg[CX] == 0)
                    IP = (ushort)(IP + displacement);
                break;
            }
            case 0xE4: SetReg8(AL, _ports.In(Fetch8())); break;
            case 0xE5:
            {
                byte port = Fetch8();
                // Word I/O uses two byte accesses, low byte at the port and high byte at the port
                // plus 1.
                _reg[AX] = (ushort)(_ports.In(port) | (_ports.In((ushort)(port + 1)) << 8));
                break;
            }
            case 0xE6: _ports.Out(Fetch8(), Reg8(AL)); break;
            case 0xE7:
            {
                byte port = Fetch8();
                _ports.Out(port, (byte)_reg[AX]);
                _ports.Out((ushort)(port + 1), (byte)(_reg[AX] >> 8));
                break;
            }
            case 0xE8:
            {
                // Adding to ushort wraps, so 0xFFFD steps back three bytes from the address after
                // the instruction, which is also what gets pushed.
                ushort displacement = Fetch16();
                Push(IP);
                IP += displacement;
                break;
            }
            case 0xE9:
            {
                ushort displacement = Fetch16();
                IP += displacement;
                break;
            }
            case 0xEA:
            {
                // Offset precedes segment in the instruction.
                ushort newIp = Fetch16();
                _seg[CS] = Fetch16();
                IP = newIp;
                break;
            }
            case 0xEB:
            {
                sbyte displacement = (sbyte)Fetch8();
                IP = (ushort)(IP + displacement);
                break;
            }
            case 0xEC: SetReg8(AL, _ports.In(_reg[DX])); break;
            // The DX forms reach the full 16-bit port range, unlike the immediate forms' 0-255.
            case 0xED: _reg[AX] = (ushort)(_ports.In(_reg[DX]) | (_ports.In((ushort)(_reg[DX] + 1)) << 8)); break;
            case 0xEE: _ports.Out(_reg[DX], Reg8(AL)); break;
            case 0xEF:
                _ports.Out(_reg[DX], (byte)_reg[AX]);
                _ports.Out((ushort)(_reg[DX] + 1), (byte)(_reg[AX] >> 8));
                break;
            case 0xF4:
                // Step does nothing further until Interrupt clears Halted or the host resets it.
                Halted = true;
                break;
            case 0xF5:
                SetFlag(Carry, !GetFlag(Carry));
                break;
            case 0xF6: case 0xF7:
                DecodeModRm();
                Group3(word);
                break;
            case 0xF8: SetFlag(Carry, false); break;
            case 0xF9: SetFlag(Carry, true); break;
            case 0xFA: SetFlag(InterruptEnable, false); break;
            case 0xFB: SetFlag(InterruptEnable, true); break;
            case 0xFC: SetFlag(Direction, false); break;
            case 0xFD: SetFlag(Direction, true); break;
            case 0xFE:
                DecodeModRm();
                // Only INC and DEC exist for a byte operand; any other reg field throws with the
                // instruction's start address.
                if (_regField > 1) throw Unsupported(start, opcode);
                WriteRm8(IncDec(ReadRm8(), false, _regField == 1));
                break;
            case 0xFF:
                DecodeModRm();
                Group5(start, opcode);
                break;
            default:
                // By this point IP is already past the opcode and Instructions has been
                // incremented.
                throw Unsupported(start, opcode);
        }
    }

    private void Arithmetic(int opcode)
    {
        // Opcode bits 5-3 give the Alu operation, and bits 2-0 the form. 0x01 is ADD r/m16,r16,
        // 0x03 is ADD r16,r/m16, and 0x3D is CMP AX,imm16.
        int operation = opcode >> 3;
        bool word = (opcode & 1) != 0;

        switch (opcode & 7)
        {
            case 0: case 1:
            {
                DecodeModRm();
                int rm = ReadRm(word);
                int reg = ReadRegField(word);
                // The r/m operand is the destination here, and the reg operand in the next form;
                // this order makes SUB and CMP compute destination minus source.
                int result = Alu(operation, rm, reg, word);
                if (operation != 7) WriteRm(word, result);
                break;
            }
            case 2: case 3:
            {
                DecodeModRm();
                int reg = ReadRegField(word);
                int rm = ReadRm(word);
                int result = Alu(operation, reg, rm, word);
                if (operation != 7) WriteRegField(word, result);
                break;
            }
            case 4:
            {
                // The accumulator forms carry no ModR/M byte, just an immediate.
                int result = Alu(operation, Reg8(AL), Fetch8(), false);
                if (operation != 7) SetReg8(AL, (byte)result);
                break;
            }
            default:
            {
                int result = Alu(operation, _reg[AX], Fetch16(), true);
                if (operation != 7) _reg[AX] = (ushort)result;
                break;
            }
        }
    }

    private void Group5(ushort start, int opcode)
    {
        // Reg field: 0 INC, 1 DEC, 2 near CALL, 3 far CALL, 4 near JMP, 5 far JMP, 6 PUSH. Field 7
        // throws.
        switch (_regField)
        {
            case 0:
                WriteRm16(IncDec(ReadRm16(), true, false));
                break;
            case 1:
                WriteRm16(IncDec(ReadRm16(), true, true));
                break;
            case 2: // near CALL
                // The target is read before pushing, so an operand held on the stack is read
                // before SP changes.
                ushort target = ReadRm16();
                Push(IP);
                IP = target;
                break;
            case 3: // far CALL
                // The far forms read a 32-bit pointer from memory: offset first, then segment.
                ushort farIp = Read16(_seg[_eaSegment], _eaOffset);
                ushort farCs = Read16(_seg[_eaSegment], _eaOffset + 2);
                Push(_seg[CS]);
                Push(IP);
                _seg[CS] = farCs;
                IP = farIp;
                break;
            case 4: // near JMP
                IP = ReadRm16();
                break;
            case 5: // far JMP
                IP = Read16(_seg[_eaSegment], _eaOffset);
                _seg[CS] = Read16(_seg[_eaSegment], _eaOffset + 2);
                break;
            case 6:
                Push(ReadRm16());
                break;
            default:
                throw Unsupported(start, opcode);
        }
    }

    /// <summary>
    /// Decimal adjust after addition, and after subtraction when the direction is
    /// negative.
    /// </summary>
    private void Daa() => DecimalAdjust(direction: 1);

    /// <summary>
    /// Same as Daa but subtracting, which turns the adjustment into the one after subtraction.
    /// </summary>
    private void Das() => DecimalAdjust(direction: -1);

    /// <summary>
    /// Both tests use the original AL and CF. A low nibble above 9, or AF, adds (or subtracts) 6.
    /// AL above 0x99, or CF, adds 0x60 and sets CF. After 0x15 + 0x27 = 0x3C, this gives 0x42 with
    /// CF clear. OF is not touched.
    /// </summary>
    private void DecimalAdjust(int direction)
    {
        byte al = Reg8(AL);
        bool carry = GetFlag(Carry);
        int value = al;
        bool newCarry = false;

        if ((value & 0x0F) > 9 || GetFlag(AuxCarry))
        {
            value += 6 * direction;
            newCarry = carry || value is < 0 or > 0xFF;
            SetFlag(AuxCarry, true);
        }
        else
        {
            SetFlag(AuxCarry, false);
        }

        if (al > 0x99 || carry)
        {
            value += 0x60 * direction;
            newCarry = true;
        }

        SetReg8(AL, (byte)value);
        SetFlag(Carry, newCarry);
        SetSignZeroParity(value, word: false);
    }

    private void AsciiAdjust(bool add)
    {
        if ((Reg8(AL) & 0x0F) > 9 || GetFlag(AuxCarry))
        {
            // Adding 0x106 adds 6 to AL and 1 to AH in one word operation, and the high nibble of
            // AL is cleared afterwards. AX = 0x000B becomes 0x0111, then 0x0101. Only AF and CF
            // change.
            _reg[AX] = (ushort)(add ? _reg[AX] + 0x106 : _reg[AX] - 0x106);
            SetFlag(AuxCarry, true);
            SetFlag(Carry, true);
        }
        else
        {
            SetFlag(AuxCarry, false);
            SetFlag(Carry, false);
        }
        SetReg8(AL, (byte)(Reg8(AL) & 0x0F));
    }

    /// <summary>
    /// Builds the exception without throwing it; callers throw it, giving CS and the first byte of
    /// the instruction.
    /// </summary>
    private InvalidOperationException Unsupported(ushort start, int opcode) =>
        new($"8086: unsupported instruction {opcode:X2} at {_seg[CS]:X4}:{start:X4}");
}
