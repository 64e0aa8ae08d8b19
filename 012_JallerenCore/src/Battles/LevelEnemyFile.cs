/*
 * Converts between a list of EnemyKind and the enemy file's bytes: one count byte followed by
 * 290-byte records. Write sizes the output from the list and lays the earlier file's bytes
 * underneath, so record bytes it does not set keep their old values. It then packs each kind at
 * fixed offsets. Read walks the records the count byte names and unpacks the same offsets. Numbers
 * are little-endian words or single bytes read as signed, and names are zero-terminated Latin-1
 * text.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles;

/// <summary>Reads and writes a level's enemy file: a count and up to 256 of its
/// 290-byte kinds.</summary>
public static class LevelEnemyFile
{
    /// <summary>The size of one kind's record.</summary>
    public const int RecordSize = 290;

    /// <summary>The file's bytes, count and records, written over the bytes of <paramref name="before"/>.
    /// </summary>
    public static byte[] Write(IReadOnlyList<EnemyKind> kinds, ReadOnlySpan<byte> before = default)
    {
        // For two kinds the array is 1 + 2 * 290 = 581 bytes.
        var d = new byte[1 + kinds.Count * RecordSize];
        // Copies only as many bytes of before as fit. With the default empty span nothing is
        // copied, and every byte not set below stays zero.
        before[..Math.Min(before.Length, d.Length)].CopyTo(d);
        d[0] = (byte)kinds.Count;
        for (var k = 0; k < kinds.Count; k++)
            Write(kinds[k], d.AsSpan(1 + k * RecordSize, RecordSize));
        return d;
    }

    private static void Write(EnemyKind k, Span<byte> d)
    {
        Text(d, 128, 4, k.Image); Text(d, 132, 23, k.Name);
        for (var b = 0; b < EnemyKind.MaxItems; b++)
        {
            var at = 194 + 6 * b;
            // Slots past the kind's item list get a placeholder stack with code -1, so all 16
            // slots are written every time.
            var item = b < k.Items.Count ? k.Items[b] : new ItemStack(-1, 0xff, 25, 0, 0);
            Word(d, at, item.Code); d[at + 2] = (byte)item.Type; d[at + 3] = (byte)item.Quality;
            d[at + 4] = (byte)item.Count; d[at + 5] = (byte)item.Weight;
        }
        // The item count byte tells Read how many of the six-byte slots from offset 194 to load.
        d[126] = (byte)k.Items.Count;
        d[30] = d[31] = (byte)(8 + 2 * 0);
        d[34] = (byte)k.MissileType;
        d[90] = (byte)k.MissileQuality;
        Word(d, 158, k.MissileFlag);
        d[36] = (byte)k.PiercingResistance;
        d[72] = k.WeaponBonus;
        d[73] = k.Load;
        d[156] = (byte)k.Byte26;
        Word(d, 172, k.EffectImmunity);
        for (var i = 0; i < 10; i++)
        {
            d[174 + i] = (byte)k.Components[i];
            d[184 + i] = (byte)k.ComponentQualities[i];
        }
        for (var i = 0; i < 2; i++)
        {
            d[75 + i] = (byte)k.ArmourTypes[i]; d[79 + i] = (byte)k.ArmourQualities[i];
        }
        d[81] = (byte)k.WeaponType; d[88] = (byte)k.WeaponQuality; d[85] = k.Protection;
        d[91] = (byte)k.ShieldQuality; d[92] = (byte)k.ShieldType;
        d[155] = (byte)k.Byte27;
        Word(d, 164, k.LevelMask);
        d[166] = (byte)k.BaseLoad;
        d[170] = (byte)k.EndsBattleWhenKilled;
        d[171] = k.Class;
        Word(d, 162, k.Appearance); Word(d, 160, k.Identity);
        for (var i = 0; i < 3; i++) d[167 + i] = (byte)k.Palettes[i];
        for (var i = 0; i < 7; i++) d[93 + i] = d[100 + i] = (byte)k.Attributes[i];   // the maximum block is the attribute block again
        for (var i = 0; i < 19; i++) d[107 + i] = (byte)k.Skills[i];
    }

    /// <summary>Parses a file's bytes.</summary>
    public static List<EnemyKind> Read(ReadOnlySpan<byte> data)
    {
        var kinds = new List<EnemyKind>();
        // An empty span yields an empty list instead of an index error.
        var count = data.IsEmpty ? 0 : data[0];
        // Stops at the first record that would not fit whole: a 581-byte file whose count byte
        // says 3 gives two kinds.
        for (var k = 0; k < count && 1 + (k + 1) * RecordSize <= data.Length; k++)
            kinds.Add(ReadKind(data.Slice(1 + k * RecordSize, RecordSize)));
        return kinds;
    }

    private static EnemyKind ReadKind(ReadOnlySpan<byte> d)
    {
        var k = new EnemyKind
        {
            Image = TextOf(d, 128, 4), Name = TextOf(d, 132, 23),
            MissileType = (sbyte)d[34], MissileQuality = (sbyte)d[90], MissileFlag = (short)WordOf(d, 158),
            PiercingResistance = (sbyte)d[36], WeaponBonus = d[72], Load = d[73], Byte26 = (sbyte)d[156],
            EffectImmunity = (short)WordOf(d, 172), WeaponType = (sbyte)d[81], WeaponQuality = (sbyte)d[88],
            Protection = d[85], ShieldQuality = (sbyte)d[91], ShieldType = (sbyte)d[92], Byte27 = (sbyte)d[155],
            LevelMask = (ushort)WordOf(d, 164), BaseLoad = (sbyte)d[166], EndsBattleWhenKilled = (sbyte)d[170], Class = d[171],
            Appearance = (ushort)WordOf(d, 162), Identity = (ushort)WordOf(d, 160)
        };
        for (var i = 0; i < 10; i++)
        {
            k.Components[i] = (sbyte)d[174 + i]; k.ComponentQualities[i] = (sbyte)d[184 + i];
        }
        for (var i = 0; i < 2; i++)
        {
            k.ArmourTypes[i] = (sbyte)d[75 + i]; k.ArmourQualities[i] = (sbyte)d[79 + i];
        }
        for (var i = 0; i < 3; i++) k.Palettes[i] = (sbyte)d[167 + i];
        for (var i = 0; i < 7; i++)
        {
            k.Attributes[i] = (sbyte)d[93 + i]; k.Maximums[i] = (sbyte)d[100 + i];
        }
        for (var i = 0; i < 19; i++) k.Skills[i] = (sbyte)d[107 + i];
        // The loop stops at MaxItems, so a larger count byte cannot read past the record's item
        // table.
        for (var b = 0; b < d[126] && b < EnemyKind.MaxItems; b++)
        {
            var at = 194 + 6 * b;
            k.Items.Add(new ItemStack((short)WordOf(d, at), d[at + 2], d[at + 3], d[at + 4], d[at + 5]));
        }
        return k;
    }

    /// <summary>
    /// Little-endian: bytes 0x34, 0x12 give 0x1234.
    /// </summary>
    private static int WordOf(ReadOnlySpan<byte> d, int at) => d[at] | d[at + 1] << 8;
    private static void Word(Span<byte> d, int at, int value) { d[at] = (byte)value; d[at + 1] = (byte)(value >> 8); }
    /// <summary>
    /// Writes at most size - 1 bytes and then a zero, so the four-byte Image field keeps three
    /// characters. Latin-1 maps each character to one byte and replaces characters outside it with
    /// '?'.
    /// </summary>
    private static void Text(Span<byte> d, int at, int size, string text)
    {
        var bytes = Encoding.Latin1.GetBytes(text);
        var n = Math.Min(bytes.Length, size - 1);
        bytes.AsSpan(0, n).CopyTo(d[at..]);
        d[at + n] = 0;
    }
    /// <summary>
    /// Reads up to the first zero, or the whole field when it has none.
    /// </summary>
    private static string TextOf(ReadOnlySpan<byte> d, int at, int size)
    {
        var field = d.Slice(at, size);
        var end = field.IndexOf((byte)0);
        return Encoding.Latin1.GetString(end < 0 ? field : field[..end]);
    }
}
