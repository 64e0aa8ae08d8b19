using Jalleren.Core.Characters;

namespace Jalleren.Core.Rules;

/// <summary>Skill and attribute records, encumbrance, and the time-bounded boosts.</summary>
public static class MemberRules
{
    /// <summary>
    /// Indexed by skill number. The first seven (0–6) are the weapon skills that the weapon lookups
    /// rely on.
    /// </summary>
    public static readonly string[] SkillNames =
    [
        "Edged Wpns",   "Impact Wpns",   "Flail Wpns",    "Polearm Wpns",  "Thrown Wpns",   "Bow Wpns",      "Missile Dvc",
        "Alchemy",      "Religion",      "Virtue",        "Speak Common", "Speak Latin",  "Read & Write",  "Healing",
        "Artifice",     "Stealth",       "Streetwise",    "Riding",        "Woodwise",
    ];

    const int UndefinedRecordSkill = 0;

    /// <summary>A member's skill, read from the overrun records for indices outside the party.</summary>
    public static int Skill(GameState s, int who, int skill)
    {
        int resolved = s.Party.Resolve(who);
        if (RecordOverrun.Outside(resolved)) return RecordOverrun.Skill(s, resolved, skill);
        return s.Party.Slot(who).Skills[skill];
    }
    public static void SetSkill(GameState s, int who, int skill, int value) => s.Party.Slot(who).Skills[skill] = Math.Clamp(value, 0, 99);

