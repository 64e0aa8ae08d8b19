using System;
using System.Collections.Generic;
using System.Linq;

using Jalleren.Core.Economy;

namespace Jalleren.Core.Characters;

/// <summary>
///     The party: up to five characters and the shared purse, plus a byte view of the save record's
///     pack entries, formula records and saint records. See <see cref="Character" /> for the per-member layout.
/// </summary>
public sealed class Party
{
    public const int MaxMembers = 5;

    // The save record's layout; each constant below bounds one of its areas.
    private const int PacksAt = 62;       //           one pack per character, PackBytes each
    private const int PackBytes = 384;    //  62 + 5 * 384 is where the formulas start.

    /// <summary>
    /// A pack of 384 bytes holds 64 entries, with index 0..63. The code takes two bytes, low byte
    /// first.
    /// </summary>
    private const int EntryBytes = 6;     //        six bytes: Code, Type, Quality, Count, Weight

    private const int FormulasAt = 1982;  // 22 bytes per character
    private const int FormulaBytes = 22;  //      2092 is where the saint record starts.

    /// <summary>
    /// The last saint byte is at 2092 + 4 * 20 + 19 = 2191.
    /// </summary>
    private const int SaintsAt = 2092;    // characters 0..4, 20 bytes records
    private const int SaintBytes = 20;
    private const int SaintsEnd = 2192;   // the party record ends here — memory reads zero after

    /// <summary>The leader's index in <see cref="Members" />.</summary>
    public int LeaderIndex { get; set; }

    /// <summary>The leader's record; an index outside the members falls back to <see cref="Slot" />.</summary>
    public Character Leader =>
        LeaderIndex < 0 || LeaderIndex >= Members.Count ? Slot(LeaderIndex) : Members[LeaderIndex];

    /// <summary>The members that are able, in order.</summary>
    public IEnumerable<Character> Able => Members.Where(m => m.IsAble);

    /// <summary>The members that are present, in order.</summary>
    public IEnumerable<Character> Present => Members.Where(m => m.IsPresent);

    /// <summary>Moves the lead to the first able member when the current leader is not able.</summary>
    public void EnsureAbleLeader()
    {
        // With no members the leader is left as is. Checking Leader on an empty party would call
        // Slot and create a spare record.
        if (Members.Count == 0 || Leader.IsAble)
        {
            return;
        }

        int found = Members.FindIndex(static m => m.IsAble);
        // When no member is able, LeaderIndex stays on the unable leader.
        if (found >= 0)
        {
            LeaderIndex = found;
        }
    }

    public int Fame { get; set; }

    /// <summary>The group's skill — the best of any able member, zero when none is.</summary>
    public int BestSkill(Skill skill)
    {
        // DefaultIfEmpty keeps Max from throwing when no member is able.
        return Able.Select(m => m[skill]).DefaultIfEmpty(0).Max();
    }

    public int PhilosophersStone { get; set; }

    public Money Purse { get; set; }
    public Money BankNotes { get; set; }

    public int Seed { get; set; }

    public int Resolve(int who)
    {
        return who == -1 ? LeaderIndex : who;
    }

    /// <summary>The member at the index when present, otherwise null.</summary>
    public Character PresentMember(int index)
    {
        // Out-of-range indexes, negatives included, give null instead of throwing.
        return index >= 0 && index < Members.Count && Members[index].IsPresent ? Members[index] : null;
    }

    /// <summary>
    ///     The record at the index (-1 is the leader): a member, else the slot's spare record, created empty on
    ///     first use; outside the slots a fresh empty record.
    /// </summary>
    public Character Slot(int index)
    {
        // Only -1 is mapped to the leader; other negative indexes fall through to the fresh empty
        // record.
        index = Resolve(index);
        Character character;
        if (index >= 0 && index < Members.Count)
        {
            character = Members[index];
        }
        else if (index >= 0 && index < MaxMembers)
        {
            // The spare is created once and then reused, so writes through it persist between
            // calls.
            character = _spare[index] ??= new Character { Status = CharacterStatus.Empty };
        }
        else
        {
            // A new record is made on each call, so changes made to it are lost. Slot(-1) lands
            // here when LeaderIndex is itself -1.
            return new Character { Status = CharacterStatus.Empty };
        }

        // Home is set on every lookup of a member or spare, so the pack points back to this party
        // and slot. The fresh record returned above never gets a Home.
        character.Pack.Home = (this, index);
        return character;
    }

