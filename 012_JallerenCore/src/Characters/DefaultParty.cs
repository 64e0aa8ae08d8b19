/*
 * Builds a fixed four-member test party and defines two containers that each Character uses.
 * KnownBits is a set of small integers packed into a byte array, with one bit layout for saints
 * and another for formulas. It exposes Bytes directly so other code can copy the raw table. Pack
 * is a 64-entry item list whose live length is the separate Stacks counter, and indices outside
 * the array are passed to the owning party member when Home is set. Create fills each member
 * through public properties and these two types.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

#pragma warning disable CA1861
namespace Jalleren.Core.Characters;

// The coded four-member test party.
public static class DefaultParty
{
    /// <summary>
    /// Holds five 24-byte palettes. Create copies each of the first four with ToArray so members
    /// don't share one array.
    /// </summary>
    public static IReadOnlyList<byte[]> Colours { get; } =
    [
        [63,40,25, 21,21,21, 14,14,14, 9,9,9, 0,0,0, 34,0,0, 40,0,0, 46,0,0],
        [57,54,0, 61,56,21, 0,24,40, 0,17,37, 0,21,37, 28,0,0, 23,0,0, 17,0,0],
        [0,32,52, 0,28,46, 0,24,40, 0,20,34, 0,17,29, 0,13,23, 0,10,17, 9,9,9],
        [63,42,29, 19,15,7, 43,27,17, 37,24,14, 28,19,8, 24,17,9, 22,16,8, 19,15,7],
        new byte[24],
    ];

    public static Party Create(int seed)
    {
        // The seed is stored on the party, but nothing in Create draws from it, so the four
        // members come out the same for every seed.
        var party = new Party { Seed = seed, Purse = Money.Zero };

        var gretch = new Character
        {
            Name = "Gretchen Wilburg", ShortName = "Gretch", Age = 35, IsFemale = true,
            Image = "F60", ImagePalette = Colours[0].ToArray(), ShieldLetter = 'A', Encumbrance = 57,
            VitalArmor = new(74, 25), LimbArmor = new(82, 25), Weapon = new(3, 25),
            MissileWeapon = EquippedItem.None, Shield = EquippedItem.None,
        };
        // Seven values, one per attribute, become both the current and the maximum values. A
        // longer list would make CopyTo throw.
        SetAttributes(gretch, 30, 30, 29, 18, 31, 32, 99);
        SetSkills(gretch, 35, 20, 6, 16, 4, 30, 13, 6, 13, 25, 40, 4, 4, 3, 2, 21, 11, 13, 4);
        gretch.Pack.Add(new(5,3,25,1,0)); gretch.Pack.Add(new(43,74,25,1,0)); gretch.Pack.Add(new(51,82,25,1,0));
        party.Members.Add(gretch);

        var gunther = new Character
        {
            Name = "Gunther Langer", ShortName = "Gunther", Age = 40, IsFemale = false,
            Image = "F01", ImagePalette = Colours[1].ToArray(), ShieldLetter = 'B', Encumbrance = 40,
            VitalArmor = new(74, 25), LimbArmor = new(80, 25), Weapon = new(15, 25),
            MissileWeapon = EquippedItem.None, Shield = EquippedItem.None,
        };
        SetAttributes(gunther, 39, 40, 26, 24, 16, 13, 99);
        SetSkills(gunther, 29, 47, 11, 32, 20, 15, 31, 2, 9, 19, 11, 2, 5, 12, 7, 26, 19, 11, 29);
        gunther.Pack.Add(new(15,15,25,1,0)); gunther.Pack.Add(new(43,74,25,1,0)); gunther.Pack.Add(new(49,80,25,1,0));
        party.Members.Add(gunther);

        var hans = new Character
        {
            Name = "Hans Muller", ShortName = "Hans", Age = 40, IsFemale = false,
            Image = "A00", ImagePalette = Colours[2].ToArray(), ShieldLetter = 'C', Encumbrance = 36,
            VitalArmor = new(73, 25), LimbArmor = new(78, 25), Weapon = EquippedItem.None,
            MissileWeapon = new(31, 25), Shield = EquippedItem.None,
        };
        SetAttributes(hans, 27, 25, 28, 20, 43, 16, 99);
        SetSkills(hans, 11, 19, 3, 6, 19, 3, 20, 48, 10, 19, 27, 23, 32, 8, 33, 8, 14, 4, 7);
        hans.Pack.Add(new(30,31,25,1,0)); hans.Pack.Add(new(95,132,20,1,0)); hans.Pack.Add(new(104,141,45,1,0));
        hans.Pack.Add(new(102,139,25,1,0)); hans.Pack.Add(new(115,152,35,1,0)); hans.Pack.Add(new(47,78,25,1,0));
        hans.Pack.Add(new(42,73,25,1,0)); hans.Pack.Add(new(34,65,25,30,0));
        // Sets four formula bits in Hans's table. Under the formula layout, formula 28 is byte 9,
        // mask 0x02.
        hans.Formulas.UnionWith([1, 21, 28, 61]); party.Members.Add(hans);

        var ebhard = new Character
        {
            Name = "Ebhard of Achdorf", ShortName = "Ebhard", Age = 45, IsFemale = false,
            Image = "C00", ImagePalette = Colours[3].ToArray(), ShieldLetter = 'D', Encumbrance = 58,
            VitalArmor = new(74, 25), LimbArmor = new(82, 25), Weapon = new(17, 25),
            MissileWeapon = EquippedItem.None, Shield = EquippedItem.None,
        };
        SetAttributes(ebhard, 26, 25, 24, 28, 31, 29, 99);
        SetSkills(ebhard, 10, 20, 34, 9, 8, 4, 27, 8, 40, 52, 19, 23, 23, 40, 8, 12, 7, 5, 3);
        ebhard.Pack.Add(new(17,17,25,1,0)); ebhard.Pack.Add(new(43,74,25,1,0)); ebhard.Pack.Add(new(51,82,25,1,0));
        // Under the saint layout, saint 23 lands in byte 2 with mask 0x01.
        ebhard.Saints.UnionWith([3, 23, 46, 50, 113]); party.Members.Add(ebhard);

        return party;
    }

    private static void SetAttributes(Character c, params int[] values)
    {
        values.CopyTo(c.AttributeMaximums, 0);
        values.CopyTo(c.Attributes, 0);
    }

    /// <summary>
    /// Nineteen values fill every skill. A shorter list would leave the later skills at their
    /// current values.
    /// </summary>
    private static void SetSkills(Character c, params int[] values) => values.CopyTo(c.Skills, 0);
}

// Bit n is byte n>>3, mask 0x80>>(n&7) for saints, byte n/3 mask 1<<(n%3) for formulas.
public sealed class KnownBits : ICollection<int>, IReadOnlyCollection<int>
{
    public byte[] Bytes { get; }
    private readonly bool _saints;
    private KnownBits(int bytes, bool saints) { Bytes = new byte[bytes]; _saints = saints; }
    public static KnownBits FormulaTable() => new(22, false);
    public static KnownBits SaintTable() => new(20, true);

    /// <summary>
    /// Capacity follows from the byte count: 20 saint bytes times 8 gives 160, and 22 formula bytes
    /// times 3 gives 66, matching SaintCount and FormulaCount.
    /// </summary>
    public int Capacity => _saints ? Bytes.Length * 8 : Bytes.Length * 3;
    /// <summary>
    /// Counts by testing every position up to Capacity, so each call costs Capacity lookups.
    /// </summary>
    public int Count
    {
        get
        {
            int count = 0;
            for (int n = 0; n < Capacity; n++)
            {
                count += Contains(n) ? 1 : 0;
            }

            return count;
        }
    }
    public bool IsReadOnly => false;

    private (int Index, int Mask) Bit(int n) => _saints
        ? (n >> 3, 0x80 >> (n & 7))
        : (n / 3, 1 << (n % 3));
    public bool Contains(int n)
    {
        if (n < 0 || n >= Capacity) return false;
        var (index, mask) = Bit(n);
        return (Bytes[index] & mask) != 0;
    }
    /// <summary>
    /// Numbers outside 0..Capacity-1 are ignored without error, and repeats change nothing.
    /// </summary>
    public void Add(int n)
    {
        if (n >= 0 && n < Capacity)
        {
            var (index, mask) = Bit(n);
            Bytes[index] |= (byte)mask;
        }
    }
    public bool Remove(int n)
    {
        // Returns false for numbers that are out of range or not set.
        if (!Contains(n)) return false;
        var (index, mask) = Bit(n);
        Bytes[index] &= (byte)~mask;
        return true;
    }
    public void UnionWith(IEnumerable<int> numbers) { foreach (int n in numbers) Add(n); }
    public void Clear() { for (int n = 0; n < Capacity; n++) Remove(n); }
    /// <summary>
    /// Writes the set numbers in ascending order, so the array needs room for Count of them from
    /// arrayIndex on.
    /// </summary>
    public void CopyTo(int[] array, int arrayIndex) { foreach (int n in this) array[arrayIndex++] = n; }
    public IEnumerator<int> GetEnumerator() { for (int n = 0; n < Capacity; n++) if (Contains(n)) yield return n; }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
}

public sealed class Pack : IReadOnlyList<ItemStack>
{
    public const int Size = Character.PackSize;
    /// <summary>
    /// Every entry starts as the shared Zero record. Zero is static, so it is initialised before
    /// any instance field.
    /// </summary>
    private readonly ItemStack[] _entries = Enumerable.Repeat(Zero, Size).ToArray();
    public static readonly ItemStack Zero = new(0, 0, 0, 0, 0);

    /// <summary>
    /// Owning party and member index, consulted only for indices outside 0..63.
    /// </summary>
    internal (Party Party, int Member)? Home { get; set; }

    public int Stacks { get; set; }
    /// <summary>
    /// Stacks is stored raw and Count clamps it, so Stacks -1 reads as 0 and 70 as 64. Enumeration
    /// and FindIndex go by Count.
    /// </summary>
    public int Count => Math.Clamp(Stacks, 0, Size);
    public ItemStack this[int index]
    {
        get => index is >= 0 and < Size ? _entries[index] : Outside(index);
        set
        {
            if (index is >= 0 and < Size)
            {
                _entries[index] = value;
            }
            else
            {
                SetOutside(index, value);
            }
        }
    }
    public IReadOnlyList<ItemStack> Entries => _entries;

    public void Add(ItemStack stack)
    {
        // A full pack ignores any further add without error.
        if (Stacks < Size)
        {
            this[Stacks] = stack;
            Stacks = (sbyte)(Stacks + 1);
        }
    }
    public void AddRange(IEnumerable<ItemStack> stacks) { foreach (ItemStack stack in stacks) Add(stack); }

    public void RemoveAt(int index)
    {
        // Each entry from index upward takes the next one, including the first slot past the last
        // stack. With all 64 slots used, that read is index 64, which Outside resolves.
        for (int i = index; i < Stacks; i++)
        {
            this[i] = this[i + 1];
        }

        Stacks = (sbyte)(Stacks - 1);
    }

    // Removal shifts only the slots actually occupied; the vacated top slot holds stale data the
    // game never touches.
    public void RemoveInBattle(int index)
    {
        // For example, with Stacks 5 and index 1, slots 1..3 take 2..4, slot 4 keeps its old value
        // and Stacks becomes 4. Removing the last stack shifts nothing.
        if (index < Stacks - 1)
        {
            var remaining = Stacks - index - 1;
            var slot = index;
            while (remaining != 0)
            {
                this[slot] = this[slot + 1];
                remaining--;
                slot++;
            }
        }

        Stacks = (sbyte)(Stacks - 1);
    }

    public int FindIndex(Predicate<ItemStack> match)
    {
        for (int i = 0; i < Count; i++)
        {
            if (match(_entries[i])) return i;
        }

        return -1;
    }

    /// <summary>
    /// Copies all 64 entries, unused ones included, and the raw Stacks. Home is left as it was.
    /// </summary>
    public void CopyFrom(Pack other)
    {
        Array.Copy(other._entries, _entries, Size);
        Stacks = other.Stacks;
    }

    public void Clear()
    {
        Array.Fill(_entries, Zero);
        Stacks = 0;
    }

    public IEnumerator<ItemStack> GetEnumerator()
    {
        for (int i = 0; i < Count; i++)
        {
            yield return _entries[i];
        }
    }

    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();

    // Indices outside the 64 entries are resolved through the owning party member, if any.
    private ItemStack Outside(int index) =>
        Home is { } home ? home.Party.EntryOutside(home.Member, index) : Zero;

    private void SetOutside(int index, ItemStack value)
    {
        // Without Home, writes outside the array are dropped.
        if (Home is { } home)
        {
            home.Party.SetEntryOutside(home.Member, index, value);
        }
    }
}
