/*
 * Converts characters and item caches to and from their on-disk byte forms. CacheFile only hands
 * the bytes to ItemStores and returns its File. CharacterRecords maps a 554-byte character record
 * at fixed offsets. On read it keeps a copy of the whole record, and on write it starts from that
 * copy, so bytes it does not model survive a round trip unchanged.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Items;

namespace Jalleren.Persistence;

public static class CacheFile
{
    public static ItemStores Read(ReadOnlySpan<byte> file)
    {
        var stores = new ItemStores();
        stores.Load(file);
        return stores;
    }

    public static byte[] Write(ItemStores stores) => stores.File;
}

/// <summary>A character's 554-byte record.</summary>
public static class CharacterRecords
{
    public const int Size = 554;
    /// <summary>
    /// The layout ends exactly at Size: the pack's 64 stacks of 6 bytes run from offset 170 to 553.
    /// Saints take 128 to 147 and formulas take 148 to 169.
    /// </summary>
    const int RosterLocationAt = 0, AgeAt = 18, StatusAt = 20, ShieldAt = 21, SexAt = 23,
        MissileTypeAt = 34, FirewallAt = 36, NameAt = 37, NameLength = 25, ShortNameAt = 62,
        ShortNameLength = 10, WeaponPotionsAt = 72, EncumbranceAt = 73, VitalTypeAt = 75,
        LimbTypeAt = 76, VitalQualityAt = 79, LimbQualityAt = 80, WeaponTypeAt = 81,
        ArmourPotionsAt = 85, WeaponQualityAt = 88, MissileQualityAt = 90, ShieldQualityAt = 91,
        ShieldTypeAt = 92, AttributesAt = 93, MaximumsAt = 100, SkillsAt = 107, ItemCountAt = 126,
        SaintsAt = 128, SaintBytes = 20, FormulasAt = 148, FormulaBytes = 22, PackAt = 170,
        ItemSize = 6, PackStacks = 64;

    public static Character Read(ReadOnlySpan<byte> r)
    {
        var c = new Character
        {
            OriginalRecord = r[..Size].ToArray(),

            RosterLocation = RecordBytes.Word(r, RosterLocationAt),
            Age = RecordBytes.Word(r, AgeAt),
            Status = (CharacterStatus)r[StatusAt],
            ShieldLetter = (char)r[ShieldAt],
            IsFemale = r[SexAt] == 1,
            Name = RecordBytes.Text(r, NameAt, NameLength),
            ShortName = RecordBytes.Text(r, ShortNameAt, ShortNameLength),

            WeaponPotions = r[WeaponPotionsAt],
            Encumbrance = (sbyte)r[EncumbranceAt],
            ArmourPotions = r[ArmourPotionsAt],
            FirewallStrength = r[FirewallAt],

            VitalArmor = Equipped(r[VitalTypeAt], r[VitalQualityAt]),
            LimbArmor = Equipped(r[LimbTypeAt], r[LimbQualityAt]),
            Weapon = Equipped(r[WeaponTypeAt], r[WeaponQualityAt]),
            MissileWeapon = Equipped(r[MissileTypeAt], r[MissileQualityAt]),
            Shield = Equipped(r[ShieldTypeAt], r[ShieldQualityAt])
        };
        for (int attribute = 0; attribute < 7; attribute++)
        {
            c.Attributes[attribute] = r[AttributesAt + attribute];
            c.AttributeMaximums[attribute] = r[MaximumsAt + attribute];
        }
        for (int skill = 0; skill < 19; skill++) c.Skills[skill] = r[SkillsAt + skill];
        // All 64 slots are read whatever the count, and the stored stack count at offset 126 is
        // applied afterwards.
        for (int i = 0; i < PackStacks; i++)
        {
            var at = r.Slice(PackAt + ItemSize * i, ItemSize);
            c.Pack[i] = new ItemStack(RecordBytes.UWord(at, 0),
                at[2], at[3], at[4], at[5]);
        }
        c.Pack.Stacks = (sbyte)r[ItemCountAt];
        r.Slice(SaintsAt, SaintBytes).CopyTo(c.Saints.Bytes);
        r.Slice(FormulasAt, FormulaBytes).CopyTo(c.Formulas.Bytes);
        return c;
    }

    /// <summary>Starts from the record the character was read from, so bytes it doesn't hold are
    /// kept as they were.</summary>
    public static byte[] Write(Character c)
    {
        var r = new byte[Size];
        // If there is no original record, every unmodelled byte is written as zero.
        c.OriginalRecord?.AsSpan(0, Math.Min(c.OriginalRecord.Length, Size)).CopyTo(r);

        RecordBytes.PutWord(r, RosterLocationAt, c.RosterLocation);
        RecordBytes.PutWord(r, AgeAt, c.Age);
        r[StatusAt] = (byte)c.Status;
        r[ShieldAt] = (byte)c.ShieldLetter;
        // The sex byte is rewritten only when its meaning differs. A stored 2 with IsFemale false
        // therefore stays 2, while a stored 1 with IsFemale false becomes 0.
        if ((r[SexAt] == 1) != c.IsFemale) r[SexAt] = (byte)(c.IsFemale ? 1 : 0);
        RecordBytes.PutText(r, NameAt, NameLength, c.Name);
        RecordBytes.PutText(r, ShortNameAt, ShortNameLength, c.ShortName);
        r[WeaponPotionsAt] = (byte)c.WeaponPotions;
        r[EncumbranceAt] = (byte)c.Encumbrance;
        r[ArmourPotionsAt] = (byte)c.ArmourPotions;
        r[FirewallAt] = (byte)c.FirewallStrength;

        PutEquipped(r, VitalTypeAt, VitalQualityAt, c.VitalArmor);
        PutEquipped(r, LimbTypeAt, LimbQualityAt, c.LimbArmor);
        PutEquipped(r, WeaponTypeAt, WeaponQualityAt, c.Weapon);
        PutEquipped(r, MissileTypeAt, MissileQualityAt, c.MissileWeapon);
        PutEquipped(r, ShieldTypeAt, ShieldQualityAt, c.Shield);

        for (int attribute = 0; attribute < 7; attribute++)
        {
            r[AttributesAt + attribute] = (byte)c.Attributes[attribute];
            r[MaximumsAt + attribute] = (byte)c.AttributeMaximums[attribute];
        }
        for (int skill = 0; skill < 19; skill++) r[SkillsAt + skill] = (byte)c.Skills[skill];

        r[ItemCountAt] = (byte)c.Pack.Stacks;
        // All 64 slots are written, including those beyond the stack count.
        for (int i = 0; i < PackStacks; i++)
        {
            var stack = c.Pack[i];
            var at = r.AsSpan(PackAt + ItemSize * i, ItemSize);
            RecordBytes.PutWord(at, 0, stack.Code);
            at[2] = (byte)stack.Type;
            at[3] = (byte)stack.Quality;
            at[4] = (byte)stack.Count;
            at[5] = (byte)stack.Weight;
        }

        c.Saints.Bytes.CopyTo(r, SaintsAt);
        c.Formulas.Bytes.CopyTo(r, FormulasAt);
        return r;
    }

    private static EquippedItem Equipped(byte type, byte quality)
        => new(type == 0xFF ? -1 : type, quality);

    private static void PutEquipped(byte[] r, int typeAt, int qualityAt, EquippedItem item)
    {
        r[typeAt] = item.Type < 0 ? (byte)0xFF : (byte)item.Type;
        r[qualityAt] = (byte)item.Quality;
    }
}
