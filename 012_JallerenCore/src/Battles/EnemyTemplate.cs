namespace Jalleren.Core.Battles;

/// <summary>
/// An enemy prototype: the type table's 204-byte records. Their statistics, their
/// equipment and their cash dice.
/// </summary>
public sealed class EnemyTemplate
{
    /// <summary>
    /// One prototype record is this many bytes.
    /// </summary>
    public const int Size = 204;

    public int Index { get; init; }

    /// <summary>The random face's count, the colour schemes, the palettes per scheme and
    /// the first palette.
    /// </summary>
    public sbyte VariantCount { get; init; }

    public sbyte ColourSchemes { get; init; }
    public sbyte PalettesPerScheme { get; init; }
    public sbyte FirstPalette { get; init; }

    /// <summary>Two bytes read and set aside.
    /// </summary>
    public sbyte Byte12 { get; init; }

    public sbyte Byte13 { get; init; }

    public sbyte Load { get; init; }

    /// <summary>
    /// One entry per attribute, in the same order as Combatant.Attributes.
    /// </summary>
    public sbyte[] Attributes { get; init; } = new sbyte[7];

    public sbyte[] Skills { get; init; } = new sbyte[19];

    /// <summary>
    /// One die per entry; 22 for potions and 10 for components.
    /// </summary>
    public DiceEntry[] PotionDice { get; init; } = new DiceEntry[22];

    public DiceEntry[] ComponentDice { get; init; } = new DiceEntry[10];

    public short EffectImmunity { get; init; }

    public sbyte ArmourQuality { get; init; }

    public sbyte ShieldType { get; init; }
    public sbyte ShieldItem { get; init; }
    public sbyte ShieldQuality { get; init; }

    public sbyte MissileType { get; init; }
    public sbyte MissileItem { get; init; }
    public sbyte MissileQuality { get; init; }

    public sbyte AmmunitionType { get; init; }
    public sbyte AmmunitionItem { get; init; }
    public byte AmmunitionCount { get; init; }

    public sbyte WeaponQuality { get; init; }

    /// <summary>Their armour types and items, and their weapon types and items.
    /// </summary>
    public sbyte[] ArmourTypes { get; init; } = new sbyte[2];

    public sbyte[] ArmourItems { get; init; } = new sbyte[2];

    /// <summary>
    /// WeaponTypes and WeaponItems are parallel, six of each, matched by index.
    /// </summary>
    public sbyte[] WeaponTypes { get; init; } = new sbyte[6];

    public sbyte[] WeaponItems { get; init; } = new sbyte[6];

    /// <summary>The drops: one (item, sides) pair per piece.
    /// </summary>
    public (sbyte Item, sbyte SidesPerUnit)[] ArmourDrops { get; init; } =
        new (sbyte, sbyte)[2];

    /// <summary>
    /// The shield, weapon and missile drops share the (item, sides) layout of ArmourDrops.
    /// </summary>
    public (sbyte, sbyte) ShieldDrop { get; init; }
    public (sbyte, sbyte) WeaponDrop { get; init; }
    public (sbyte, sbyte) MissileDrop { get; init; }

    public sbyte[] StrengthBonusDice { get; init; } = new sbyte[2];
    public sbyte[] EnduranceBonusDice { get; init; } = new sbyte[2];
    public sbyte[] SkillBonusDice { get; init; } = new sbyte[2];

    public sbyte ByteB9 { get; init; }

    /// <summary>The money dice: three pairs of 16-bit sides and addition.
    /// </summary>
    public short[] MoneyDiceSides { get; init; } = new short[3];
    /// <summary>
    /// Three dice, with the sides in MoneyDiceSides and the addition at the same index here.
    /// </summary>
    public short[] MoneyDiceAdd { get; init; } = new short[3];

    /// <summary>The type's name and image.
    /// </summary>
    public string Name { get; init; } = "";
    public string Image { get; init; } = "";
}
