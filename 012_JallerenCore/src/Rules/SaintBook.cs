/*
 * Holds the help each saint can grant and applies it to the party. Each SaintHelp pairs a
 * reference string with an ordered array of Boon delegates. Help looks an entry up by saint
 * number, resolves the requested member through the party, and runs every boon in turn against the
 * shared GameState. Most boons come from small factories that capture a range and draw a random
 * amount from s.Random only when they run, so the same entry gives different results from call to
 * call. Every boon receives both the resolved member and the index as given, and a given value of
 * -1 makes several boons skip their work or take another branch.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>
/// Apart from its readonly tables the class holds no state; everything a boon changes lives in the
/// GameState passed to it.
/// </summary>
public static class SaintBook
{
    /// <summary>
    /// Teach uses Cosmas and Damian as saint numbers: entry 27 teaches Damian (30) and entry 30
    /// teaches Cosmas (27).
    /// </summary>
    private const int Cosmas = 27;
    /// <summary>
    /// Damian is also passed as the plain number 30 in many Boost, Heal and Standing calls, such as
    /// Boost(Skill.Alchemy, Damian, 44) and Heal(Attribute.Endurance, Damian). Changing its value
    /// therefore changes those ranges and percentages as well as the saint taught.
    /// </summary>
    private const int Damian = 30;

    /// <summary>
    /// Item number that SwordForTheUnarmed hands to Inventory.Add.
    /// </summary>
    private const int LongSword = 3;

    /// <summary>
    /// Flag mask passed to Inventory.CountWithFlags. SwordForTheUnarmed adds a LongSword only when
    /// the member carries no item matching this mask, so a member who already has one gets nothing.
    /// </summary>
    private const uint EdgedWeapon = 1;

    /// <summary>
    /// PragueStanding adjusts reputation at location 70 directly, with 15 and 25. Anywhere else it
    /// builds a new Standing(10, 20, ...) boon on each call, which acts only if the current
    /// location, or the nearest city in open country, is in its list. MendArmor adds 10 to both
    /// armor qualities of each present member; in an unchecked context the sbyte cast wraps, so 120
    /// becomes -126. AlmsForThePenniless acts only when Florins and Groschen are both zero,
    /// whatever the pfennigs. It then sets Groschen to Below(7) + 3 and keeps the other purse
    /// fields.
    /// </summary>
    private static readonly Boon PragueStanding =
        (s, who, _) => { if (s.CurrentLocation == 70) LocationRules.AdjustReputation(s, 70, 15, 25); else Standing(10, 20, 68, 69, 70, 71, 73, 74)(s, who, who); },

        TravelBlessing          = (s, _, _) => s.Events.Create(-2, 0, 99, 75, 0, 0, 9, 24, 1, 0),
        FirewallForAll          = (s, _, _) => { foreach (var c in s.Party.Present) { c.BattleCharms = (byte)((c.BattleCharms & 0x0f) | 160 + 16); c.CharmStrength = 90; } },
        MendArmor               = (s, _, _) => { foreach (var c in s.Party.Present) { c.VitalArmor = c.VitalArmor with { Quality = (sbyte)(c.VitalArmor.Quality + 10) }; c.LimbArmor = c.LimbArmor with { Quality = (sbyte)(c.LimbArmor.Quality + 10) }; } },
        AlmsForThePenniless     = (s, _, _) => { if (s.Party.Purse is var p && p.Florins == 0 && p.Groschen == 0) s.Party.Purse = p with { Groschen = (short)(s.Random.Below(7) + 3) }; },
        SwordForTheUnarmed      = (s, who, _) => { if (Inventory.CountWithFlags(s, who, EdgedWeapon) == 0) Inventory.Add(s, who, LongSword); },

        VirtueForAllAtAPrice    = (s, _, _) =>
        {
            bool anyone = false;
            // The loop walks Members by index rather than Present because the MemberRules calls
            // below take a member index.
            for (int i = 0; i < s.Party.Members.Count; i++)
            {
                // Absent members are skipped and do not set anyone.
                if (!s.Party.Members[i].IsPresent) continue;
                // SetSkill is a lasting change, unlike the timed raises the Boost boons make. A
                // member already at 20 or above is left as they are.
                if (MemberRules.Skill(s, i, (int)Skill.Virtue) < 20) MemberRules.SetSkill(s, i, (int)Skill.Virtue, 20);
                // anyone is set for every present member, whether or not their Virtue needed
                // raising, so the fee is charged whenever at least one member is present.
                anyone = true;
            }
            // A quarter of the purse, rounded down, is taken once, however many members were
            // raised: 1,000 pfennigs costs 250.
            long quarter = s.Party.Purse.TotalPfennigs >> 2;
            // The quarter is split by 240 and 12 into three amounts. For 250 that is Subtract(1,
            // 0, 10): 250 / 240 = 1, 250 % 240 = 10, 10 / 12 = 0, and 250 % 12 = 10.
            if (anyone) s.Party.Purse = s.Party.Purse.Subtract((int)(quarter / 240), (int)(quarter % 240 / 12), (int)(quarter % 12));
        },

        Penance                 = (s, who, _) => { MemberRules.AddAttribute(s, who, (int)Attribute.Agility, -1); MemberRules.AddSkill(s, who, (int)Skill.Virtue, -1); },

        BankersFavor =
            (s, who, _) =>
            {
                // Each standing rises by Below(20) + 20, drawn separately, so the two usually gain
                // different amounts. In an unchecked context the short cast wraps if the sum
                // passes 32767.
                s.FuggerStanding = (short)(s.FuggerStanding + s.Random.Below(20) + 20);
                s.MediciStanding = (short)(s.MediciStanding + s.Random.Below(20) + 20);
            };

    /// <summary>
    /// Help and Of index only Table, so these two entries can be reached only through this array.
    /// </summary>
    public static readonly SaintHelp[] Unlisted =
    [
        new("R039+0x9578", [Heal(Attribute.Strength, 10), Boost(Skill.SpeakCommon, 20, 39), Boost(Skill.SpeakLatin, 10, 19), Boost(Skill.ReadWrite, 40, 79),
            Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Endurance, 5, 9)]),
        new("R039+0x97B2", [Heal(Attribute.Endurance, 50), Heal(Attribute.Strength, 100), Boost(Skill.Religion, 8, 15), Boost(Skill.Healing, 12, 23)]),
    ];

    private static readonly SaintHelp[] Table =
    [
/*  0 */ new("R039+0x1FD4", [Boost(Attribute.Endurance, 8, 15), Boost(Attribute.Charisma, 6, 11), ..AllWeapons(15, 29)]),
/*  1 */ new("R039+0x2130", [IfWoman([Boost(Attribute.Endurance, 12, 23)], [Boost(Attribute.Endurance, 6, 11)]), Boost(Attribute.Charisma, 6, 11)]),
/*  2 */ new("R039+0x21EC", [IfAbleWomen([Standing(10, 20), Boost(Attribute.Charisma, 10, 29)])]),
/*  3 */ new("R039+0x22AC", [Boost(Skill.Woodwise, 25, 29)]),
/*  4 */ new("R039+0x232E", [Boost(Attribute.Intelligence, 8, 15), Boost(Attribute.Perception, 6, 11), Boost(Skill.Alchemy, Damian, 44), Boost(Skill.SpeakLatin, 15, 29), Boost(Skill.ReadWrite, 15, 29)]),
/*  5 */ new("R039+0x241E", [Boost(Attribute.Intelligence, 6, 11), Boost(Skill.SpeakLatin, 20, 39), Boost(Skill.ReadWrite, 20, 39)]),
/*  6 */ new("R039+0x24D6", [Standing(10, 20), Boost(Attribute.Charisma, 6, 11), AlmsForThePenniless]),
/*  7 */ new("R039+0x25A4", [Boost(Attribute.Endurance, 6, 11), Boost(Attribute.Charisma, 8, 15)]),
/*  8 */ new("R039+0x2642", [Boost(Skill.EdgedWeapons, 15, 29), Boost(Skill.ImpactWeapons, 15, 29), Boost(Skill.Polearms, 15, 29), Boost(Skill.ThrownWeapons, 15, 29), Boost(Skill.Bows, 15, 29)]),
/*  9 */ new("R039+0x2732", [Boost(Attribute.Endurance, 4, 9), Boost(Attribute.Strength, 5, 10), Boost(Attribute.Charisma, 1, 10), Boost(Skill.SpeakCommon, 10, 19), Boost(Skill.SpeakLatin, 10, 19), Boost(Skill.ReadWrite, 20, 39)]),
/* 10 */ new("R039+0x2838", [Boost(Attribute.Perception, 6, 11), Boost(Attribute.Strength, 4, 7), Boost(Attribute.Charisma, 15, 24), Boost(Skill.SpeakCommon, 20, 29), Boost(Skill.SpeakLatin, 10, 19), Boost(Skill.ImpactWeapons, 10, 19)]),
/* 11 */ new("R039+0x2942", [Boost(Attribute.Perception, 6, 11), Boost(Attribute.Strength, 4, 7), Boost(Attribute.Intelligence, 4, 7), ..AllWeapons(10, 19), Boost(Skill.Streetwise, 6, 11), Boost(Skill.SpeakLatin, 6, 11), Boost(Skill.ReadWrite, 8, 15), Boost(Skill.Riding, 8, 15)]),
/* 12 */ new("R039+0x2B22", [Boost(Attribute.Strength, 2, 4), Boost(Attribute.Endurance, 8, 23)]),
/* 13 */ new("R039+0x2BC0", [Boost(Skill.Artifice, 15, 29, hours: 5), Boost(Skill.MissileDevices, 20, 39, hours: 10)]),
/* 14 */ new("R039+0x2C5E", [Boost(Attribute.Intelligence, 4, 8), Boost(Attribute.Perception, 3, 6)]),
/* 15 */ new("R039+0x2CFC", [Boost(Attribute.Charisma, 8, 15), ..AllWeapons(10, 19), Boost(Skill.SpeakCommon, 8, 15)]),
/* 16 */ new("R039+0x2E56", [Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Intelligence, 8, 15), Boost(Skill.SpeakCommon, 40, 99)]),
/* 17 */ new("R039+0x2F0E", [Boost(Attribute.Charisma, 1, 15), Boost(Attribute.Perception, 1, 15), Boost(Skill.SpeakCommon, 10, 29)]),
/* 18 */ new("R039+0x2FC4", [Boost(Attribute.Charisma, 3, 10), StandingHereIfCarrying(0x20000000u, 20, 60)]),
/* 19 */ new("R039+0x306A", [Boost(Attribute.Perception, 3, 5), Boost(Attribute.Strength, 6, 11), Boost(Attribute.Intelligence, 3, 5), ..AllWeapons(6, 11), Boost(Skill.SpeakLatin, 6, 11)]),
/* 20 */ new("R039+0x31FA", [Standing(10, 20), Boost(Skill.FlailWeapons, 15, 29), Boost(Attribute.Charisma, 6, 11), SetCharm(160)]),
/* 21 */ new("R039+0x32DA", [Boost(Attribute.Agility, 8, 15), Boost(Attribute.Charisma, 1, 10)]),
/* 22 */ new("R039+0x3374", [Boost(Skill.Streetwise, 10, 19), Boost(Skill.Woodwise, 20, 39), Boost(Skill.Riding, 25, 74), Boost(Skill.Bows, 6, 11)]),
/* 23 */ new("R039+0x3448", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 100)]),
/* 24 */ new("R039+0x34CA", [Heal(Attribute.Endurance, 25), Heal(Attribute.Strength, 50), Boost(Skill.Healing, 10, 19), Boost(Attribute.Charisma, 6, 11)]),
/* 25 */ new("R039+0x3582", [Boost(Skill.SpeakCommon, Damian, 89), Boost(Skill.SpeakLatin, 6, 11), Boost(Skill.ReadWrite, 10, 19), Boost(Attribute.Charisma, 8, 15)]),
/* 26 */ new("R039+0x3656", [Boost(Attribute.Endurance, 8, 15), Boost(Attribute.Strength, 6, 13), Boost(Attribute.Charisma, 4, 7), Lower(Attribute.Perception, 5, 9), WeaponSkills(10, 19)]),
/* 27 */ new("R039+0x3744", [Heal(Attribute.Endurance, 10), Heal(Attribute.Strength, 10), Boost(Skill.Healing, 40, 79), Boost(Attribute.Perception, 4, 7), Teach(Damian)]),
/* 28 */ new("R039+0x3808", [MendArmor]),
/* 29 */ new("R039+0x388A", [Boost(Skill.Alchemy, 5, 9), Boost(Attribute.Intelligence, 5, 9)]),
/* 30 */ new("R039+0x3928", [Teach(Cosmas), Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, Damian)]),
/* 31 */ new("R039+0x39B8", [Boost(Attribute.Intelligence, 4, 7), Boost(Attribute.Charisma, 1, 6), Boost(Attribute.Perception, 6, 11), WeaponSkills(8, 15), Boost(Skill.Riding, 6, 11)]),
/* 32 */ new("R039+0x3AA2", [Heal(Attribute.Strength, 100), Boost(Skill.SpeakCommon, 25, 49), Boost(Attribute.Charisma, 15, 44)]),
/* 33 */ new("R039+0x3B4C", [Boost(Attribute.Strength, 5, 14), WeaponSkills(20, 59), Heal(Attribute.Endurance, Damian)]),
/* 34 */ new("R039+0x3BF4", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 20), Boost(Attribute.Charisma, 15, 29)]),
/* 35 */ new("R039+0x3C92", [Boost(Skill.Woodwise, 10, 19), Boost(Skill.Streetwise, 20, 39), Boost(Skill.Artifice, 20, 39), Boost(Attribute.Agility, 10, 19), Boost(Skill.Stealth, 10, 19)]),
/* 36 */ new("R039+0x3D82", [Boost(Skill.SpeakCommon, 10, 19), Boost(Skill.SpeakLatin, 10, 19), Boost(Skill.ReadWrite, 20, 39), Boost(Attribute.Intelligence, 10, 19)]),
/* 37 */ new("R039+0x3E56", [Boost(Attribute.Charisma, 10, 19), Boost(Attribute.Perception, 6, 11), Boost(Skill.Healing, 10, 19), SwordForTheUnarmed]),
/* 38 */ new("R039+0x3F2C", [Boost(Attribute.Perception, 6, 11), Boost(Skill.Healing, 10, 19), Boost(Skill.Woodwise, 20, 39), EventHere(79, 168)]),
/* 39 */ new("R039+0x3FF2", [WeaponSkills(6, 11), Boost(Attribute.Perception, 6, 11), Boost(Skill.Artifice, 25, 74), Boost(Skill.Streetwise, 6, 11), Boost(Skill.Alchemy, 5, 14), AddCharm(1)]),
/* 40 */ new("R039+0x40E2", [Heal(Attribute.Endurance, Damian), Boost(Attribute.Agility, 4, 7), Boost(Skill.Stealth, 15, 29), Boost(Skill.Healing, 10, 19)]),
/* 41 */ new("R039+0x41A8", [Boost(Attribute.Endurance, 4, 7), Boost(Attribute.Intelligence, 6, 11), Boost(Attribute.Perception, 8, 15), Boost(Skill.Riding, 8, 15), ..AllWeapons(6, 11), VirtueForAllAtAPrice]),
/* 42 */ new("R039+0x439E", [Boost(Skill.Artifice, 25, 74), Boost(Skill.Alchemy, 8, 15)]),
/* 43 */ new("R039+0x443A", [Boost(Skill.SpeakCommon, 20, 39), Boost(Attribute.Charisma, 15, 29)]),
/* 44 */ new("R039+0x44D8", [Boost(Attribute.Charisma, 5, 9), Boost(Skill.Riding, 10, 19), Boost(Skill.SpeakCommon, 6, 11), Boost(Skill.Woodwise, 10, 19), TravelBlessing]),
/* 45 */ new("R039+0x45C8", [Boost(Attribute.Agility, 6, 11), Boost(Attribute.Perception, 6, 11), SetCharm(160)]),
/* 46 */ new("R039+0x4676", [Boost(Attribute.Strength, 8, 23), Boost(Attribute.Charisma, 4, 7), WeaponSkills(15, 24), Boost(Skill.Riding, 6, 11), Boost(Skill.SpeakCommon, 6, 11)]),
/* 47 */ new("R039+0x4762", [Boost(Skill.Riding, 10, 19), Boost(Skill.Woodwise, 40, 69), Boost(Skill.EdgedWeapons, 6, 11), Boost(Skill.ThrownWeapons, 6, 11), Boost(Skill.Bows, 6, 11)]),
/* 48 */ new("R039+0x4850", [Boost(Skill.Stealth, 40, 119), Boost(Skill.Woodwise, 10, 19), Boost(Attribute.Agility, 8, 15)]),
/* 49 */ new("R039+0x490A", [Boost(Skill.SpeakLatin, 10, 19), Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Perception, 6, 11)]),
/* 50 */ new("R039+0x49C4", [Boost(Skill.Streetwise, 4, 7), Boost(Skill.SpeakCommon, 6, 11), Boost(Skill.ReadWrite, 6, 11), Boost(Attribute.Agility, 8, 15), Boost(Attribute.Charisma, 6, 11), TravelBlessing]),
/* 51 */ new("R039+0x4AD0", [Standing(15, 25, 67, 81, 82, 83, 84, 86), WeaponSkills(6, 11), Boost(Skill.Riding, 6, 11), TravelBlessing]),
/* 52 */ new("R039+0x9674", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, 10), Boost(Skill.SpeakCommon, 4, 7), Boost(Skill.Healing, 10, 19), Boost(Skill.Artifice, 12, 23), Boost(Skill.Woodwise, 4, 7), Boost(Attribute.Perception, 6, 11), Boost(Attribute.Charisma, 15, 29), Boost(Attribute.Endurance, 6, 11)]),
/* 53 */ new("R039+0x4BCA", [Boost(Attribute.Intelligence, 10, 29), Boost(Attribute.Perception, 10, 29)]),
/* 54 */ new("R039+0x4C68", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, 20), EventHere(79, 168)]),
/* 55 */ new("R039+0x4CF8", [Boost(Attribute.Strength, 10, 14), Boost(Attribute.Agility, 5, 9), ..AllWeapons(25, 49), Boost(Skill.Riding, 25, 49)]),
/* 56 */ new("R039+0x4E6E", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, 20), Boost(Skill.Healing, 20, 39), WeaponSkills(15, 24)]),
/* 57 */ new("R039+0x4F22", [Boost(Skill.Riding, 5, 9), Boost(Skill.Woodwise, 15, 29), Boost(Skill.SpeakLatin, 15, 29), Boost(Skill.ReadWrite, 15, 29), Boost(Attribute.Charisma, 6, 11), EventHere(93, 1)]),
/* 58 */ new("R039+0x501E", [Heal(Attribute.Endurance, 40), Heal(Attribute.Strength, 10), LowerWeaponSkills(15, 24), Lower(Attribute.Agility, 4, 7), Boost(Skill.Stealth, Damian, 59), Boost(Skill.Woodwise, 5, 9), Boost(Skill.Streetwise, 50, 89)]),
/* 59 */ new("R039+0x5126", [Penance, Boost(Skill.Alchemy, 40, 59), Boost(Skill.Artifice, 10, 19), Boost(Attribute.Intelligence, 5, 9), Boost(Attribute.Perception, 15, 24)]),
/* 60 */ new("R039+0x5214", [Heal(Attribute.Endurance, Damian), Boost(Skill.SpeakLatin, 20, 39), Boost(Skill.ReadWrite, 25, 49)]),
/* 61 */ new("R039+0x52C0", [Heal(Attribute.Endurance, 20), Boost(Skill.SpeakCommon, 15, 29), Boost(Skill.Artifice, 10, 19), EventHere(79, 168)]),
/* 62 */ new("R039+0x5376", [Standing(20, 40, 4, 5, 6, 7, 10, 11, 12), ..AllWeapons(15, 29)]),
/* 63 */ new("R039+0x54DE", [Boost(Attribute.Charisma, 8, 15), Boost(Skill.Alchemy, 10, 19), Boost(Skill.Artifice, 20, 39), Boost(Skill.SpeakCommon, 10, 19)]),
/* 64 */ new("R039+0x55B2", [Standing(Damian, 50, 37, 72, 73, 75), Boost(Skill.Healing, 20, 29)]),
/* 65 */ new("R039+0x5676", [..AllWeapons(10, 19), Boost(Attribute.Intelligence, 8, 23)]),
/* 66 */ new("R039+0x57B6", [Boost(Attribute.Charisma, 10, 19), Boost(Attribute.Strength, 4, 7)]),
/* 67 */ new("R039+0x5854", [Boost(Attribute.Perception, 15, 29)]),
/* 68 */ new("R039+0x58D4", [Boost(Attribute.Perception, 20, 59)]),
/* 69 */ new("R039+0x5954", [Boost(Skill.Polearms, 15, 29), Boost(Skill.ThrownWeapons, 15, 29), Boost(Skill.Bows, 15, 29), Boost(Skill.MissileDevices, 10, 19), Boost(Skill.Stealth, 25, 49), Boost(Skill.Woodwise, 40, 79)]),
/* 70 */ new("R039+0x5A5C", [Boost(Attribute.Charisma, 15, 29), ..AllWeapons(10, 19), Boost(Skill.SpeakCommon, 10, 19), Boost(Skill.Riding, 5, 9)]),
/* 71 */ new("R039+0x5BD2", [Boost(Skill.Streetwise, 10, 19), Boost(Skill.SpeakCommon, 5, 9), Boost(Attribute.Charisma, 8, 15)]),
/* 72 */ new("R039+0x5C8C", [Heal(Attribute.Endurance, 50), Heal(Attribute.Strength, 100), Boost(Skill.Healing, 20, 39), Boost(Attribute.Charisma, 8, 15)]),
/* 73 */ new("R039+0x948A", [Heal(Attribute.Endurance, 20), Heal(Attribute.Strength, 10), Boost(Skill.Virtue, 20, 34), Boost(Attribute.Strength, 4, 7), Boost(Attribute.Charisma, 3, 5), Boost(Attribute.Endurance, 4, 7)]),
/* 74 */ new("R039+0x5D44", []),
/* 75 */ new("R039+0x5DAA", [IfWoman([Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 20), Boost(Attribute.Endurance, 5, 9), Boost(Attribute.Strength, 4, 7)], [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, 10)])]),
/* 76 */ new("R039+0x5E8C", [Boost(Skill.SpeakCommon, Damian, 59), Boost(Skill.SpeakLatin, Damian, 59), Boost(Attribute.Charisma, 8, 15), Lower(Attribute.Perception, 6, 11)]),
/* 77 */ new("R039+0x5F62", [VirtueBoost(Skill.Alchemy), VirtueBoost(Skill.Religion), VirtueBoost(Skill.SpeakCommon), VirtueBoost(Skill.SpeakLatin), VirtueBoost(Skill.ReadWrite), VirtueBoost(Skill.Healing), VirtueBoost(Skill.Stealth), VirtueBoost(Skill.Artifice), VirtueBoost(Skill.Woodwise), VirtueBoost(Skill.Streetwise)]),
/* 78 */ new("R039+0x619A", [Boost(Skill.SpeakCommon, 20, 39), Boost(Skill.Streetwise, 4, 7), Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Intelligence, 6, 11), PragueStanding]),
/* 79 */ new("R039+0x62C0", [Boost(Skill.Artifice, Damian, 59), Boost(Skill.Streetwise, Damian, 59), Boost(Attribute.Charisma, 6, 11)]),
/* 80 */ new("R039+0x6378", [Boost(Attribute.Endurance, 4, 8), Boost(Attribute.Charisma, 4, 8), Boost(Attribute.Strength, 4, 8), Boost(Attribute.Perception, 4, 8), Boost(Attribute.Agility, 4, 8), Boost(Attribute.Intelligence, 4, 8), WeaponSkills(15, 24), Boost(Skill.Alchemy, 6, 11), Boost(Skill.Religion, 6, 11), Boost(Skill.SpeakCommon, 6, 11), Boost(Skill.SpeakLatin, 6, 11), Boost(Skill.ReadWrite, 6, 11), Boost(Skill.Healing, 6, 11), Boost(Skill.Stealth, 6, 11), Boost(Skill.Artifice, 6, 11), Boost(Skill.Woodwise, 6, 11), Boost(Skill.Streetwise, 6, 11)]),
/* 81 */ new("R039+0x65A8", [Boost(Skill.Woodwise, 20, 39), Boost(Skill.Riding, 6, 11), TravelBlessing]),
/* 82 */ new("R039+0x6662", [Heal(Attribute.Endurance, 40), Heal(Attribute.Strength, 20), Boost(Attribute.Charisma, 6, 11), Boost(Skill.SpeakCommon, 15, 29), Boost(Skill.Riding, 4, 7), Boost(Skill.Healing, 10, 19)]),
/* 83 */ new("R039+0x6750", [Boost(Skill.SpeakCommon, 6, 11), Boost(Skill.Riding, 10, 19), Boost(Attribute.Strength, 4, 7), Boost(Attribute.Agility, 3, 5), WeaponSkills(15, 24)]),
/* 84 */ new("R039+0x683C", [Heal(Attribute.Endurance, 100), Boost(Skill.SpeakCommon, 10, 19), Boost(Skill.Streetwise, 10, 19), Boost(Attribute.Charisma, 12, 19)]),
/* 85 */ new("R039+0x6902", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, 100)]),
/* 86 */ new("R039+0x6984", [..AllWeapons(10, 19)]),
/* 87 */ new("R039+0x6AAA", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 100), Boost(Attribute.Perception, 6, 11)]),
/* 88 */ new("R039+0x6B48", [Heal(Attribute.Endurance, 50), Heal(Attribute.Strength, Damian), Boost(Skill.Healing, 20, 39)]),
/* 89 */ new("R039+0x6BE6", [Boost(Attribute.Charisma, 6, 11), Boost(Attribute.Perception, 8, 15), Boost(Skill.Virtue, 6, 17), Boost(Attribute.Endurance, 5, 9)]),
/* 90 */ new("R039+0x6CBA", [IfWoman([Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 50), Boost(Attribute.Endurance, 3, 6), Boost(Attribute.Charisma, 3, 6), Boost(Attribute.Strength, 3, 6), Boost(Attribute.Perception, 3, 6), Boost(Attribute.Agility, 3, 6), Boost(Attribute.Intelligence, 3, 6), Boost(Skill.Alchemy, 5, 10), Boost(Skill.Religion, 5, 10), Boost(Skill.SpeakCommon, 5, 10), Boost(Skill.SpeakLatin, 5, 10), Boost(Skill.ReadWrite, 5, 10), Boost(Skill.Healing, 5, 10), Boost(Skill.Stealth, 5, 10), Boost(Skill.Artifice, 5, 10), Boost(Skill.Woodwise, 5, 10), Boost(Skill.Streetwise, 5, 10)], [Heal(Attribute.Endurance, 10), Heal(Attribute.Strength, 10)])]),
/* 91 */ new("R039+0x6F16", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 40), Boost(Skill.Healing, 20, 39), Boost(Skill.SpeakCommon, 10, 19)]),
/* 92 */ new("R039+0x6FCE", [Boost(Skill.ReadWrite, 15, 29), Boost(Attribute.Agility, 12, 23)]),
/* 93 */ new("R039+0x706C", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, Damian), Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Perception, 12, 19), Boost(Skill.SpeakCommon, 25, 49), Boost(Skill.Riding, 20, 39)]),
/* 94 */ new("R039+0x715A", [Boost(Skill.SpeakLatin, 15, 29), Boost(Skill.ReadWrite, 25, 49), Boost(Attribute.Intelligence, 8, 15), BankersFavor]),
/* 95 */ new("R039+0x7236", [Boost(Skill.EdgedWeapons, 20, 39), Boost(Skill.Alchemy, 10, 19)]),
/* 96 */ new("R039+0x72D4", [WeaponSkillsBy(20), Boost(Skill.Healing, 20, 39), Boost(Attribute.Charisma, 12, 19), Standing(20, 40)]),
/* 97 */ new("R039+0x73AA", [Boost(Skill.Healing, 20, 39), Boost(Attribute.Charisma, 10, 19), TravelBlessing]),
/* 98 */ new("R039+0x7464", [..AllWeapons(15, 29), Boost(Skill.Stealth, 20, 39), Boost(Skill.Woodwise, 10, 19), Boost(Skill.Streetwise, 10, 19)]),
/* 99 */ new("R039+0x75DA", [Standing(10, 20), Boost(Skill.FlailWeapons, 15, 29), Boost(Attribute.Charisma, 6, 11), Boost(Attribute.Endurance, 4, 8)]),
/*100 */ new("R039+0x76C4", [Boost(Attribute.Perception, 6, 11), Standing(15, 25, 54, 76)]),
/*101 */ new("R039+0x777E", [..AllWeapons(8, 22), Boost(Skill.SpeakCommon, 8, 15), Boost(Attribute.Perception, 10, 19), Boost(Attribute.Charisma, 4, 8)]),
/*102 */ new("R039+0x78F2", [Heal(Attribute.Endurance, Damian), ..AllWeapons(8, 22)]),
/*103 */ new("R039+0x7A24", [Heal(Attribute.Endurance, Damian), Heal(Attribute.Strength, Damian), Boost(Skill.Alchemy, 10, 19), Boost(Skill.Healing, 15, 29), Boost(Attribute.Charisma, 6, 11), TravelBlessing, SetCharm(160)]),
/*104 */ new("R039+0x7B22", [Boost(Skill.EdgedWeapons, 15, 29), Boost(Skill.ImpactWeapons, 15, 29), Boost(Skill.Polearms, 15, 29), Boost(Skill.SpeakCommon, 15, 29), Boost(Skill.SpeakLatin, 15, 29), Boost(Skill.ReadWrite, 15, 29), Boost(Attribute.Charisma, 15, 24), Boost(Attribute.Strength, 12, 19), AddCharm(2)]),
/*105 */ new("R039+0x7C6A", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 100), LowerByHalf(Attribute.Intelligence)]),
/*106 */ new("R039+0x7D0C", [Boost(Skill.SpeakCommon, 12, 26), Boost(Skill.SpeakLatin, 12, 26), Boost(Skill.ReadWrite, 15, 29), Boost(Skill.Healing, 10, 19), Boost(Attribute.Intelligence, 12, 23)]),
/*107 */ new("R039+0x7DFC", [Boost(Attribute.Charisma, 15, 29)]),
/*108 */ new("R039+0x7E7E", [Boost(Skill.SpeakCommon, 10, 19), Boost(Skill.SpeakLatin, 10, 19), Boost(Skill.Healing, 10, 19), Boost(Skill.EdgedWeapons, 15, 29), Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Strength, 12, 19), LowerByHalf(Attribute.Perception)]),
/*109 */ new("R039+0x7FA8", [Boost(Skill.Alchemy, 10, 19), Boost(Skill.Stealth, 40, 79), Boost(Skill.Riding, 10, 19), Boost(Attribute.Intelligence, 6, 11), Boost(Attribute.Perception, 6, 11), Standing(-1, -5)]),
/*110 */ new("R039+0x80C2", [FirewallForAll]),
/*111 */ new("R039+0x814A", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 100), Boost(Skill.Healing, 50, 139), Boost(Attribute.Agility, 8, 15), Boost(Attribute.Perception, 6, 11)]),
/*112 */ new("R039+0x821E", [Boost(Skill.ReadWrite, Damian, 89), Boost(Attribute.Intelligence, 15, 29), TravelBlessing]),
/*113 */ new("R039+0x82D8", [Boost(Skill.Alchemy, 20, 39), Boost(Skill.ReadWrite, Damian, 59), Boost(Attribute.Intelligence, 12, 19), RaiseToNine(Attribute.Endurance), RaiseToNine(Attribute.Strength)]),
/*114 */ new("R039+0x83CC", [Heal(Attribute.Endurance, Damian), Lower(Attribute.Charisma, 6, 11), Boost(Skill.Alchemy, 6, 17), Boost(Skill.Artifice, 35, 69)]),
/*115 */ new("R039+0x8494", [Heal(Attribute.Endurance, 20), Heal(Attribute.Strength, 20), Boost(Skill.Healing, 10, 19), Boost(Skill.Artifice, 8, 15)]),
/*116 */ new("R039+0x854C", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 100), Boost(Attribute.Charisma, 10, 19)]),
/*117 */ new("R039+0x85EA", [Heal(Attribute.Endurance, 10), Heal(Attribute.Strength, 10), Boost(Skill.Bows, 20, 39), Boost(Skill.Riding, 10, 19), Boost(Attribute.Agility, 12, 19)]),
/*118 */ new("R039+0x86BE", [Heal(Attribute.Endurance, 20), Heal(Attribute.Strength, 10), Boost(Skill.SpeakCommon, Damian, 59), Boost(Skill.SpeakLatin, 20, 39), Boost(Attribute.Charisma, 6, 11)]),
/*119 */ new("R039+0x8792", [WeaponSkills(15, 24), StandingOnlyAt(85, 15, 25), Boost(Skill.SpeakCommon, 6, 11), Boost(Skill.Riding, 10, 19), Boost(Attribute.Charisma, 6, 11), Boost(Attribute.Intelligence, 8, 15)]),
/*120 */ new("R039+0x8894", [Heal(Attribute.Endurance, 20), Heal(Attribute.Strength, 10), Boost(Skill.SpeakCommon, 25, 49), Boost(Attribute.Charisma, 10, 19)]),
/*121 */ new("R039+0x894C", [Heal(Attribute.Endurance, 40), Heal(Attribute.Strength, 20), Boost(Attribute.Charisma, 6, 11)]),
/*122 */ new("R039+0x89EA", [Heal(Attribute.Endurance, 40), Heal(Attribute.Strength, 20), Boost(Skill.Healing, Damian, 59)]),
/*123 */ new("R039+0x8A88", [WeaponSkills(15, 24), Boost(Skill.FlailWeapons, 15, 29), Boost(Attribute.Charisma, 6, 11), Boost(Attribute.Endurance, 4, 8)]),
/*124 */ new("R039+0x986A", [Boost(Skill.SpeakCommon, 4, 7), Boost(Skill.Healing, 10, 19), Boost(Skill.Artifice, 12, 23), Boost(Skill.Woodwise, 4, 7), Boost(Attribute.Strength, 4, 8), Boost(Attribute.Endurance, 4, 8)]),
/*125 */ new("R039+0x8B58", [Boost(Skill.SpeakCommon, 12, 26), Boost(Skill.SpeakLatin, 12, 26), Boost(Skill.ReadWrite, 15, 29), Boost(Skill.Healing, 10, 19), Boost(Attribute.Intelligence, 12, 23)]),
/*126 */ new("R039+0x8C46", [Heal(Attribute.Endurance, 10), Heal(Attribute.Strength, 10), Boost(Skill.Stealth, 6, 11), Boost(Skill.Healing, 6, 11), Boost(Skill.SpeakCommon, 6, 11), Boost(Attribute.Charisma, 10, 19)]),
/*127 */ new("R039+0x8D32", [Heal(Attribute.Endurance, 100), Heal(Attribute.Strength, 20), WeaponSkills(15, 24), Boost(Skill.SpeakCommon, 10, 19), Boost(Attribute.Charisma, 8, 15)]),
/*128 */ new("R039+0x8E02", [Boost(Attribute.Charisma, 10, 19), Boost(Attribute.Agility, 12, 23), EventHere(93, 1)]),
/*129 */ new("R039+0x8EAC", [Boost(Skill.Riding, 8, 15), WeaponSkills(8, 15), Boost(Attribute.Perception, 6, 11), Boost(Attribute.Intelligence, 8, 13), Boost(Attribute.Strength, 6, 11), Standing(15, 25, 68, 69, 70, 71, 73, 74)]),
/*130 */ new("R039+0x8FD8", [Heal(Attribute.Endurance, 20), Boost(Skill.Artifice, 6, 11), Boost(Skill.SpeakCommon, 20, 39), Boost(Attribute.Charisma, 6, 11), EventHere(79, 168)]),
/*131 */ new("R039+0x90AA", [Boost(Skill.Woodwise, 8, 15), Boost(Skill.Riding, 10, 19), Boost(Attribute.Agility, 8, 15), EventHere(79, 168)]),
/*132 */ new("R039+0x916E", [Boost(Skill.Woodwise, 6, 11), Boost(Skill.SpeakCommon, 25, 49), Boost(Attribute.Charisma, 10, 19)]),
/*133 */ new("R039+0x9228", [Boost(Skill.Woodwise, 8, 15), Boost(Skill.SpeakCommon, 20, 39), Boost(Attribute.Charisma, 10, 19)]),
/*134 */ new("R039+0x92E2", [Boost(Skill.Woodwise, 6, 11), Boost(Skill.Riding, 6, 11), Boost(Skill.SpeakCommon, 20, 39), Boost(Attribute.Charisma, 8, 15), Boost(Attribute.Intelligence, 6, 11)]),
/*135 */ new("R039+0x93D2", [Heal(Attribute.Endurance, 20), Heal(Attribute.Strength, 5), Boost(Skill.Streetwise, 6, 11), Boost(Attribute.Perception, 6, 11)]),
    ];

    /// <summary>
    /// Grant receives Resolve(who) as the target member and the raw who as given. Boons that read
    /// given, such as Teach, SetCharm and the -1 test in IfWoman, therefore see the unresolved
    /// value. A saint number outside 0 to 135 throws IndexOutOfRangeException from the array
    /// access.
    /// </summary>
    public static void Help(GameState s, int who, int saint) => Grant(s, s.Party.Resolve(who), who, Table[saint].Boons);

    /// <summary>
    /// Returns the record held in Table itself. Its Boons array is the same instance that Help
    /// runs, so changing it affects later Help calls.
    /// </summary>
    public static SaintHelp Of(int saint) => Table[saint];

    /// <summary>
    /// The amount is least + Below(most - least + 1). Boost(Attribute.Charisma, 8, 15) adds 8 plus
    /// Below(8), which stays within 8..15 when Below returns values under its argument. The draw
    /// happens when the boon runs, so each call gets a fresh amount. The raise lasts 24 hours,
    /// unlike Penance and RaiseToNine, which change values outright.
    /// </summary>
    private static Boon Boost(Attribute a, int least, int most)
        => (s, who, _) => MemberRules.RaiseAttributeTemporarily(s, who, (int)a, s.Random.Below(most - least + 1) + least, 24);

    /// <summary>
    /// Same draw as the attribute overload, but the duration is a parameter. Entry 13 passes 5 and
    /// 10 hours; every other skill Boost, including those built by AllWeapons, uses the default 24.
    /// </summary>
    private static Boon Boost(Skill k, int least, int most, int hours = 24)
        => (s, who, _) => MemberRules.RaiseSkillTemporarily(s, who, (int)k, s.Random.Below(most - least + 1) + least, hours);

    /// <summary>
    /// Casts 0 through 6 to Skill, so it covers the seven Skill values numbered 0 to 6, whatever
    /// their names. Each gets its own Boost and its own draw. Callers spread the result with .., so
    /// it counts as seven separate boons in the entry.
    /// </summary>
    private static Boon[] AllWeapons(int least, int most) => Enumerable.Range(0, 7).Select(k => Boost((Skill)k, least, most)).ToArray();

    /// <summary>
    /// The raise is Below(4) + Virtue / 5 + 1, with Virtue read when the boon runs. A member with
    /// Virtue 23 gets 23 / 5 + 1 = 5 plus Below(4), so 5 to 8 when Below(4) yields 0 to 3.
    /// </summary>
    private static Boon VirtueBoost(Skill k)
        => (s, who, _) => MemberRules.RaiseSkillTemporarily(s, who, (int)k,
            s.Random.Below(4) + MemberRules.Skill(s, who, (int)Skill.Virtue) / 5 + 1, 24);

    /// <summary>
    /// Passes the negated draw to RaiseAttributeTemporarily, so Lower(a, 5, 9) takes 5 to 9 points
    /// away for 24 hours, through the same timed mechanism as Boost.
    /// </summary>
    private static Boon Lower(Attribute a, int least, int most)
        => (s, who, _) => MemberRules.RaiseAttributeTemporarily(s, who, (int)a, -(s.Random.Below(most - least + 1) + least), 24);

    /// <summary>
    /// Halves the attribute maximum by integer division and applies the negative of that for 24
    /// hours: a maximum of 15 gives -7. Because it reads AttributeMaximum rather than the current
    /// value, the loss does not depend on where the attribute stands now.
    /// </summary>
    private static Boon LowerByHalf(Attribute a)
        => (s, who, _) => MemberRules.RaiseAttributeTemporarily(s, who, (int)a, -(MemberRules.AttributeMaximum(s, who, (int)a) / 2), 24);

    /// <summary>
    /// Passes percent straight to HealAttribute; entries that give Damian here heal 30 percent.
    /// </summary>
    private static Boon Heal(Attribute a, int percent) => (s, who, _) => MemberRules.HealAttribute(s, who, (int)a, percent);

    /// <summary>
    /// Draws one amount per run and passes it whole to BoostEquippedWeaponSkills, unlike
    /// AllWeapons, which draws once per skill.
    /// </summary>
    private static Boon WeaponSkills(int least, int most) => (s, who, given) => EquippedWeaponSkills(s, who, given, s.Random.Below(most - least + 1) + least);

    /// <summary>
    /// A fixed amount with no draw, so it takes nothing from s.Random and leaves the draws of later
    /// boons unchanged.
    /// </summary>
    private static Boon WeaponSkillsBy(int points) => (s, who, given) => EquippedWeaponSkills(s, who, given, points);

    /// <summary>
    /// Same draw as WeaponSkills, negated before it reaches EquippedWeaponSkills.
    /// </summary>
    private static Boon LowerWeaponSkills(int least, int most)
        => (s, who, given) => EquippedWeaponSkills(s, who, given, -(s.Random.Below(most - least + 1) + least));

    private static void EquippedWeaponSkills(GameState s, int who, int given, int points)
    {
        // With given -1 the three weapon-skill boons do nothing unless
        // Behaviour.FixSaintWeaponSkillsForParty is set. Any other given value always reaches
        // BoostEquippedWeaponSkills.
        if (given == -1 && !s.Behaviour.FixSaintWeaponSkillsForParty) return;
        // Acts on who, the resolved member, not on given.
        MemberRules.BoostEquippedWeaponSkills(s, who, points);
    }

    /// <summary>
    /// Adjusts reputation with a and b only for a member who carries an item matching mask. Entry
    /// 18 uses it.
    /// </summary>
    private static Boon StandingHereIfCarrying(uint mask, int a, int b)
        => (s, who, _) =>
        {
            if (Inventory.CountWithFlags(s, who, mask) == 0) return;
            // Unlike Standing, the nearest-city fallback for open country (CurrentLocation -1)
            // happens only when Behaviour.FixSaintStandingInOpenCountry is set. Without that flag,
            // -1 itself is passed on as the place.
            int place = s.CurrentLocation == -1 && s.Behaviour.FixSaintStandingInOpenCountry
                ? LocationRules.NearestCity(s, s.MapPosition.X, s.MapPosition.Y) : s.CurrentLocation;
            LocationRules.AdjustReputation(s, place, a, b);
        };

    /// <summary>
    /// places lists where the boon may act. An empty list, as in Standing(10, 20), lets it act
    /// anywhere; who and given are ignored.
    /// </summary>
    private static Boon Standing(int a, int b, params int[] places)
        => (s, _, _) =>
        {
            // A CurrentLocation of -1 always falls back to the city nearest the map position, with
            // no Behaviour check.
            int place = s.CurrentLocation == -1 ? LocationRules.NearestCity(s, s.MapPosition.X, s.MapPosition.Y) : s.CurrentLocation;
            // The membership test uses the resolved place. Standing(15, 25, 54, 76) in open
            // country nearest city 54 adjusts reputation there, but near any city not in the list
            // it does nothing.
            if (places.Length == 0 || places.Contains(place))
                LocationRules.AdjustReputation(s, place, a, b);
        };

    /// <summary>
    /// Needs an exact match with CurrentLocation and has no nearest-city fallback, so entry 119
    /// does nothing at 85 unless the party is at place 85 itself.
    /// </summary>
    private static Boon StandingOnlyAt(int place, int a, int b)
        => (s, _, _) => { if (s.CurrentLocation == place) LocationRules.AdjustReputation(s, place, a, b); };

    /// <summary>
    /// Passes kind and hours to Events.CreateHere and ignores who and given.
    /// </summary>
    private static Boon EventHere(int kind, int hours) => (s, _, _) => s.Events.CreateHere(kind, hours);

    /// <summary>
    /// The given test comes before the sex check: with given -1 the man list runs even for a woman.
    /// Otherwise the sex is read from Slot(who), the resolved member, not from Slot(given).
    /// </summary>
    private static Boon IfWoman(Boon[] woman, Boon[] man)
        => (s, who, given) => Grant(s, who, given, given != -1 && s.Party.Slot(who).IsFemale ? woman : man);

    /// <summary>
    /// Counts able women across the whole party rather than checking who, so a man still receives
    /// these boons whenever any woman qualifies.
    /// </summary>
    private static Boon IfAbleWomen(Boon[] boons)
        => (s, who, given) => { if (PartyQueries.AbleWomen(s) != 0) Grant(s, who, given, boons); };

    /// <summary>
    /// Runs the boons strictly in array order with the same who and given. Each draw comes from
    /// s.Random in turn, so reordering a list changes which draw each boon gets. The nested lists
    /// from IfWoman and IfAbleWomen come back through here with their arguments unchanged.
    /// </summary>
    private static void Grant(GameState s, int who, int given, Boon[] boons)
    {
        foreach (var b in boons) b(s, who, given);
    }

    /// <summary>
    /// Learns through given, the unresolved index, so a -1 from Help reaches Saints.Learn as -1.
    /// The saint argument is the number learned, e.g. entry 27 passes Damian, which is 30.
    /// </summary>
    private static Boon Teach(int saint) => (s, _, given) => Saints.Learn(s, given, saint);

    /// <summary>
    /// high replaces the upper bits and is not masked. Only a value with a zero low nibble, like
    /// 160, leaves the low four bits as they were.
    /// </summary>
    private static Boon SetCharm(int high)
        => (s, _, given) =>
        {
            // Does nothing for given -1. Unlike most boons, it targets Slot(given) rather than the
            // resolved who.
            if (given == -1) return;
            var c = s.Party.Slot(given);
            // Keeps the low nibble and ORs in high: BattleCharms 0x35 with SetCharm(160), which is
            // 0xA0, becomes 0xA5. FirewallForAll uses the same pattern with 160 + 16 = 176 (+
            // binds tighter than |) for every present member regardless of given, and also sets
            // CharmStrength to 90.
            c.BattleCharms = (byte)((c.BattleCharms & 0x0f) | high);
        };

    private static Boon AddCharm(int points)
        => (s, _, given) =>
        {
            // Like SetCharm, skips given -1 and targets Slot(given) rather than who.
            if (given == -1) return;
            var c = s.Party.Slot(given);
            // Adds to the whole byte, so a low nibble of 15 carries into the high bits: 0xAF + 1
            // becomes 0xB0. The byte cast wraps past 255.
            c.BattleCharms = (byte)(c.BattleCharms + points);
        };

    /// <summary>
    /// Sets the attribute to 9 through SetAttribute, not a timed raise, and only when it is below
    /// 9; higher values are left untouched.
    /// </summary>
    private static Boon RaiseToNine(Attribute a)
        => (s, who, _) => { if (MemberRules.Attribute(s, who, (int)a) < 9) MemberRules.SetAttribute(s, who, (int)a, 9); };

    /// <summary>
    /// Original is the entry's reference string and Boons the ordered effects Grant runs for it.
    /// </summary>
    public sealed record SaintHelp(string Original, Boon[] Boons)
    {
        /// <summary>
        /// Parses the hex digits after the first "0x" and subtracts 8096. "R039+0x1FD4" gives
        /// 0x1FD4 = 8148, so Offset is 52. Without "0x", IndexOf returns -1 and parsing starts at
        /// index 1, and Convert.ToInt32 throws FormatException if the characters there are not all
        /// hex digits.
        /// </summary>
        public int Offset => Convert.ToInt32(Original.Substring(Original.IndexOf("0x", StringComparison.Ordinal) + 2), 16) - 8096;

        /// <summary>
        /// Returns Original unchanged, so Coordinate and Original always hold the same string.
        /// </summary>
        public string Coordinate => Original;
    }

    /// <summary>
    /// who is the member the boon acts on, as resolved by Help. asGiven is the index Help received,
    /// where -1 makes SetCharm, AddCharm and the weapon-skill boons skip and makes IfWoman take its
    /// second list.
    /// </summary>
    public delegate void Boon(GameState s, int who, int asGiven);
}
