/*
 * Holds one enemy kind's data as settable fields and fixed-size arrays whose initializers give the
 * defaults: 65535 for Identity and Appearance, -1 for the weapon, missile, shield, armour and
 * palette slots, 25 for their qualities, and 20 for attributes, maximums, skills and component
 * qualities. LevelEnemyFile reads and writes these fields at fixed offsets of a 290-byte record.
 * Clone gives a copy whose arrays and item list are its own.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles
{
    /// <summary>One kind of enemy a level defines, with its arms, protection, armour, stats and items.</summary>
    public sealed class EnemyKind
    {
        /// <summary>The most items a kind can carry.</summary>
        public const int MaxItems = 16;

        /// <summary>
        /// LevelEnemyFile stores this as a 16-bit word at record offset 160; 65535 is the value a
        /// new kind starts with.
        /// </summary>
        public ushort Identity { get; set; } = 65535;

        public ushort Appearance { get; set; } = 65535;

        public ushort LevelMask { get; set; }

        public sbyte[] Palettes { get; } = { -1, -1, -1 };

        public string Image { get; set; } = "";

        public string Name { get; set; } = "";

        /// <summary>-1 for none.</summary>
        public sbyte WeaponType { get; set; } = -1;
        /// <summary>25 when there is none.</summary>
        public sbyte WeaponQuality { get; set; } = 25;
        public sbyte MissileType { get; set; } = -1;
        public sbyte MissileQuality { get; set; } = 25;
        /// <summary>-1 for none; two slots.</summary>
        public sbyte[] ArmourTypes { get; } = { -1, -1 };
        public sbyte[] ArmourQualities { get; } = { 25, 25 };
        public short MissileFlag { get; set; }
        public sbyte BaseLoad { get; set; }

        public sbyte PiercingResistance { get; set; }
        public byte WeaponBonus { get; set; }
        public byte Load { get; set; }
        /// <summary>
        /// Attributes and Maximums each hold seven entries. LevelEnemyFile.Write takes both of its
        /// blocks from Attributes, so a value set only in Maximums is not written.
        /// </summary>
        public sbyte[] Attributes { get; } = Filled(7, 20);
        public sbyte[] Maximums { get; } = Filled(7, 20);
        /// <summary>
        /// Nineteen skills, matching the 19 bytes LevelEnemyFile reads from record offset 107.
        /// </summary>
        public sbyte[] Skills { get; } = Filled(19, 20);
        public sbyte[] StrengthBonusDice { get; } = new sbyte[2];
        public sbyte[] EnduranceBonusDice { get; } = new sbyte[2];
        public sbyte[] SkillBonusDice { get; } = new sbyte[2];
        public sbyte[] Components { get; } = new sbyte[10];
        public sbyte[] ComponentQualities { get; } = Filled(10, 20);
        public byte Protection { get; set; }
        public sbyte ShieldQuality { get; set; } = 25;
        public sbyte ShieldType { get; set; } = -1;
        public sbyte EndsBattleWhenKilled { get; set; }
        public byte Class { get; set; }
        public sbyte Byte26 { get; set; }
        public sbyte Byte27 { get; set; }
        public sbyte Byte57 { get; set; }
        public short EffectImmunity { get; set; }
        /// <summary>
        /// LevelEnemyFile writes only the first MaxItems entries, and a read adds no more than
        /// that.
        /// </summary>
        public List<ItemStack> Items { get; } = new();

        public EnemyKind Clone()
        {
            // Scalars are copied in the initializer. The get-only arrays already exist on the new
            // kind with their defaults and are overwritten element by element below.
            var k = new EnemyKind
            {
                Identity = Identity, Appearance = Appearance, LevelMask = LevelMask, MissileFlag = MissileFlag,
                BaseLoad = BaseLoad, Byte26 = Byte26, Byte27 = Byte27, Byte57 = Byte57,
                Image = Image, Name = Name, WeaponType = WeaponType, WeaponQuality = WeaponQuality,
                MissileType = MissileType, MissileQuality = MissileQuality, PiercingResistance = PiercingResistance,
                WeaponBonus = WeaponBonus, Load = Load, Protection = Protection, ShieldQuality = ShieldQuality,
                ShieldType = ShieldType, EndsBattleWhenKilled = EndsBattleWhenKilled, Class = Class, EffectImmunity = EffectImmunity
            };
            Palettes.CopyTo(k.Palettes, 0);
            ArmourTypes.CopyTo(k.ArmourTypes, 0); ArmourQualities.CopyTo(k.ArmourQualities, 0);
            Attributes.CopyTo(k.Attributes, 0); Maximums.CopyTo(k.Maximums, 0); Skills.CopyTo(k.Skills, 0);
            StrengthBonusDice.CopyTo(k.StrengthBonusDice, 0); EnduranceBonusDice.CopyTo(k.EnduranceBonusDice, 0);
            SkillBonusDice.CopyTo(k.SkillBonusDice, 0); Components.CopyTo(k.Components, 0);
            ComponentQualities.CopyTo(k.ComponentQualities, 0);
            // The new kind gets its own list filled with the same ItemStack values, so adding or
            // removing items on one kind leaves the other's list unchanged.
            k.Items.AddRange(Items);
            return k;
        }

        /// <summary>
        /// Builds an n-element array with every entry set to value; for example, Filled(7, 20)
        /// gives seven 20s.
        /// </summary>
        private static sbyte[] Filled(int n, sbyte value) => Enumerable.Repeat(value, n).ToArray();
    }
}
