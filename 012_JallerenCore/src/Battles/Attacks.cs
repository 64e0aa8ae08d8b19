/*
 * Runs one combatant's attack against another inside a Battle and keeps that combatant's weapon
 * and ammunition state. ReadyWeapon and UseAmmunition set AttackRate to 0xFF, and UpdateAttackRate
 * recomputes the rate only when it sees that value. Attack calls ToHit, which weighs
 * CloseCombatChance or MissileChance against a percentile roll. On a hit, Attack passes through
 * HitDamage to QueueDamage, which adds to the target's queued endurance and strength loss;
 * ApplyDamage later subtracts those queues. Every roll draws from the battle's random source, so
 * changing the order of calls changes the results.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Battles;

/// <summary>
/// Location is the percentile's parity, MissVariant is -1 unless the attack missed outright, and
/// Reaction is -1 when nothing is queued, 6 for results ranked below Glancing other than None, and
/// 1 or 2 by damage.
/// </summary>
public readonly record struct AttackOutcome(HitResult Result, int Location, int Damage, int MissVariant, int Reaction);

/// <summary>
/// The attack pipeline: attack rate, to-hit chances, damage and its application, readying
/// weapons and using ammunition.
/// </summary>
public static class Attacks
{
    /// <summary>
    /// ClassFighting is matched against the high nibble of WeaponClass, and the three shield ids
    /// are matched against ShieldType.
    /// </summary>
    private const int ClassFighting = 16;
    private const int ShieldBuckler = 95;
    private const int ShieldHeater = 96;
    private const int ShieldPavis = 97;

    public static void UpdateAttackRate(Battle battle, int i)
    {
        Combatant c = battle[i];
        // 0xFF marks a rate that needs recomputing, so any other value is kept as it is.
        if (c.AttackRate != 0xFF)
            return;

        if (c.Action.Has(CombatAction.Melee))
        {
            // Example: skill 40, agility 60 and speed 5 give (100 >> 1) + 20 * 2 = 90, so the rate
            // is 6000 / 90 = 66.
            int delay = ((200 - c.ReadiedSkill - c.Agility) >> 1) + (c.WeaponSpeed + 15) * 2;
            if (c.Action.Has(CombatAction.BerserkAttack)) delay -= 30;
            else if (c.Action.Has(CombatAction.ParryAttack)) delay += 60;
            else if (c.Action.Has(CombatAction.VulnerableAttack)) delay += 120;

            int max = c.MaximumStrength + c.MaximumEndurance;
            int load = c.Load;
            // A load above half the maximum and up to the maximum adds 30, and a load above one
            // and a half times the maximum adds 100; a load between those two adds nothing.
            if (max / 2 < load && load <= max) delay += 30;
            else if (max * 3 / 2 < load) delay += 100;

            c.AttackRate = (byte)(6000 / delay);
        }
        else
        {
            // This works out to 150 minus half the agility minus half the skill; agility 60 and
            // skill 40 give an aim delay of 100, and negative results become 0.
            int rest = -(c.Agility >> 1) - ((c.ReadiedSkill >> 1) - 150);
            c.AimDelay = (sbyte)Math.Max(0, rest);
            c.AttackRate = 100;
        }
    }

    public static AttackOutcome Attack(Battle battle, int a, int t, bool hasMissSequence = true, bool noParrySequence = false)
    {
        HitResult result = ToHit(battle, a, t, out int location);

        int reaction = -1;   // nothing queued
        int damage = 0;

        if (result < HitResult.Glancing)
        {
            if (result == HitResult.None)
            {
                // Without a miss sequence, a plain miss is reported as Parried.
                if (!hasMissSequence) result = HitResult.Parried;
            }
            else
            {
                reaction = 6;
            }
        }
        else
        {
            damage = HitDamage(battle, a, t, result, location);
            reaction = damage <= 1 ? 1 : 2;
        }

        // In a dragon fight, combatant 5 is counted on every attack, whether or not it hits.
        if (battle.DragonFight != 0 && a == 5)
            battle.DragonBlowCount++;

        // The miss variant roll happens last and only for a plain miss.
        int variant = result == HitResult.None ? battle.RollScaled(4) : -1;
        return new AttackOutcome(result, location, damage, variant, reaction);
    }

    public static HitResult ToHit(Battle battle, int a, int t, out int location)
    {
        location = 0;
        // The percentile is rolled before any early return, so every call uses up one roll.
        int percentile = battle.RollOneTo(100);
        if (battle.DragonFight != 0 && a == 5 && battle[5].Target == -1)
            return HitResult.None;

        Combatant att = battle[a];
        // Read as sbyte, the 0xFF sentinel is -1, so no attack lands until UpdateAttackRate has
        // run; a rate of 66 fails on any roll from 67 to 100.
        if ((sbyte)att.AttackRate < percentile)
            return HitResult.None;
        location = percentile & 1;

        // Using an item always lands.
        CombatAction action = att.Action;
        if (action.Has(CombatAction.UseItem))
            return HitResult.Hit;

        // Only the low byte of the action is passed on as the stance.
        int favour = action.Has(CombatAction.Melee) ? CloseCombatChance(battle, a, t, (byte)action) : MissileChance(battle, a, t);
        if (favour < percentile)
        {
            // Critical hit: a roll of 5 or less still hits when the attacker's readied skill
            // exceeds the weapon's minimum by at least twice the roll.
            if (percentile <= 5 && att.ReadiedSkill - att.ReadiedMinimumSkill >= percentile * 2)
                return HitResult.Hit;

            return HitResult.Parried;
        }

        // Clearing the roll by 10 or more is a full hit: favour 60 hits outright on a roll of 50,
        // but a roll of 55 is Glancing.
        if (favour >= percentile + 10)
            return HitResult.Hit;

        return HitResult.Glancing;
    }

    private static int MissileChance(Battle battle, int a, int t)
    {
        Combatant att = battle[a];
        Combatant target = battle[t];

        int aim = att.AimingValue;

        // How many able combatants of the attacker's side the target can reach.
        int first, last;
        // Indices 0 to 4 are one side and 5 to 12 are the other; the loop's bound of 13 stops at
        // index 12.
        if (a >= 5) { first = 5; last = 13; }
        else { first = 0; last = 4; }

        int friendsInReach = 0;
        for (int i = first; i <= last && i < 13; i++)
            if (battle.Reaches[t, i] && battle[i].IsAble)
                friendsInReach++;

        // No friends within reach gives 10, two give (5 - 2) * 2 = 6, and five or more give 1.
        int friendlyFire = friendsInReach == 0 ? 10 : Math.Max(1, (5 - friendsInReach) * 2);

        // How many able melee combatants target the attacker.
        int attackersOf = AttackersOf(battle, a);
        // One melee attacker gives 7, and three or more give 1.
        int accuracy = attackersOf == 0 ? 10 : Math.Max(1, 10 - attackersOf * 3);

        // Each step divides with integers: aim 50 with both factors at 10 gives 50, while a line
        // through a cloud gives 2 * 50 / 10 = 10.
        int chance = (battle.Clouds.LineCrossesCloud(a, t) ? 2 : 10)
                     * (accuracy * (friendlyFire * aim / 10) / 10) / 10;
        if (chance < 0) chance = 0;

        int firmness = Dodge(target) * 2 + ShieldValue(target);
        if (firmness < 0) firmness = 0;

        // Chance 50 against firmness 20 gives 30 * 2 / 3 + 50 = 70.
        return (chance - firmness) * 2 / 3 + 50;
    }

    /// <summary>The target's dodge rating (its load against strength and endurance).</summary>
    private static int Dodge(Combatant target)
    {
        // Example: endurance and strength of 40 each give 100. A load up to 50 keeps full agility,
        // up to 100 keeps two thirds, up to 150 keeps a third, and any heavier load keeps nothing.
        int burd = (target.MaximumEndurance + target.MaximumStrength) * 5 >> 2;
        int load = target.Load;
        if (load <= burd >> 1) return target.Agility;
        if (load <= burd) return target.Agility * 2 / 3;
        return burd * 3 >> 1 >= load ? (sbyte)(target.Agility / 3) : 0;
    }

    /// <summary>The target's shield protection value against incoming missiles.</summary>
    private static int ShieldValue(Combatant target)
    {
        int firmness = target.ShieldQuality;
        // The -5 returned here or from the switch can make firmness negative, which MissileChance
        // then raises to 0.
        if ((target.WeaponClass & 240) != ClassFighting)
            return -5;   // not a fighting weapon

        return target.ShieldType switch
        {
            ShieldBuckler => firmness * 2 / 7 + 1,
            ShieldHeater => (firmness >> 1) + 4,
            ShieldPavis => firmness * 2 / 3 + 8,
            _ => -5,
        };
    }

    private static int AttackersOf(Battle battle, int who)
    {
        int c = 0;
        // Every combatant on either side is counted, including ones on the attacker's own side.
        foreach (Combatant other in battle.Combatants)
            if (other.Target == who && other.IsAble && other.Action.Has(CombatAction.Melee))
                c++;
        return c;
    }

    public static int CloseCombatChance(Battle battle, int a, int t, byte stance)
    {
        Combatant att = battle[a];
        Combatant target = battle[t];

        int firmness = target.FightingValue;
        // The shield counts -5 whenever the skill category of the attacker's default weapon, not
        // the readied one, is 2.
        int shield = battle.Tables.SkillCategory(att.DefaultWeapon) == 2 ? -5
                     : (target.WeaponClass & 240) != ClassFighting ? -5
                     : target.ShieldType switch
                     {
                         ShieldBuckler => target.ShieldQuality * 2 / 7,
                         ShieldHeater => target.ShieldQuality * 2 / 5,
                         ShieldPavis => target.ShieldQuality / 2,
                         _ => -5,
                     };
        firmness += shield;
        if (firmness < 0) firmness = 0;

        var doing = (CombatAction)stance;
        int factor = 0;
        // The attacker's stances are checked in order Vulnerable, Parry, Berserk, and only the
        // first match counts; Berserk gives at least 10.
        if (doing.Has(CombatAction.VulnerableAttack)) factor = -5;
        else if (doing.Has(CombatAction.ParryAttack)) factor = -2 - (att.ReadiedSkill >> 2);
        else if (doing.Has(CombatAction.BerserkAttack)) factor = Math.Max(att.ReadiedSkill >> 2, 10);

        var guarded = (CombatAction)(byte)target.Action;
        // A parrying target lowers the factor, while a berserk target replaces the factor with a
        // value of -10 or less.
        if (guarded.Has(CombatAction.ParryAttack)) factor -= (target.ReadiedSkill >> 2) + 5;
        else if (guarded.Has(CombatAction.BerserkAttack)) factor = Math.Min(-(sbyte)(att.ReadiedSkill / 4), -10);

        // Each able melee combatant aiming at the target adds 10, and each aiming at the attacker
        // takes away 10.
        factor += AttackersOf(battle, t) * 10;
        factor -= AttackersOf(battle, a) * 10;

        if (battle.Clouds.InsideACloud(a)) factor -= 15;

        // Fighting value 60 against firmness 30 gives 20 + factor + 50.
        int raw = (att.FightingValue - firmness) * 2 / 3 + factor + 50;
        if (doing.Has(CombatAction.BerserkAttack) && raw < 10) raw = 10;
        return raw;
    }

    /// <summary>
    /// Works out the blow's damage level against the target's armour and queues the damage.
    /// </summary>
    public static int HitDamage(Battle battle, int a, int t, HitResult result, int location)
    {
        Combatant att = battle[a];

        // Using an item deals no damage here.
        if (att.Action.Has(CombatAction.UseItem))
            return 0;

        Combatant def = battle[t];
        // The low seven bits of Protection add to the armour at the struck location.
        int armour = def.ArmourValue[location] + (def.Protection & 127);
        int level = (att.WeaponBonus >> 4) + att.WeaponDamage;
        // ReadyWeapon ORs the missile flag into FullStrength, so the mask drops that flag.
        int fullStrength = att.FullStrength & 127;
        int minimumStrength = att.MinimumStrength;
        // + binds tighter than &, so this is the low nibble of WeaponBonus + WeaponClass.
        int penetration = att.WeaponBonus + att.WeaponClass & 15;

        if (att.Action.Has(CombatAction.VulnerableAttack))
            penetration += battle.RollOneTo(4);

        if (result == HitResult.Glancing)
            penetration -= battle.RollOneTo(4);

        // For level 9, penetration equal to the armour halves it to 4, and penetration below the
        // armour cuts it to an eighth, giving 1; the sign is kept.
        if (penetration <= armour)
            level = armour == penetration ? level / 2 : Math.Sign(level) * (Math.Abs(level) >> 3);

        int strength = att.MaximumStrength;
        // Strength 27 against full strength 20 adds 7 / 5 + 1 = 2. Strength 12 against a minimum
        // of 15 adds -3 / 5 - 1 = -1, because the division truncates toward zero.
        if (strength > fullStrength)
            level += (strength - fullStrength) / 5 + 1;
        else if (minimumStrength > strength)
            level += (strength - minimumStrength) / 5 - 1;

        // Half the target's PiercingResistance counts only when the top bit of the attacker's
        // Protection is set.
        int piercers = (att.Protection & 0x80) == 0 ? 0 : (sbyte)(def.PiercingResistance / 2);
        piercers += def.ArmourQuality[location];
        if (piercers > 99) piercers = 99;

        // StrikeQuality 60 against piercers 20 adds 4 to the level.
        return QueueDamage(battle, (att.StrikeQuality - piercers) / 10 + level, t, penetration, armour);
    }

    /// <summary>queue_damage: 2d6 raises the endurance queue, and Strength loss is the
    /// armour-vs-penetration draw scaled by that endurance.</summary>
    public static int QueueDamage(Battle battle, int level, int t, int penetration, int armour)
    {
        level = Math.Clamp(level, 0, 40);

        Combatant def = battle[t];
        // Two d6 give a roll from 2 to 12.
        int roll = battle.RollOneTo(6) + battle.RollOneTo(6);

        int endurance;
        // With level 10 and a roll of 7, the middle band gives 3 + 10 - 6 = 7; with level 25 and
        // the same roll, the top band gives 22.
        if (level <= 7)
            endurance = roll / battle.Tables.LowDamageDivisor(level) + battle.Tables.LowDamageAddition(level);
        else if (level <= 20)
            endurance = (roll >> 1) + level - 6;
        else
            endurance = level + roll - 10;

        def.QueuedEndurance = (sbyte)(def.QueuedEndurance + endurance);

        int strengthPower;
        // Beating the armour gives 4 to 9, matching it gives 2 to 5, and falling short uses a
        // scaled roll of 3.
        if (armour < penetration) strengthPower = battle.RollOneTo(6) + 3;
        else if (armour == penetration) strengthPower = battle.RollOneTo(4) + 1;
        else strengthPower = battle.RollScaled(3);

        // Power 6 with endurance 7 queues 42 / 10 = 4 points of strength loss.
        def.QueuedStrength = (sbyte)(def.QueuedStrength + (strengthPower * endurance) / 10);
        return endurance;
    }

    /// <summary>apply_damage: the queued damage lands now. Returns whether the combatant
    /// was Able to take any of it.</summary>
    public static bool ApplyDamage(Battle battle, int i)
    {
        Combatant t = battle[i];
        // A combatant that is not Able keeps its queues untouched.
        if (t.Status != CharacterStatus.Able)
            return false;

        if (t.QueuedEndurance > 42)
            t.QueuedEndurance = 42;

        sbyte hit = t.QueuedEndurance;
        t.Endurance = (sbyte)(t.Endurance - hit);
        t.DamageShown = (sbyte)(t.DamageShown + hit);
        t.QueuedEndurance = 0;

        // Unconscious is set first, so a strength loss below can still turn the status into Dead.
        if (t.Endurance <= 0)
        {
            t.Endurance = 0;
            t.Status = CharacterStatus.Unconscious;
        }

        t.Strength = (sbyte)(t.Strength - t.QueuedStrength);
        t.QueuedStrength = 0;

        if (t.Strength <= 0)
        {
            t.Strength = 0;
            t.Status = CharacterStatus.Dead;
        }

        // A battle that is not real combat keeps everyone standing.
        if (!battle.RealCombat)
        {
            // Outside real combat, a combatant who reached 0 is raised to 1 and made Able again.
            if (t.Endurance == 0) { t.Endurance = 1; t.Status = CharacterStatus.Able; }
            if (t.Strength == 0) { t.Strength = 1; t.Status = CharacterStatus.Able; }
        }

        return true;
    }

    /// <summary>
    /// Readies a weapon: loads its table values into the combatant and works out its fighting
    /// and aiming values.
    /// </summary>
    public static void ReadyWeapon(Battle battle, int i, int weapon, int missileFlag, Action<string>? animationCode = null)
    {
        CombatTables tables = battle.Tables;
        Combatant c = battle[i];

        if (weapon == -1 && missileFlag == 0)
            weapon = 9;

        // Resetting the rate to 0xFF makes UpdateAttackRate recompute it for the new weapon.
        c.AttackRate = 0xFF;
        c.StrikeQuality = missileFlag == 0 ? c.WeaponQuality : c.MissileQuality;
        c.WeaponSpeed = tables.WeaponSpeed(weapon);
        c.WeaponClass = tables.WeaponClass(weapon);
        c.WeaponDamage = tables.WeaponDamage(weapon);
        c.ReadiedMinimumSkill = tables.MinimumSkill(weapon);
        c.MinimumStrength = tables.MinimumStrength(weapon);
        c.FullStrength = (byte)tables.FullStrength(weapon);
        c.WeaponRange = tables.WeaponRange(weapon);
        // Negative armour types are looked up as type 0.
        c.ArmourValue[0] = tables.ArmourValue(Math.Max(c.ArmourType[0], (sbyte)0));
        c.ArmourValue[1] = tables.ArmourValue(Math.Max(c.ArmourType[1], (sbyte)0));

        int skill = c.ReadiedSkill = c.Skills[tables.SkillCategory(weapon)];

        c.FullStrength = (byte)(c.FullStrength | missileFlag);

        // Reports the animation code of the weapon in hand.
        animationCode?.Invoke(battle.AnimationCode(weapon));

        int strength = c.MaximumStrength;
        int fatigue = 0, fatigue2 = 0;
        int penalty = 0, penalty2 = 0;

        // Each point of strength below the minimum costs 3 fighting and 1 aiming.
        int b = c.MinimumStrength - strength;
        if (b > 0)
        {
            fatigue = b * 3;
            fatigue2 = b;
        }

        // Each point of skill below the minimum costs 2 fighting and 2 aiming.
        b = tables.MinimumSkill(weapon) - skill;
        if (b > 0)
        {
            penalty = b * 2;
            penalty2 = b * 2;
        }

        // Each point of strength above full strength adds 2, to fighting only.
        b = strength - tables.FullStrength(weapon);
        int fightEase = b < 1 ? 0 : b * 2;

        int aimValue = skill - fatigue2 - penalty2;
        // Skill 30 against a minimum of 35, with strength 18, minimum 15 and full 20, gives
        // fighting 20 and aiming 20.
        int fightValue = fightEase - fatigue - penalty + skill;

        c.FightingValue = (byte)Math.Clamp(fightValue, 0, 255);
        c.AimingValue = (byte)Math.Clamp(aimValue, 0, 255);
    }

    /// <summary>Whether the readied weapon needs no ammunition or the combatant carries it.</summary>
    public static bool CanFire(Battle battle, int i)
    {
        Combatant c = battle[i];
        sbyte ammo = battle.Tables.AmmunitionType(c.ReadiedWeapon);
        // Ammunition type 0 needs nothing, and ammunition is only ever looked for at quality 25.
        return ammo == 0 || Carries(battle, i, (byte)ammo, 25);
    }

    /// <summary>
    /// Uses up one piece of ammunition, or the thrown weapon itself. When none is left, the
    /// combatant drops its target and readies its default weapon.
    /// </summary>
    public static int UseAmmunition(Battle battle, int i, Action<int>? ranOut = null)
    {
        Combatant c = battle[i];
        c.AttackRate = 0xFF;
        sbyte weapon = c.ReadiedWeapon;
        sbyte type = battle.Tables.AmmunitionType(weapon);
        // With type 0, the weapon item itself is used up at the missile quality.
        int remaining = type == 0
            ? ConsumeItem(battle, i, (byte)weapon, (byte)c.MissileQuality)
            : ConsumeItem(battle, i, (byte)type, 25);

        if (remaining == -1)
        {
            // A thrown weapon that has run out cannot stay readied.
            if (battle.Tables.AmmunitionType(c.ReadiedWeapon) == 0)
                c.ReadiedWeapon = -1;

            ranOut?.Invoke(i);
            c.EnemyClass = 0;
            c.Target = -1;
            // The default weapon is readied with missile flag 0, which also resets the attack
            // rate.
            ReadyWeapon(battle, i, c.DefaultWeapon, 0);
        }

        return remaining;
    }

    public static bool Carries(Battle battle, int i, byte type, byte quality) =>
        battle[i].Items.Any(s => (byte)s.Type == type && (byte)s.Quality == quality);

    public static int ConsumeItem(Battle battle, int i, byte type, byte quality)
    {
        // Only the first stack matching both type and quality is used.
        int index = battle[i].Items.FindIndex(s => (byte)s.Type == type && (byte)s.Quality == quality);
        if (index < 0) return -1;
        return ConsumeSlot(battle, i, index);
    }

    public static int ConsumeSlot(Battle battle, int i, int k)
    {
        var items = battle[i].Items;
        ItemStack slot = items[k];
        int remaining = slot.Count - 1;
        items[k] = slot with { Count = (byte)remaining };
        // The result is either a positive count or -1, never 0, because an emptied slot is
        // removed.
        if (remaining > 0) return remaining;

        items.RemoveInBattle(k);
        return -1;
    }
}