    /// <summary>A departed member's record at an index past the current members, otherwise null.</summary>
    public Character SpareRecord(int index)
    {
        // The result is non-null only for a slot emptied by TrimToSize. Indexes still held by
        // members, negative indexes and indexes of 5 or more give null.
        return index < Members.Count || index >= MaxMembers || !_departed[index]
            ? null
            : _spare[index];
    }

    /// <summary>Drops trailing members that are not present, keeping their records as departed spares.</summary>
    public void TrimToSize()
    {
        // Only trailing absent members are moved; an absent member before a present one stays in
        // the list. LeaderIndex is not changed, so Leader may then resolve to the departed spare
        // through Slot.
        while (Members.Count > 0 && !Members[^1].IsPresent)
        {
            // The slot index is taken before RemoveAt shrinks the count. This overwrites any
            // earlier spare record held at that slot.
            _spare[Members.Count - 1] = Members[^1];
            _departed[Members.Count - 1] = true;
            Members.RemoveAt(Members.Count - 1);
        }
    }

    /// <summary>Reads a pack entry through the byte view of the save record.</summary>
    internal ItemStack EntryOutside(int slot, int index)
    {
        int at = PacksAt + (slot * PackBytes) + (index * EntryBytes);
        // The code is little-endian: bytes 0x34 then 0x12 give code 0x1234.
        return new ItemStack(MemoryByte(at) | (MemoryByte(at + 1) << 8), MemoryByte(at + 2), MemoryByte(at + 3), MemoryByte(at + 4), MemoryByte(at + 5));
    }

    internal void SetEntryOutside(int slot, int index, ItemStack value)
    {
        int at = PacksAt + (slot * PackBytes) + (index * EntryBytes);
        // Only an offset of 56 is routed to the entry before the first pack; it arises when slot *
        // 384 + index * 6 is -6, for example slot 0 with index -1.
        if (at == 56)
        {
            BeforeFirstPack = value;
        }
        else
        {
            SetMemoryEntry(at, value);
        }
    }

    /// <summary>The save record's byte at the offset: the entry before the first pack, the packs, the formulas and the saint records; zero elsewhere.</summary>
    public int MemoryByte(int offset)
    {
        // These six bytes, 56..61, sit just before PacksAt and use the same field order as a pack
        // entry.
        if (offset is >= 56 and < PacksAt)
        {
            return EntryByte(BeforeFirstPack, offset - 56);
        }
        if (offset is >= PacksAt and < FormulasAt)
        {
            int rel = offset - PacksAt;
            // Since 384 is a multiple of 6, rel % 6 is the field within the entry. For offset 500,
            // rel is 438, which gives slot 1, entry 54 / 6 = 9 and field 0, the code's low byte.
            return EntryByte(Slot(rel / PackBytes).Pack.Entries[(rel % PackBytes) / EntryBytes], rel % EntryBytes);
        }
        if (offset is >= FormulasAt and < SaintsAt)
        {
            // Reading goes through Slot, so it can create spare records for slots past the
            // members. Offset 2000 reads byte 18 of member 0's formulas.
            return Slot((offset - FormulasAt) / FormulaBytes).Formulas.Bytes[(offset - FormulasAt) % FormulaBytes];
        }
        if (offset is >= SaintsAt and < SaintsEnd)
        {
            return Slot((offset - SaintsAt) / SaintBytes).Saints.Bytes[(offset - SaintsAt) % SaintBytes];
        }

        return 0;
    }

