/*
 * Moves data between a world Character and a battle Combatant. FromMember fills a party slot at
 * the start of a battle, Refresh re-reads equipment and statistics without touching position or
 * action, and BackToMember writes the results back. FromEnemy builds an enemy from its kind and
 * readies its first weapon through Attacks.ReadyWeapon, and ReadyHandWeapons readies the hand
 * weapons of the party and of enemies with class 0. Every copy narrows values to sbyte or byte.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Core.Battles;

/// <summary>
/// Laying down a combatant: a person from their character record, an enemy from its kind.
/// </summary>
public static class CombatantSetup
{
    /// <summary>
    /// Laying down a person from the world's character: the screen place, the position,
    /// facing and destination from the original record, then the attributes, skills and
    /// equipment.
    /// </summary>
    public static void FromMember(Combatant c, Character member)
    {
        c.Member = member;
        c.Status = member.Status;
        // Bytes 2 and 3 are read little-endian as a signed short, so 0xFE, 0xFF gives -2. A record
        // of 3 bytes or fewer gives 0.
        c.ScreenPlace = (member.RosterLocation,
                         member.OriginalRecord is { Length: > 3 } record
                             ? (short)(record[2] | record[3] << 8) : (short)0);
        // Byte 29 is the last byte read, hence the length test; shorter records leave Position,
        // Facing, Destination and AimDelay unchanged.
        if (member.OriginalRecord is { Length: > 29 } r)
        {
            // Coordinates are little-endian pairs: x from bytes 4-5 and y from bytes 6-7, so 0x10,
            // 0x01 gives 272.
            c.Position = new MapPoint((short)(r[4] | r[5] << 8), (short)(r[6] | r[7] << 8));
            c.Facing = (sbyte)r[25];
            c.SpriteFacing = (sbyte)r[26];
            c.Destination = new MapPoint((short)(r[8] | r[9] << 8),
                                         (short)(r[10] | r[11] << 8));
            c.AimDelay = (sbyte)r[29];
        }
        // Values are cast to sbyte, so an attribute of 200 is stored as -56.
        for (var a = 0; a < 7; a++)
        {
            c.Attributes[a] = (sbyte)member.Attributes[a];
            c.Maximums[a] = (sbyte)member.AttributeMaximums[a];
        }
        for (var s = 0; s < 19; s++)
            c.Skills[s] = (sbyte)member.Skills[s];
        c.ArmourType[0] = (sbyte)member.VitalArmor.Type;
        c.ArmourType[1] = (sbyte)member.LimbArmor.Type;
        c.ArmourQuality[0] = (sbyte)member.VitalArmor.Quality;
        c.ArmourQuality[1] = (sbyte)member.LimbArmor.Quality;
        c.DefaultWeapon = (sbyte)member.Weapon.Type;
        c.WeaponQuality = (sbyte)member.Weapon.Quality;
        c.ReadiedWeapon = (sbyte)member.MissileWeapon.Type;
        c.MissileQuality = (sbyte)member.MissileWeapon.Quality;
        c.ShieldType = (sbyte)member.Shield.Type;
        c.ShieldQuality = (sbyte)member.Shield.Quality;
        // Clamping before the cast makes an encumbrance of 300 store 127 instead of wrapping to
        // 44.
        c.Load = (sbyte)Math.Clamp(member.Encumbrance, -128, 127);
        c.WeaponBonus = (byte)member.WeaponPotions;
        c.Protection = (byte)member.ArmourPotions;
        c.PiercingResistance = (sbyte)member.FirewallStrength;
        // Party members start with no immunity, while enemies take theirs from the kind.
        c.EffectImmunity = 0;
        c.Items.CopyFrom(member.Pack);
        // The combatant begins with no target and no action; Orders is not touched here.
        c.Target = -1;
        c.Action = CombatAction.None;
    }

    /// <summary>Reads the attributes, skills and equipment afresh from the world's
    /// character.
    /// </summary>
    public static void Refresh(Combatant c, Character member)
    {
        // Unlike FromMember, this leaves Member, ScreenPlace, position, facing, Target, Action and
        // EffectImmunity alone.
        c.Status = member.Status;
        for (var a = 0; a < 7; a++)
        {
            c.Attributes[a] = (sbyte)member.Attributes[a];
            c.Maximums[a] = (sbyte)member.AttributeMaximums[a];
        }
        for (var s = 0; s < 19; s++)
            c.Skills[s] = (sbyte)member.Skills[s];
        c.ArmourType[0] = (sbyte)member.VitalArmor.Type;
        c.ArmourType[1] = (sbyte)member.LimbArmor.Type;
        c.ArmourQuality[0] = (sbyte)member.VitalArmor.Quality;
        c.ArmourQuality[1] = (sbyte)member.LimbArmor.Quality;
        c.DefaultWeapon = (sbyte)member.Weapon.Type;
        c.WeaponQuality = (sbyte)member.Weapon.Quality;
        c.ReadiedWeapon = (sbyte)member.MissileWeapon.Type;
        c.MissileQuality = (sbyte)member.MissileWeapon.Quality;
        c.ShieldType = (sbyte)member.Shield.Type;
        c.ShieldQuality = (sbyte)member.Shield.Quality;
        c.Load = (sbyte)Math.Clamp(member.Encumbrance, -128, 127);
        c.WeaponBonus = (byte)member.WeaponPotions;
        c.Protection = (byte)member.ArmourPotions;
        c.PiercingResistance = (sbyte)member.FirewallStrength;
        c.Items.CopyFrom(member.Pack);
    }

    /// <summary>What the fight cost them: the status, place, attributes, skills, missile
    /// weapon, armour, potions and pack go back into the world's character.
    /// </summary>
    public static void BackToMember(Combatant c)
    {
        // Enemies have no Member, so nothing is written for them.
        var m = c.Member;
        if (m == null) return;
        m.Status = c.Status;
        m.RosterLocation = c.ScreenPlace.Item1;
        // Only current attributes go back; Maximums, the hand weapon and the shield are not
        // written to the character.
        for (var a = 0; a < 7; a++)
            m.Attributes[a] = c.Attributes[a];
        for (var s = 0; s < 19; s++)
            m.Skills[s] = c.Skills[s];
        // Any negative type collapses to -1, so -5 is written as -1.
        m.MissileWeapon = new EquippedItem(c.ReadiedWeapon >= 0 ? c.ReadiedWeapon : -1,
                                                     c.MissileQuality);
        m.VitalArmor = new EquippedItem(c.ArmourType[0] >= 0 ? c.ArmourType[0] : -1,
                                                  c.ArmourQuality[0]);
        m.LimbArmor = new EquippedItem(c.ArmourType[1] >= 0 ? c.ArmourType[1] : -1,
                                                 c.ArmourQuality[1]);
        m.WeaponPotions = c.WeaponBonus;
        m.ArmourPotions = c.Protection;
        // The cast from sbyte to byte turns -1 into 255.
        m.FirewallStrength = (byte)c.PiercingResistance;
        m.Pack.CopyFrom(c.Items);
    }

    /// <summary>An enemy's record, generated from <paramref name="kind"/> at their place.
    /// </summary>
    public static void FromEnemy(Battle battle, int index, EnemyKind kind, int floor,
                                    int facing, int slot, bool activation)
    {
        var c = battle[index];
        c.Member = null;
        c.Action = CombatAction.None;
        c.Floor = floor;
        // Both facings start out equal.
        c.Facing = c.SpriteFacing = facing;
        c.AnimationSlot = slot;
        c.Target = -1;
        c.StepDelay = c.FrameDelay = 8;
        // ReadiedWeapon holds the missile type before the readying step below, which may replace
        // it.
        c.ReadiedWeapon = kind.MissileType;
        c.MissileQuality = kind.MissileQuality;
        c.PiercingResistance = kind.PiercingResistance;
        c.WeaponBonus = kind.WeaponBonus;
        c.Load = (sbyte)kind.Load;
        for (var s = 0; s < 2; s++)
        {
            c.ArmourType[s] = kind.ArmourTypes[s];
            c.ArmourQuality[s] = kind.ArmourQualities[s];
        }
        c.DefaultWeapon = kind.WeaponType;
        c.WeaponQuality = kind.WeaponQuality;
        c.Protection = kind.Protection;
        c.ShieldQuality = kind.ShieldQuality;
        c.ShieldType = kind.ShieldType;
        for (var a = 0; a < 7; a++)
        {
            c.Attributes[a] = kind.Attributes[a];
            // Each maximum equals the starting attribute, so an enemy begins at full.
            c.Maximums[a] = kind.Attributes[a];
        }
        // CopyTo throws if the kind has more than 19 skills.
        kind.Skills.CopyTo(c.Skills, 0);
        // Stacks is zeroed before AddRange appends the kind's items.
        c.Items.Stacks = 0;
        c.Items.AddRange(kind.Items);
        c.EffectImmunity = kind.EffectImmunity;
        // The class is kept only for an activation; otherwise it is 0, which makes
        // ReadyHandWeapons ready this enemy's hand weapon later.
        c.EnemyClass = activation ? kind.Class : 0;
        c.QueuedEndurance = c.QueuedStrength = 0;
        c.DamageShown = 0;
        c.AttackRate = 255;
        // Kinds of class 2 skip readying. Otherwise a MissileFlag of 0 readies the hand weapon,
        // and any other value readies the missile weapon.
        if (kind.Class != 2)
        {
            var initial = kind.MissileFlag == 0 ? c.DefaultWeapon : c.ReadiedWeapon;
            Attacks.ReadyWeapon(battle, index, initial, kind.MissileFlag, null);
        }
        // Status is set only after ReadyWeapon has run.
        c.Status = CharacterStatus.Able;
    }

    /// <summary>The opening ceremony's loads: the party's and the unactivated enemies'
    /// default weapons are readied.
    /// </summary>
    public static void ReadyHandWeapons(Battle battle)
    {
        // Walks all 13 slots and skips any whose Status is the enum's zero value. Party slots are
        // always readied, while enemies are readied only when EnemyClass is 0.
        for (var i = 0; i < Combatant.Count; i++)
        {
            var c = battle[i];
            if (c.Status == 0)
                continue;
            if (i < Combatant.PartySlots || c.EnemyClass == 0)
                Attacks.ReadyWeapon(battle, i, c.DefaultWeapon, 0, null);
        }
    }
}