    /// <summary>Raise or lower a recorded ability by an amount; a whole party is adjusted in turn.</summary>
    public static void AddSkill(GameState s, int who, int skill, int change)
    {
        // A zero change is skipped, so it produces no report.
        if (change == 0) return;
        who = s.Party.Resolve(who);
        // After resolving, -2 stands for the whole party.
        if (who == -2)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
                if (s.Party.PresentMember(i) is not null) ChangeSkill(s, i, skill, change);
            return;
        }
        if (s.Party.PresentMember(who) is not null) { ChangeSkill(s, who, skill, change); return; }
        // Indices outside the party are adjusted through the overrun records unless that man is
        // unconscious.
        if (RecordOverrun.Outside(who) && (CharacterStatus)RecordOverrun.Status(s, who) != CharacterStatus.Unconscious)
        {
            int value = RecordOverrun.Skill(s, who, skill), raised = Math.Clamp(value + change, 0, 99);
            RecordOverrun.SetSkill(s, who, skill, raised);
            if (s.ReportSkillChanges) s.Messages.Report(who, $"{SkillNames[skill]} changed from {value} to {raised}", change > 0);
        }
    }

    /// <summary>
    /// Clamped to 0–99, and the report shows the stored value. For example, 95 + 10 is reported as
    /// "95 to 99".
    /// </summary>
    static void ChangeSkill(GameState s, int member, int skill, int change)
    {
        Character c = s.Party.Members[member];
        int value = c.Skills[skill];
        c.Skills[skill] = Math.Clamp(value + change, 0, 99);
        if (s.ReportSkillChanges)
            s.Messages.Report(member, $"{SkillNames[skill]} changed from {value} to {c.Skills[skill]}", change > 0);
    }

    /// <summary>
    /// The highest of the seven weapon skills; its value and index are kept in the party's last
    /// query result.
    /// </summary>
    public static int BestWeaponSkill(GameState s, int who)
    {
        // Strict comparison keeps the lowest weapon skill on a tie; the value is stored as a byte.
        Character c = s.Party.Slot(who);
        PartyQueryResult slot = s.Party.Last;
        slot.Value = UndefinedRecordSkill;
        for (int n = 0; n < 7; n++)
        {
            if (c.Skills[n] > slot.Value) { slot.Value = (byte)c.Skills[n]; slot.Skill = n; }
            else if (!s.Behaviour.FixBestWeaponSkillNumber) slot.Skill = n;
        }
        if (s.Behaviour.FixBestWeaponSkillNumber && slot.Value == 0) { slot.Skill = UndefinedRecordSkill; return 0; }
        return slot.Value;
    }

    /// <summary>A member's current attribute.</summary>
    public static int Attribute(GameState s, int who, int attribute) => s.Party.Slot(who).Attributes[attribute];

    /// <summary>A member's attribute maximum.</summary>
    public static int AttributeMaximum(GameState s, int who, int attribute) => s.Party.Slot(who).AttributeMaximums[attribute];

    /// <summary>The attribute's cap: its maximum plus any active boost amount recorded for it.</summary>
    public static int AttributeCap(GameState s, int member, int attribute) =>
        s.Events.AttributeBoost(member, attribute) + s.Party.Slot(member).AttributeMaximums[attribute];

    /// <summary>
    /// Set a core attribute of one man, or of each present member of a whole party, within 0–99 and
    /// the attribute's cap.
    /// </summary>
    public static void SetAttribute(GameState s, int who, int attribute, int value)
    {
        // A single man is set even when not present; for -2 only present members are. The value is
        // clamped to 0–99 before the cap.
        foreach (int member in Targets(s, who, presentOnly: false))
            s.Party.Members[member].Attributes[attribute] = Math.Min(Math.Clamp(value, 0, 99), AttributeCap(s, member, attribute));
    }

    /// <summary>
    /// Change a core attribute by an amount; a whole-party target changes each present member. In both the
    /// 1–99 range and the attribute's cap are honoured.
    /// </summary>
    public static void AddAttribute(GameState s, int who, int attribute, int change)
    {
        foreach (int member in Targets(s, who, presentOnly: true))
        {
            Character model = s.Party.Members[member];
            // The floor here is 1, not the 0 of SetAttribute. A current value above the cap is
            // pulled down to it even by a negative change.
            int raised = Math.Clamp(model.Attributes[attribute] + change, 1, 99);
            model.Attributes[attribute] = Math.Min(raised, AttributeCap(s, member, attribute));
        }
    }

    /// <summary>
    /// Set one man's attribute maximum. This does not raise the current attribute to match it.
    /// </summary>
    public static void SetAttributeMaximum(GameState s, int who, int attribute, int value)
    {
        s.Party.Slot(who).AttributeMaximums[attribute] = s.Behaviour.FixSetAttributeMaximumLimit ? Math.Clamp(value, 0, 99) : unchecked((sbyte)value);
    }

    /// <summary>
    /// Change a core attribute's maximum by an amount; a whole-party target changes each present member.
    /// Both keep the 1–99 range.
    /// </summary>
    public static void AddAttributeMaximum(GameState s, int who, int attribute, int change)
    {
        foreach (int member in Targets(s, who, presentOnly: true))
        {
            int[] maximum = s.Party.Members[member].AttributeMaximums;
            // The current attribute is left as it is even if it now exceeds the new maximum.
            maximum[attribute] = Math.Clamp(maximum[attribute] + change, 1, 99);
        }
    }

    /// <summary>
    /// Restore an attribute by a percentage of one man's remaining gap to his maximum, or of each
    /// present member of a whole party, keeping the 1–99 range.
    /// </summary>
    public static void HealAttribute(GameState s, int who, int attribute, int percent)
    {
        foreach (int member in Targets(s, who, presentOnly: false))
        {
            Character modelCharacter = s.Party.Members[member];
            int current = modelCharacter.Attributes[attribute];
            // With current 20, maximum 60 and 50 percent the result is 40. A current value above
            // its maximum is lowered by the same rule.
            modelCharacter.Attributes[attribute] = Math.Clamp(current + ((modelCharacter.AttributeMaximums[attribute] - current) * percent / 100), 1, 99);
        }
    }

    /// <summary>The member indices an "everyone / one man" operation reaches, with the whole party walked in turn.</summary>
    static IEnumerable<int> Targets(GameState s, int who, bool presentOnly)
    {
        // A single index must lie within the member list, and must be present when presentOnly is
        // set.
        who = s.Party.Resolve(who);
        if (who == -2) { for (int i = 0; i < s.Party.Members.Count; i++) if (s.Party.PresentMember(i) is not null) yield return i; }
        else if (who >= 0 && who < s.Party.Members.Count && (!presentOnly || s.Party.PresentMember(who) is not null)) yield return who;
    }

    /// <summary>One man's burden.</summary>
    public static int Encumbrance(GameState s, int who) => s.Party.Slot(who).Encumbrance;
    public static void SetEncumbrance(GameState s, int who, int value) => s.Party.Slot(who).Encumbrance = (sbyte)Math.Max(value, 0);
    public static void AddEncumbrance(GameState s, int who, int change)
    {
        Character c = s.Party.Slot(who);
        // The sum is taken in signed-byte range; a negative result is stored as 0.
        sbyte sum = unchecked((sbyte)(c.Encumbrance + (sbyte)change));
        c.Encumbrance = sum < 0 ? (byte)0 : unchecked((byte)sum);
    }

    /// <summary>One man's burden sorted into bands: 0 unencumbered, 1 overloaded, 2 overburdened, 3 immobile.</summary>
    public static int EncumbranceBand(GameState s, int who)
    {
        Character c = s.Party.Slot(who);
        // Strength 20 and Endurance 20 give a burden of 40. A bearing up to 20 is band 0, up to 40
        // band 1, up to 60 band 2, beyond that band 3.
        ushort burden = (ushort)(c[Characters.Attribute.Strength] + c[Characters.Attribute.Endurance]);
        ushort bearing = (ushort)unchecked((sbyte)c.Encumbrance);     // carried amount; can read negative
        if (burden / 2 >= bearing) return 0;
        if (bearing <= burden) return 1;
        return bearing > (ushort)(burden * 3) / 2 ? 3 : 2;
    }

    /// <summary>One man's agility for moving about the city: two thirds when overloaded, a third when overburdened, 1 when immobile.</summary>
    public static int EffectiveAgility(GameState s, int member)
    {
        int agility = s.Party.Slot(member)[Characters.Attribute.Agility];
        // Agility 30 reads 30, 20, 10 or 1 by band.
        return EncumbranceBand(s, member) switch { 0 => agility, 1 => agility * 2 / 3, 2 => agility / 3, _ => 1 };
    }

    /// <summary>Raise an attribute temporarily, less what it already stands over its maximum; recorded to be taken back.</summary>
    public static void RaiseAttributeTemporarily(GameState s, int who, int attribute, int points, int hours)
    {
        who = s.Party.Resolve(who);
        if (who == -2 && s.Behaviour.FixWholePartyBoosts)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
                if (s.Party.PresentMember(i) is not null) RaiseAttributeTemporarily(s, i, attribute, points, hours);
            return;
        }
        if (who == -2)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
            {
                if (s.Party.PresentMember(i) is null) continue;
                int over = Attribute(s, i, attribute) - AttributeMaximum(s, i, attribute);
                if (over > 0 && points < over) return;
                if (over > 0) points -= over;
                RecordBoost(s, i, 72, attribute, points, hours);
                AddAttribute(s, i, attribute, points);
            }
            return;
        }
        // Points are first spent on what already stands over the maximum. At 25 of 20, a boost of
        // 8 adds and records 3, and a boost of 4 does nothing.
        int excess = Attribute(s, who, attribute) - AttributeMaximum(s, who, attribute);
        if (excess > 0 && points < excess) return;
        if (excess > 0) points -= excess;
        RecordBoost(s, who, 72, attribute, points, hours);
        AddAttribute(s, who, attribute, points);
    }

    /// <summary>
    /// Raise a skill temporarily, never past 99; recorded to be taken back. Changes are reported per
    /// the saintly-changes setting.
    /// </summary>
    public static void RaiseSkillTemporarily(GameState s, int who, int skill, int points, int hours)
    {
        // Reporting follows the saintly setting only for this call and is switched on again
        // afterwards, whatever it was before.
        s.ReportSkillChanges = s.ShowSaintlyChanges;
        who = s.Party.Resolve(who);
        if (who == -2 && s.Behaviour.FixWholePartyBoosts)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
                if (s.Party.PresentMember(i) is not null) RaiseSkillTemporarily(s, i, skill, points, hours);
        }
        else if (who == -2)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
                if (s.Party.PresentMember(i) is not null)
                {
                    points = Math.Min(points, 99);
                    AddSkill(s, -2, skill, points);
                    RecordBoost(s, -2, 73, skill, points, hours);
                }
        }
        else
        {
            // At skill 95 a boost of 10 adds and records only 4.
            points = Math.Min(points, 99 - Skill(s, who, skill));   // never past the top of the range
            AddSkill(s, who, skill, points);
            RecordBoost(s, who, 73, skill, points, hours);
        }
        s.ReportSkillChanges = true;
    }

    /// <summary>Records a potion bonus; for a whole party, once per present member.</summary>
    public static void RecordPotionBonus(GameState s, int who, int type, int value, int hours)
    {
        who = s.Party.Resolve(who);
        // For a whole party every record is made with owner -2, once per present member.
        int times = who == -2 ? s.Party.Present.Count() : 1;
        for (int n = 0; n < times; n++) RecordBoost(s, who, 74, type, value, hours);
    }

    /// <summary>Records a boost to be taken back: owner, place, kind, subject and points, lasting about the given hours.</summary>
    static void RecordBoost(GameState s, int owner, int kind, int type, int points, int hours) =>
        s.Events.Create(owner, s.CurrentLocation, 99, kind, type, points, 6, s.Random.Below(3) + hours - 5, 1, 0);

    /// <summary>
    /// Boosts the skills named by the equipped weapon's and missile weapon's flags, each for a day.
    /// </summary>
    public static void BoostEquippedWeaponSkills(GameState s, int who, int points)
    {
        int main = Inventory.Equipped(s, who, EquipmentSlot.Weapon);
        if (main != -1)
        {
            uint flags = s.Item(main).Flags;
            // Weapon flag bits 0–3 map to skills 0, 1, 3 and 2, so bit 2 is Polearm and bit 3 is
            // Flail.
            int[] skills = [0, 1, 3, 2];
            for (int flag = 0; flag < 4; flag++) if ((flags & (1 << flag)) != 0) RaiseSkillTemporarily(s, who, skills[flag], points, 24);
        }
        int offHand = Inventory.Equipped(s, who, EquipmentSlot.MissileWeapon);
        if (offHand != -1)
        {
            uint flags = s.Item(offHand).Flags;
            // Missile flag bits 4 and 5 and bit 27 give skills 4, 5 and 6.
            if ((flags & 0x10u) != 0) RaiseSkillTemporarily(s, who, 4, points, 24);
            if ((flags & 0x20u) != 0) RaiseSkillTemporarily(s, who, 5, points, 24);
            if ((flags & 0x08000000u) != 0) RaiseSkillTemporarily(s, who, 6, points, 24);
        }
    }

    /// <summary>
    /// Drains attribute 1 and then attribute 0 of one man, or of each present member of a whole
    /// party, by a random amount scaled by the multiplier, at least the given floors and at most the
    /// maximums; the second loss is at least the first.
    /// </summary>
    public static void Injure(GameState s, int who, int minStrength, int minEndurance, int multiplier)
    {
        if (who == -2)
        {
            for (int i = 0; i < s.Party.Members.Count; i++)
                if (s.Party.PresentMember(i) is not null) InjureOne(s, i, minStrength, minEndurance, multiplier);
            return;
        }
        InjureOne(s, s.Party.Resolve(who), minStrength, minEndurance, multiplier);
    }

    static void InjureOne(GameState s, int who, int minStrength, int minEndurance, int multiplier)
    {
        // With multiplier 20 and attribute 1 at 40, the roll gives -1..19 before the floor and
        // maximum apply.
        int drain = s.Random.Below((multiplier * Attribute(s, who, 1) / 40) + 1) - 1;
        drain = Math.Min(Math.Max(drain, minStrength), AttributeMaximum(s, who, 1));
        AddAttribute(s, who, 1, -drain);
        int sap = s.Random.Below((multiplier * Attribute(s, who, 0) / 20) + 1) - 1;
        // Attribute 0 is read after attribute 1 has been drained, and its loss is raised to at
        // least the first loss.
        sap = Math.Min(Math.Max(Math.Max(sap, drain), minEndurance), AttributeMaximum(s, who, 0));
        AddAttribute(s, who, 0, -sap);
    }
}