    public void SetMemoryByte(int offset, int value)
    {
        // The cast keeps the low 8 bits, so 0x1234 is stored as 0x34. Offsets outside the four
        // areas are ignored.
        byte b = (byte)value;
        if (offset is >= 56 and < PacksAt)
        {
            BeforeFirstPack = WithByte(BeforeFirstPack, offset - 56, b);
        }
        else if (offset is >= PacksAt and < FormulasAt)
        {
            int rel = offset - PacksAt;
            Pack pack = Slot(rel / PackBytes).Pack;
            int index = (rel % PackBytes) / EntryBytes;
            // This is a read-modify-write that replaces one field of the entry and keeps the other
            // five.
            pack[index] = WithByte(pack[index], rel % EntryBytes, b);
        }
        else if (offset is >= FormulasAt and < SaintsAt)
        {
            Slot((offset - FormulasAt) / FormulaBytes).Formulas.Bytes[(offset - FormulasAt) % FormulaBytes] = b;
        }
        else if (offset is >= SaintsAt and < SaintsEnd)
        {
            Slot((offset - SaintsAt) / SaintBytes).Saints.Bytes[(offset - SaintsAt) % SaintBytes] = b;
        }
    }

    /// <summary>The offset of a byte of a member's saint record.</summary>
    public static int SaintByteOffset(int who, int index)
    {
        // No range check is made. Member 2, byte 3 is 2092 + 40 + 3 = 2135.
        return SaintsAt + (who * SaintBytes) + index;
    }

    /// <summary>The offset of a byte of a member's formula record.</summary>
    public static int FormulaByteOffset(int who, int index)
    {
        // No range check is made. Member 1, byte 0 is 1982 + 22 = 2004.
        return FormulasAt + (who * FormulaBytes) + index;
    }

    /// <summary>The current members, in order.</summary>
    public List<Character> Members { get; } = [];

    /// <summary>Writes an entry's six fields, the code's low byte first.</summary>
    private void SetMemoryEntry(int offset, ItemStack value)
    {
        // This relies on SetMemoryByte truncating to a byte: Code supplies the low byte and Code
        // >> 8 the high byte. Bits above 16 are dropped.
        SetMemoryByte(offset, value.Code);
        SetMemoryByte(offset + 1, value.Code >> 8);
        SetMemoryByte(offset + 2, value.Type);
        SetMemoryByte(offset + 3, value.Quality);
        SetMemoryByte(offset + 4, value.Count);
        SetMemoryByte(offset + 5, value.Weight);
    }

    /// <summary>
    /// Shift binds tighter than &amp;, so case 1 is (Code &gt;&gt; 8) &amp; 0xFF. Callers pass k in
    /// 0..5; anything above 4 maps to Weight.
    /// </summary>
    private static int EntryByte(ItemStack e, int k) => k switch
    {
        0 => e.Code & 0xFF,
        1 => e.Code >> 8 & 0xFF,
        2 => e.Type & 0xFF,
        3 => e.Quality & 0xFF,
        4 => e.Count & 0xFF,
        _ => e.Weight & 0xFF
    };

    private static ItemStack WithByte(ItemStack e, int k, byte b)
    {
        return k switch
        {
            0 => e with { Code = (e.Code & 0xFF00) | b },
            1 => e with { Code = (e.Code & 0xFF) | (b << 8) },
            2 => e with { Type = b },
            3 => e with { Quality = b },
            4 => e with { Count = b },
            _ => e with { Weight = b }
        };
    }

    // One shared result buffer for the party queries.
    public PartyQueryResult Last { get; } = new();

    /// <summary>The entry stored just before the first pack (offsets 56..61).</summary>
    public ItemStack BeforeFirstPack { get; set; } = Pack.Zero;

    /// <summary>Records for the slots past the current members.</summary>
    private readonly Character[] _spare = new Character[MaxMembers];

