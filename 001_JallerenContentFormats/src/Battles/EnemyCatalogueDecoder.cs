/*
 * Decodes the enemy file into a catalogue: first a run of fixed-size template records, then a run
 * of fixed-size type records, each read at an offset computed from a single span. Decode first
 * checks the minimum length. It copies each template's bytes into an array for the field helpers,
 * but reads type fields directly from the span. Text turns the zero-padded name fields into
 * strings.
 */
using System.Buffers.Binary;

namespace Jalleren.Content.Formats.Battles;

/// <summary>
/// <c>DARKLAND.ENM</c>: 71 enemy templates of 204 bytes then 82 enemy
/// types of 24 bytes. A template is an image prefix, a name, variant,
/// attribute, skill, dice and gear tables, then three money-dice sides and
/// three money-dice additions. A type is its template's index, a
/// twenty-byte name and a flag byte.
/// </summary>
public static class EnemyCatalogueDecoder
{
    public const int TemplateCount = 71;
    public const int TypeCount = 82;

    private const int TemplateBytes = 204;
    private const int TypeBytes = 24;
    private const int NameBytes = 20;

    public static Core.Battles.EnemyCatalogue Decode(ReadOnlySpan<byte> data)
    {
        // The minimum is 71 × 204 + 82 × 24 = 16,452 bytes; longer data is accepted and the extra
        // bytes are ignored.
        if (data.Length < TemplateCount * TemplateBytes + TypeCount * TypeBytes)
        {
            throw new InvalidDataException("DARKLAND.ENM is too short.");
        }

        var templates = new List<Core.Battles.EnemyTemplate>();
        for (var i = 0; i < TemplateCount; i++)
            templates.Add(Template(data.Slice(i * TemplateBytes, TemplateBytes).ToArray(), i));

        var types = new List<Core.Battles.EnemyType>();
        // Types begin right after the templates, at byte 14,484, so for example type 3 starts at
        // byte 14,556.
        var at = TemplateCount * TemplateBytes;
        for (var i = 0; i < TypeCount; i++)
        {
            var record = data.Slice(at + i * TypeBytes, TypeBytes);
            types.Add(new Core.Battles.EnemyType
            {
                Index = i,
                Template = BinaryPrimitives.ReadInt16LittleEndian(record),
                Name = Text(record.Slice(2, NameBytes)),
                Flags = record[22]
            });
        }

        return new Core.Battles.EnemyCatalogue(templates, types);
    }

    private static sbyte SignedByte(byte[] r, int at) => (sbyte)r[at];
    private static sbyte[] Gear(byte[] r, int at, int n) => r.Skip(at).Take(n).Select(static b => (sbyte)b).ToArray();
    /// <summary>
    /// Each dice entry is three consecutive signed bytes. So PotionDice's 22 entries span bytes
    /// 50–115, and ComponentDice's 10 entries span bytes 116–145.
    /// </summary>
    private static Core.Battles.DiceEntry[] Dice(byte[] r, int at, int n) => Enumerable.Range(0, n)
        .Select(k => new Core.Battles.DiceEntry((sbyte)r[at + 3 * k], (sbyte)r[at + 3 * k + 1], (sbyte)r[at + 3 * k + 2]))
        .ToArray();
    /// <summary>
    /// Reads a signed little-endian word from two bytes of the template.
    /// </summary>
    private static short ShortValue(byte[] r, int at) => BinaryPrimitives.ReadInt16LittleEndian(r.AsSpan(at));

    /// <summary>
    /// Every single-byte field is read as signed except AmmunitionCount, which is a plain byte, so
    /// it alone keeps values from 128 to 255 positive.
    /// </summary>
    private static Core.Battles.EnemyTemplate Template(byte[] r, int index) => new()
    {
        Index = index,
        Image = Text(r.AsSpan(0, 4)),
        Name = Text(r.AsSpan(4, 10)),
        VariantCount = SignedByte(r, 14),
        ColourSchemes = SignedByte(r, 15),
        PalettesPerScheme = SignedByte(r, 16),
        FirstPalette = SignedByte(r, 17),
        Byte12 = SignedByte(r, 18),
        Byte13 = SignedByte(r, 19),
        Attributes = Gear(r, 20, 7),
        Skills = Gear(r, 27, 19),
        Load = SignedByte(r, 46),
        EffectImmunity = ShortValue(r, 48),
        PotionDice = Dice(r, 50, 22),
        ComponentDice = Dice(r, 116, 10),
        ArmourTypes = Gear(r, 146, 2),
        ArmourItems = Gear(r, 148, 2),
        ArmourQuality = SignedByte(r, 150),
        ShieldType = SignedByte(r, 151),
        ShieldItem = SignedByte(r, 152),
        ShieldQuality = SignedByte(r, 153),
        MissileType = SignedByte(r, 154),
        MissileItem = SignedByte(r, 155),
        MissileQuality = SignedByte(r, 156),
        AmmunitionType = SignedByte(r, 157),
        AmmunitionItem = SignedByte(r, 158),
        AmmunitionCount = r[159],
        WeaponTypes = Gear(r, 160, 6),
        WeaponItems = Gear(r, 166, 6),
        WeaponQuality = SignedByte(r, 172),
        ArmourDrops = new[] { (SignedByte(r, 173), SignedByte(r, 174)), (SignedByte(r, 175), SignedByte(r, 176)) },
        ShieldDrop = (SignedByte(r, 177), SignedByte(r, 178)),
        WeaponDrop = (SignedByte(r, 179), SignedByte(r, 180)),
        MissileDrop = (SignedByte(r, 181), SignedByte(r, 182)),
        ByteB9 = SignedByte(r, 185),
        StrengthBonusDice = Gear(r, 186, 2),
        EnduranceBonusDice = Gear(r, 188, 2),
        SkillBonusDice = Gear(r, 190, 2),
        MoneyDiceSides = new[] { ShortValue(r, 192), ShortValue(r, 194), ShortValue(r, 196) },
        MoneyDiceAdd = new[] { ShortValue(r, 198), ShortValue(r, 200), ShortValue(r, 202) }
    };

    private static string Text(ReadOnlySpan<byte> bytes)
    {
        // Reads up to the first zero byte, or the whole field if there is none. Latin-1 maps each
        // byte to exactly one character.
        var n = bytes.IndexOf((byte)0);
        return System.Text.Encoding.Latin1.GetString(n < 0 ? bytes : bytes[..n]);
    }
}
