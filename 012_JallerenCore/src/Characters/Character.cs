/*
 * Holds one party member's state: identity, portrait, attribute and skill arrays, equipped items,
 * potion counts, a 64-slot Pack and two KnownBits tables for saints and formulas. Copy makes an
 * independent duplicate that other code keeps as a snapshot. KeepRecordTail pulls pack contents
 * and both bit tables from another Character but keeps this one's stack count. Two pairs of
 * properties share one stored byte, so a write through either name changes both.
 */
using Jalleren.Core.Economy;
using Jalleren.Core.Items;

namespace Jalleren.Core.Characters;

public sealed class Character
{
    public const int AttributeCount = 7;
    public const int SkillCount = 19;
    public const int SaintCount = 160;
    public const int FormulaCount = 66;
    public const int PackSize = 64;
    public const int MemberRecordSize = 0x80;

    public int Age { get; set; }
    public bool IsFemale { get; set; }
    /// <summary>
    /// Indexes by the enum's numeric value, so each Attribute value must lie in 0..6
    /// (AttributeCount is 7) or the array access throws.
    /// </summary>
    public int this[Attribute a] { get => Attributes[(int)a]; set => Attributes[(int)a] = value; }
    public int this[Skill s] { get => Skills[(int)s]; set => Skills[(int)s] = value; }
    public int Maximum(Attribute a) => AttributeMaximums[(int)a];
    /// <summary>
    /// Aliases ArmourPotions, and CharmStrength below aliases FirewallStrength, so each pair reads
    /// and writes the same byte.
    /// </summary>
    public byte BattleCharms { get => (byte)ArmourPotions; set => ArmourPotions = value; }
    public byte CharmStrength { get => (byte)FirewallStrength; set => FirewallStrength = value; }

    public string Name { get; set; } = "";
    public string ShortName { get; set; } = "";
    public CharacterStatus Status { get; set; } = CharacterStatus.Able;
    public bool IsPresent => Status != CharacterStatus.Empty;
    public char ShieldLetter { get; set; } = 'A';
    public string Image { get; set; } = "F01";
    public byte[] ImagePalette { get; set; } = new byte[24];
    public int[] Attributes { get; } = new int[AttributeCount];
    public int[] AttributeMaximums { get; } = new int[AttributeCount];
    public int[] Skills { get; } = new int[SkillCount];
    public EquippedItem VitalArmor { get; set; } = EquippedItem.None;
    public EquippedItem LimbArmor { get; set; } = EquippedItem.None;
    public EquippedItem Weapon { get; set; } = EquippedItem.None;
    public EquippedItem MissileWeapon { get; set; } = EquippedItem.None;
    public EquippedItem Shield { get; set; } = EquippedItem.None;
    public int Encumbrance { get; set; }
    public int WeaponPotions { get; set; }
    private byte _armourPotions;
    /// <summary>
    /// Stored as a byte, so in the default unchecked context assigning 300 keeps 44 and assigning
    /// -1 keeps 255.
    /// </summary>
    public int ArmourPotions { get => _armourPotions; set => _armourPotions = (byte)value; }
    private byte _firewallStrength;
    public int FirewallStrength { get => _firewallStrength; set => _firewallStrength = (byte)value; }
    public Pack Pack { get; } = new();
    public KnownBits Saints { get; } = KnownBits.SaintTable();
    public KnownBits Formulas { get; } = KnownBits.FormulaTable();
    public int RosterLocation { get; set; }

    public byte[]? OriginalRecord { get; set; }

    /// <summary>
    /// Arrays, the pack and both bit tables are copied element by element, and the palette gets a
    /// new array, so edits to the copy leave this character unchanged. OriginalRecord is assigned
    /// by reference, so both objects share one array. The pack's Home link is not carried over.
    /// </summary>
    public Character Copy()
    {
        var copy = new Character
        {
            Name = Name, ShortName = ShortName, Age = Age, IsFemale = IsFemale,
            Status = Status, ShieldLetter = ShieldLetter, Image = Image,
            ImagePalette = ImagePalette.ToArray(),
            VitalArmor = VitalArmor, LimbArmor = LimbArmor, Weapon = Weapon,
            MissileWeapon = MissileWeapon, Shield = Shield, Encumbrance = Encumbrance,
            WeaponPotions = WeaponPotions, ArmourPotions = ArmourPotions,
            FirewallStrength = FirewallStrength, RosterLocation = RosterLocation,
            OriginalRecord = OriginalRecord,
        };
        Attributes.CopyTo(copy.Attributes, 0);
        AttributeMaximums.CopyTo(copy.AttributeMaximums, 0);
        Skills.CopyTo(copy.Skills, 0);
        copy.Pack.CopyFrom(Pack);
        Saints.Bytes.CopyTo(copy.Saints.Bytes, 0);
        Formulas.Bytes.CopyTo(copy.Formulas.Bytes, 0);
        return copy;
    }

    public bool IsAble => Status == CharacterStatus.Able;

    /// <summary>
    /// Takes pack entries, saints and formulas from file but restores this character's own Stacks
    /// afterwards. With 3 stacks here and 5 in file, all 64 entries come from file, yet only the
    /// first 3 count.
    /// </summary>
    public void KeepRecordTail(Character file)
    {
        int stacks = Pack.Stacks;
        Pack.CopyFrom(file.Pack);
        Pack.Stacks = stacks;
        file.Saints.Bytes.CopyTo(Saints.Bytes, 0);
        file.Formulas.Bytes.CopyTo(Formulas.Bytes, 0);
    }
}
