using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// The item piles scattered over the level. LOOT.COD is a flat array of 6-byte records; each
/// pile on LEVELx.MAP points straight at one of them, and the shared chest pool does too. The two
/// refer to the same records, so taking from one takes from both.
/// </summary>
public sealed class LootStore
{
    /// <summary>
    /// Code is written low byte first as 16 bits. The other four fields keep only their low byte,
    /// so a count of 300 is stored as 44.
    /// </summary>
    public const int RecordSize = 6;

    public List<ItemStack> Records { get; } = [];

    public List<LootPile> Piles { get; } = [];

    /// <summary>Pool offset of the record each chest holds, <c>-1</c> once it is empty.</summary>
    public int[] ChestOffsets { get; } = new int[20];

    /// <summary>LOOT.COD, one record per stack, in the same order as <see cref="Records"/>.</summary>
    public byte[] ToFile()
    {
        byte[] data = new byte[Records.Count * RecordSize];

        for (int i = 0; i < Records.Count; i++)
        {
            ItemStack s = Records[i];
            int at = i * RecordSize;

            data[at + 0] = (byte)s.Code;
            data[at + 1] = (byte)(s.Code >> 8);
            data[at + 2] = (byte)s.Type;
            data[at + 3] = (byte)s.Quality;
            data[at + 4] = (byte)s.Count;
            data[at + 5] = (byte)s.Weight;
        }

        return data;
    }

    public void FromFile(ReadOnlySpan<byte> data)
    {
        Records.Clear();

        // Trailing bytes too short for a whole record are ignored. Empty data leaves Records empty
        // but still sets FileExists.
        for (int at = 0; at + RecordSize <= data.Length; at += RecordSize)
        {
            // The short cast sign-extends, so a code written from a negative value reads back
            // negative.
            int code = (short)(data[at] | data[at + 1] << 8);

            Records.Add(new ItemStack(code, data[at + 2], data[at + 3], data[at + 4], data[at + 5]));
        }

        FileExists = true;
    }

    public int Gathered { get; set; }

    public bool FileExists { get; set; }

    /// <summary>Adds <paramref name="n"/> records to the end of the file, returns their pool offset.</summary>
    public int Append(IReadOnlyList<ItemStack> records, int n)
    {
        // This is a byte offset into the pool: with 3 records already present, the new ones start
        // at 18.
        int offset = Records.Count * RecordSize;
        FileExists = true;

        for (int i = 0; i < n && i < records.Count; i++)
        {
            Records.Add(records[i]);
        }

        return (short)offset;
    }

    public void Take(List<ItemStack> work, int keep, int[] counts, int[] offsets, int n)
    {
        FileExists = true;

        if (work.Count > keep)
        {
            work.RemoveRange(keep, work.Count - keep);
        }

        for (int i = 0; i < n; i++)
        {
            if (offsets[i] == -1)
            {
                continue;
            }

            int o = offsets[i];
            int c = counts[i] & 0xff;
            // Offsets are in bytes and records are six bytes long, so offset 18 is record 3.
            int start = o / RecordSize;

            var taken = new List<ItemStack>();

            for (int k = 0; k < c && start + k < Records.Count; k++)
            {
                taken.Add(Records[start + k]);
            }

            Merge(work, taken, taken.Count);

            if (start >= 0 && start < Records.Count)
            {
                Records.RemoveRange(start, Math.Min(c, Records.Count - start));
            }

            // Offsets after the one removed move down by that many bytes.
            int moved = c * RecordSize;

            // Example: taking 2 records at offset 12 moves an offset of 30 down to 18.
            for (int j = i; j < n; j++)
            {
                if (o < offsets[j])
                {
                    offsets[j] -= moved;
                }
            }

            for (int d = 0; d < ChestOffsets.Length; d++)
            {
                // A chest pointing exactly at the taken records becomes -1, which marks it empty.
                // Piles below are handled the same way.
                if (ChestOffsets[d] == o)
                {
                    ChestOffsets[d] = -1;
                }

                if (o < ChestOffsets[d])
                {
                    ChestOffsets[d] -= moved;
                }
            }

            foreach (LootPile p in Piles)
            {
                if (p.Offset == o)
                {
                    p.Offset = -1;
                }

                if (o < p.Offset)
                {
                    p.Offset -= moved;
                }
            }
        }
    }

    public static void Merge(List<ItemStack> work, IReadOnlyList<ItemStack> records, int c)
    {
        for (int n = 0; n < c && n < records.Count; n++)
        {
            ItemStack add = records[n];
            // Stacks match on code, type and quality only. The weight of the stack already in the
            // list is kept.
            int hit = work.FindIndex(s => s.Code == add.Code && s.Type == add.Type && s.Quality == add.Quality);

            if (hit >= 0)
            {
                // The count wraps at 256, so 200 and 100 merge to 44.
                work[hit] = work[hit] with { Count = (work[hit].Count + add.Count) & 0xff };
            }
            else
            {
                work.Add(add);
            }
        }
    }
}

public sealed class LootPile
{
    public required int Level { get; init; }

    public MapPoint Position { get; set; }

    public int Count { get; set; }

    public bool Visible { get; set; }

    /// <summary>
    /// This stays -2 until an offset is given, which keeps it apart from the -1 that Take writes
    /// once the records are gone.
    /// </summary>
    public int Offset { get; set; } = -2;
}