    /// <summary>Whether _spare[i] holds a member that left the party.</summary>
    private readonly bool[] _departed = new bool[MaxMembers];
}

public sealed class PartyQueryResult
{
    public int Member { get; set; }

    public int Value { get; set; }
    public int Skill { get; set; }
    public int AttributeValue { get; set; }
    public int AttributeMember { get; set; }
}

/// <summary>One record of the saint table.</summary>
public readonly record struct SaintInfo(int FeastDay, int Background, int MinFavor, int MaxFavor, int MinVirtue, int BaseChance, SaintUse Use)
{
    /// <summary>
    /// This lets the table list the use as a plain number. The cast does not check that the value
    /// names a SaintUse member.
    /// </summary>
    public SaintInfo(int feastDay, int background, int minFavor, int maxFavor, int minVirtue, int baseChance, int use)
        : this(feastDay, background, minFavor, maxFavor, minVirtue, baseChance, (SaintUse)use)
    {
    }
}

/// <summary>The saint table's 136 records.</summary>
public static class SaintTable
{
    /// <summary>
    /// This must equal the number of records listed below.
    /// </summary>
    public const int Count = 136;

    public const int NeedsAWoman = 2;

    /// <summary>
    /// The index must be 0..Count-1; any other value throws IndexOutOfRangeException.
    /// </summary>
    public static SaintInfo Of(int saint) => Saints[saint];

    private static readonly SaintInfo[] Saints =
    [
        new SaintInfo(335, 2, 15, 99, 43, 25, 1),
        new SaintInfo(036, 9, 20, 80, 24, 25, 1),
        new SaintInfo(021, 9, 10, 99, 19, 25, 1),
        new SaintInfo(031, 0, 15, 99, 23, 25, 1),
        new SaintInfo(319, 6, 25, 99, 39, 60, 1),
        new SaintInfo(139, 1, 15, 99, 44, 65, 1),
        new SaintInfo(168, 2, 10, 99, 28, 40, 1),
        new SaintInfo(334, 7, 05, 50, 14, 20, 1),
        new SaintInfo(231, 7, 20, 99, 37, 15, 1),
        new SaintInfo(017, 7, 20, 99, 35, 35, 1),
        new SaintInfo(164, 5, 10, 99, 59, 65, 1),
        new SaintInfo(199, 1, 15, 99, 18, 25, 1),
        new SaintInfo(008, 7, 20, 50, 78, 70, 1),
        new SaintInfo(338, 9, 20, 50, 32, 40, 1),
        new SaintInfo(030, 9, 15, 60, 21, 20, 1),
        new SaintInfo(156, 6, 10, 90, 25, 10, 1),
        new SaintInfo(329, 9, 30, 70, 46, 30, 1),
        new SaintInfo(120, 9, 10, 99, 33, 25, 1),
        new SaintInfo(327, 9, 25, 99, 41, 50, 1),
        new SaintInfo(015, 0, 15, 99, 23, 25, 1),
        new SaintInfo(213, 9, 10, 50, 40, 50, 3),
        new SaintInfo(205, 8, 50, 99, 54, 50, 1),
        new SaintInfo(207, 7, 15, 99, 31, 25, 1),
        new SaintInfo(224, 8, 30, 70, 33, 20, 1),
        new SaintInfo(155, 8, 10, 99, 22, 30, 1),
        new SaintInfo(329, 0, 15, 99, 34, 55, 1),
        new SaintInfo(161, 0, 20, 99, 36, 60, 1),
        new SaintInfo(270, 7, 15, 75, 15, 30, 1),
        new SaintInfo(299, 7, 25, 99, 28, 35, 1),
        new SaintInfo(270, 7, 25, 99, 54, 50, 1),
        new SaintInfo(270, 7, 25, 80, 30, 40, 1),
        new SaintInfo(145, 0, 10, 75, 30, 25, 1),
        new SaintInfo(283, 1, 25, 99, 38, 20, 1),
        new SaintInfo(096, 0, 20, 60, 57, 45, 1),
        new SaintInfo(017, 8, 20, 65, 26, 10, 1),
        new SaintInfo(085, 7, 30, 99, 53, 45, 1),
        new SaintInfo(221, 6, 20, 99, 29, 15, 1),
        new SaintInfo(304, 8, 20, 99, 52, 50, 1),
        new SaintInfo(107, 4, 15, 99, 59, 60, 1),
        new SaintInfo(140, 0, 30, 60, 45, 60, 1),
        new SaintInfo(136, 8, 20, 75, 21, 10, 1),
        new SaintInfo(287, 0, 20, 99, 05, 10, 1),
        new SaintInfo(336, 1, 10, 60, 29, 25, 1),
        new SaintInfo(221, 6, 20, 99, 31, 55, 1),
        new SaintInfo(312, 6, 15, 99, 40, 30, 1),
        new SaintInfo(154, 7, 15, 50, 32, 40, 1),
        new SaintInfo(139, 4, 20, 99, 42, 25, 1),
        new SaintInfo(264, 7, 30, 99, 41, 30, 1),
        new SaintInfo(014, 7, 25, 99, 37, 30, 1),
        new SaintInfo(269, 0, 30, 99, 17, 45, 1),
        new SaintInfo(254, 0, 40, 99, 24, 35, 1),
        new SaintInfo(125, 7, 25, 99, 17, 35, 1),
        new SaintInfo(274, 5, 10, 60, 10, 01, 1),
        new SaintInfo(273, 3, 30, 75, 56, 45, 1),
        new SaintInfo(003, 9, 40, 99, 73, 75, 1),
        new SaintInfo(114, 6, 40, 99, 23, 10, 1),
        new SaintInfo(005, 4, 40, 75, 34, 50, 1),
        new SaintInfo(077, 8, 35, 99, 26, 30, 1),
        new SaintInfo(245, 1, 35, 99, 45, 15, 1),
        new SaintInfo(125, 5, 15, 99, 64, 60, 1),
        new SaintInfo(125, 4, 15, 99, 39, 55, 1),
        new SaintInfo(311, 1, 25, 99, 55, 40, 1),
        new SaintInfo(158, 6, 25, 50, 44, 55, 1),
        new SaintInfo(321, 2, 30, 99, 74, 80, 1),
        new SaintInfo(289, 8, 15, 75, 16, 10, 1),
        new SaintInfo(194, 6, 30, 99, 61, 75, 1),
        new SaintInfo(075, 6, 20, 99, 30, 35, 1),
        new SaintInfo(168, 1, 15, 99, 47, 40, 1),
        new SaintInfo(260, 8, 25, 99, 13, 25, 1),
        new SaintInfo(307, 1, 50, 99, 34, 50, 1),
        new SaintInfo(311, 0, 20, 99, 63, 65, 1),
        new SaintInfo(135, 4, 10, 99, 21, 35, 1),
        new SaintInfo(015, 8, 10, 99, 85, 70, 1),
        new SaintInfo(206, 7, 12, 50, 25, 40, 1),
        new SaintInfo(292, 7, 35, 75, 66, 50, 1),
        new SaintInfo(294, 0, 10, 99, 36, 15, 1),
        new SaintInfo(256, 2, 10, 50, 37, 25, 1),
        new SaintInfo(089, 6, 40, 99, 20, 30, 1),
        new SaintInfo(136, 4, 15, 60, 22, 30, 1),
        new SaintInfo(078, 7, 35, 99, 27, 35, 1),
        new SaintInfo(301, 7, 20, 90, 15, 05, 1),
        new SaintInfo(043, 6, 40, 99, 61, 75, 1),
        new SaintInfo(069, 0, 20, 99, 31, 25, 1),
        new SaintInfo(178, 4, 25, 99, 51, 60, 1),
        new SaintInfo(222, 7, 30, 99, 20, 10, 1),
        new SaintInfo(351, 7, 50, 99, 80, 60, 1),
        new SaintInfo(074, 7, 30, 99, 49, 45, 1),
        new SaintInfo(347, 8, 40, 99, 77, 65, 1),
        new SaintInfo(291, 7, 20, 99, 17, 35, 1),
        new SaintInfo(167, 9, 35, 99, 60, 50, 1),
        new SaintInfo(201, 9, 25, 75, 46, 45, 1),
        new SaintInfo(053, 9, 25, 99, 52, 10, 1),
        new SaintInfo(280, 7, 25, 99, 35, 40, 1),
        new SaintInfo(315, 7, 25, 99, 69, 65, 1),
        new SaintInfo(264, 7, 20, 80, 26, 25, 1),
        new SaintInfo(265, 7, 30, 50, 81, 70, 1),
        new SaintInfo(272, 3, 25, 99, 72, 55, 1),
        new SaintInfo(054, 8, 35, 99, 71, 70, 1),
        new SaintInfo(240, 5, 10, 99, 66, 65, 1),
        new SaintInfo(340, 1, 25, 99, 49, 55, 1),
        new SaintInfo(347, 9, 20, 99, 25, 40, 1),
        new SaintInfo(181, 1, 30, 99, 47, 60, 1),
        new SaintInfo(210, 4, 15, 99, 18, 20, 1),
        new SaintInfo(208, 2, 25, 99, 56, 20, 1),
        new SaintInfo(076, 0, 25, 99, 22, 15, 1),
        new SaintInfo(066, 7, 20, 80, 70, 60, 1),
        new SaintInfo(206, 7, 27, 52, 19, 35, 1),
        new SaintInfo(066, 8, 40, 99, 16, 10, 1),
        new SaintInfo(180, 7, 25, 75, 58, 55, 1),
        new SaintInfo(001, 2, 25, 99, 62, 50, 1),
        new SaintInfo(054, 7, 10, 75, 19, 20, 1),
        new SaintInfo(272, 3, 40, 60, 75, 70, 1),
        new SaintInfo(007, 5, 10, 99, 67, 50, 1),
        new SaintInfo(181, 5, 10, 99, 29, 35, 1),
        new SaintInfo(007, 6, 25, 99, 27, 45, 1),
        new SaintInfo(228, 5, 40, 90, 19, 45, 1),
        new SaintInfo(092, 2, 25, 99, 64, 50, 1),
        new SaintInfo(020, 7, 15, 90, 28, 10, 1),
        new SaintInfo(091, 4, 40, 99, 42, 65, 1),
        new SaintInfo(228, 6, 20, 99, 27, 30, 1),
        new SaintInfo(121, 4, 30, 99, 25, 65, 1),
        new SaintInfo(284, 7, 40, 99, 50, 30, 1),
        new SaintInfo(140, 7, 10, 99, 62, 65, 1),
        new SaintInfo(313, 2, 25, 99, 38, 40, 1),
        new SaintInfo(182, 7, 10, 65, 24, 15, 1),
        new SaintInfo(028, 1, 15, 99, 68, 65, 1),
        new SaintInfo(045, 7, 10, 50, 48, 45, 1),
        new SaintInfo(202, 7, 30, 80, 65, 40, 1),
        new SaintInfo(166, 6, 40, 99, 48, 65, 1),
        new SaintInfo(269, 4, 35, 99, 44, 60, 1),
        new SaintInfo(295, 0, 15, 65, 25, 15, 1),
        new SaintInfo(312, 7, 20, 99, 35, 35, 1),
        new SaintInfo(157, 6, 25, 99, 50, 55, 1),
        new SaintInfo(311, 6, 15, 50, 43, 55, 1),
        new SaintInfo(273, 6, 20, 99, 24, 35, 1),
        new SaintInfo(117, 8, 10, 65, 23, 15, 1)
    ];
}
