using System;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.World;

namespace Jalleren.Core.Rules;

/// <summary>Party min/max/average queries and scalar party stats.</summary>
public static class PartyQueries
{
    /// <summary>
    /// Able and Present differ: wounded or passed-out members are present but not able.
    /// </summary>
    private static IEnumerable<(int Index, Character Member)> Able(GameState s) =>
        s.Party.Members.Select((m, i) => (Index: i, Member: m)).Where(x => x.Member.Status == CharacterStatus.Able);

    private static IEnumerable<(int Index, Character Member)> Present(GameState s) =>
        s.Party.Members.Select((m, i) => (Index: i, Member: m)).Where(x => x.Member.IsPresent);

    // Skill queries (10096:1425..15B7). These look only at Able members.

    /// <summary>MinSkill (skill): lowest skill among able members
    /// (10096:1425).</summary>
    public static int MinSkill(GameState s, int skill) =>
        Lowest(s, Able(s), m => m.Skills[skill]);

    /// <summary>MinSkill (a, b): lowest a-or-b among able members
    /// (10096:13BD).</summary>
    public static int MinSkill(GameState s, int a, int b)
    {
        // Party.Last is shared: every query overwrites it, and callers read the member, skill or
        // attribute chosen from it. If no member qualifies, the result is 199 and Member is left
        // unchanged.
        var result = s.Party.Last;
        result.Value = 199;
        // For each member, a is tried before b. Strict less-than keeps the first member and skill
        // on ties.
        foreach (var (index, member) in Able(s))
            foreach (var skill in new[] { a, b })
                if (result.Value > member.Skills[skill])
                {
                    result.Value = (byte)member.Skills[skill];
                    result.Member = index;
                }
        return result.Value;
    }

    /// <summary>MinSkill (a, b): lowest a+b among able members
    /// (10096:137F).</summary>
    public static int MinSkillSum(GameState s, int a, int b) =>
        Lowest(s, Able(s), m => m.Skills[b] + m.Skills[a]);

    /// <summary>MaxSkill (skill): highest skill among able members
    /// (10096:1527).</summary>
    public static int MaxSkill(GameState s, int skill) =>
        Highest(s, Able(s), m => m.Skills[skill]);

    /// <summary>MaxSkill(Women): highest skill among able female members.</summary>
    public static int MaxSkillOfWomen(GameState s, int skill) =>
        Highest(s, Able(s).Where(x => x.Member.IsFemale), m => m.Skills[skill]);

    /// <summary>MaxSkill (a, b): highest a-or-b among able members
    /// (10096:143F).</summary>
    public static int MaxSkill(GameState s, int a, int b)
    {
        var result = s.Party.Last;
        // If no member qualifies, the result is 0 and Member is left unchanged.
        result.Value = 0;
        foreach (var (index, member) in Able(s))
            foreach (var skill in new[] { a, b })
                if (result.Value < member.Skills[skill])
                {
                    result.Value = (byte)member.Skills[skill];
                    result.Member = index;
                }
        return result.Value;
    }

    /// <summary>MaxSkill (a, b): highest a+b among able members
    /// (10096:14BB).</summary>
    public static int MaxSkillSum(GameState s, int a, int b) =>
        Highest(s, Able(s), m => m.Skills[a] + m.Skills[b]);

    /// <summary>AverageSkill: truncating mean of able members
    /// (10096:1221).</summary>
    public static int AverageSkill(GameState s, int skill) =>
        s.Party.Last.Value = (byte)Average(Able(s).Select(x => x.Member.Skills[skill]));

    /// <summary>Helper: BestHandWeaponSkill (10096:1113). Returns the
    /// highest of skills 0..3 among present members.</summary>
    public static int BestHandWeaponSkill(GameState s) => BestOfSkills(s, 0, 4);

    /// <summary>Helper: BestMissileSkill (10096:113E). Returns the
    /// highest of skills 4..6 among present members.</summary>
    public static int BestMissileSkill(GameState s) => BestOfSkills(s, 4, 7);

    /// <summary>
    /// The skill range is half-open: from..to-1. It covers present members, not just able ones, and
    /// also records which skill won.
    /// </summary>
    private static int BestOfSkills(GameState s, int from, int to)
    {
        var result = s.Party.Last;
        result.Value = 0;
        foreach (var (index, member) in Present(s))
            for (var skill = from; skill < to; skill++)
                if (member.Skills[skill] > result.Value)
                {
                    result.Value = (byte)member.Skills[skill];
                    result.Skill = skill;
                    result.Member = index;
                }
        return result.Value;
    }

    // Attribute queries (10096:15D0..17CD): able or present members.
    // Ties keep the first.

    /// <summary>MinAttribute: lowest attribute among able members
    /// (10096:15D0).</summary>
    public static int MinAttribute(GameState s, int attribute) =>
        LowestAttribute(s, Able(s), m => m.Attributes[attribute]);

    /// <summary>MinAttribute (a, b): lowest a+b, the fix sums the
    /// attribute values, the original reads attribute a twice
    /// (ref 10096:16DC).</summary>
    public static int MinAttributeSum(GameState s, int a, int b)
    {
        var result = s.Party.Last;
        result.Value = 199;
        foreach (var (index, member) in Able(s))
            if (member.Attributes[a] + member.Attributes[b] < result.Value)
            {
                // Stored as a byte, so a value over 255 wraps: 270 is kept as 14.
                result.Value = (byte)(s.Behaviour.FixAttributeSums
                    ? member.Attributes[a] + member.Attributes[b]
                    : member.Attributes[a] * 2);
                result.AttributeMember = index;
                result.Member = index;
            }
        return result.Value;
    }

    /// <summary>MaxAttribute: highest attribute among able members
    /// (10096:17CD).</summary>
    public static int MaxAttribute(GameState s, int attribute) =>
        HighestAttribute(s, Able(s), m => m.Attributes[attribute]);

    /// <summary>MaxAttribute@Skill=1: highest skill 1 among able members,
    /// kept as the attribute result.</summary>
    public static int MaxAttributeAtSkillOne(GameState s) =>
        HighestAttribute(s, Able(s), m => m.Skills[1]);

    /// <summary>MaxAttribute (sex=1): highest attribute among present
    /// female members.</summary>
    public static int MaxAttributeOfWomen(GameState s, int attribute) =>
        HighestAttribute(s, Present(s).Where(x => x.Member.IsFemale),
            m => m.Attributes[attribute]);

    /// <summary>MaxAttribute (a, b): highest a+b among present members,
    /// fix-guarded sum.</summary>
    public static int MaxAttributeSum(GameState s, int a, int b)
    {
        var result = s.Party.Last;
        result.Value = 0;
        foreach (var (index, member) in Present(s))
            if (member.Attributes[a] + member.Attributes[b] > result.Value)
            {
                result.Value = (byte)(s.Behaviour.FixAttributeSums
                    ? member.Attributes[a] + member.Attributes[b]
                    : member.Attributes[a] * 2);
                result.Member = index;
            }
        return result.Value;
    }

    /// <summary>AverageAttribute: truncating mean of present members.</summary>
    public static int AverageAttribute(GameState s, int attribute) =>
        s.Party.Last.AttributeValue =
            (byte)Average(Present(s).Select(x => x.Member.Attributes[attribute]));

    /// <summary>ExtremesOfAttributePlusSkill helper: max attribute+skill
    /// among present members (10096:1890).</summary>
    public static int MaxAttributePlusSkill(GameState s, int attribute, int skill) =>
        Highest(s, Present(s), m => m.Skills[skill] + m.Attributes[attribute]);

    // Effective agility queries over able members.

    /// <summary>AverageEffectiveAgility: truncating mean of the able
    /// members' effective agility.</summary>
    public static int AverageEffectiveAgility(GameState s) =>
        s.Party.Last.Value = (byte)Average(Able(s).Select(x => MemberRules.EffectiveAgility(s, x.Index)));

    /// <summary>MinEffectiveAgility: least able-member effective
    /// agility.</summary>
    public static int MinEffectiveAgility(GameState s) =>
        Lowest(s, Able(s), (i, _) => MemberRules.EffectiveAgility(s, i));

    /// <summary>MaxEffectiveAgility: greatest able-member effective
    /// agility.</summary>
    public static int MaxEffectiveAgility(GameState s) =>
        Highest(s, Able(s), (i, _) => MemberRules.EffectiveAgility(s, i));

    /// <summary>MaxMounted: greatest able-member effective agility
    /// + best horse quality in inventory.</summary>
    public static int MaxMountedAgility(GameState s) =>
        Highest(s, Able(s), (i, _) =>
            MemberRules.EffectiveAgility(s, i) + Inventory.BestQualityWithFlags(s, i, 0x2000));

    /// <summary>MinMounted: least able-member effective agility
    /// + best horse quality in inventory.</summary>
    public static int MinMountedAgility(GameState s) =>
        Lowest(s, Able(s), (i, _) =>
            MemberRules.EffectiveAgility(s, i) + Inventory.BestQualityWithFlags(s, i, 0x2000));

    /// <summary>Count of able female members.</summary>
    public static int AbleWomen(GameState s) =>
        Able(s).Count(x => x.Member.IsFemale);

    /// <summary>Count of present members.</summary>
    public static int PresentCount(GameState s) => Present(s).Count();

    /// <summary>AllWell: no member is wounded or passed out.</summary>
    public static bool AllWell(GameState s) =>
        !s.Party.Members.Any(m => m.Status is CharacterStatus.Unconscious);

    /// <summary>Party value: 4 fame, 5 every present member able and with
    /// a horse, 6 philosopher's stone count, else 0.</summary>
    public static int Get(GameState s, int what) => what switch
    {
        4 => s.Party.Fame,
        5 => Present(s).All(x => x.Member.Status == CharacterStatus.Able &&
                                  Inventory.CountWithFlags(s, x.Index, 0x2000) != 0) ? 1 : 0,
        6 => s.Party.PhilosophersStone,
        _ => 0,
    };

    /// <summary>what=4: set fame.</summary>
    public static void Set(GameState s, int what, int value)
    {
        if (what == 4)
            s.Party.Fame = (short)value;
    }

    /// <summary>Runs the lore-level query, discarding its result.</summary>
    public static void CardRunQuery(GameState s) => LoreLevel(s);

    /// <summary>The sum of the present members' best weapon skills over
    /// their count, plus the best missile skill and the average skills 9
    /// and 7, divided by 37, plus a head-count bonus (1:-2, 2:-1, 5:+1),
    /// clamped to 1..10.</summary>
    public static int LoreLevel(GameState s)
    {
        // A present member's best weapon skill comes from MemberRules, not from the first-slot
        // skills alone.
        int skillSum = 0, num = 0;
        foreach (var (index, _) in Present(s))
        {
            skillSum += MemberRules.BestWeaponSkill(s, index);
            num++;
        }

        // An empty party is treated as one member, which avoids division by zero and gives the -2
        // head-count bonus.
        if (num == 0)
            num = 1;
        // Example: weapon skills 40, 50 and 60 give 50; with missile 45, average 9 at 30 and
        // average 7 at 23, 148/37 = 4. Three members add nothing, so the result is 4. Operands run
        // left to right, so AverageSkill(s, 7) writes Party.Last last.
        var x = (BestMissileSkill(s) + skillSum / num +
                 AverageSkill(s, 9) + AverageSkill(s, 7)) / 37;
        // Three or four members add nothing.
        var bonus = num switch { 1 => -2, 2 => -1, 5 => 1, _ => 0 };
        return Math.Clamp(x + bonus, 1, 10);
    }

    // Generic queries over an enumerated member set (ref 10096:15D0..17CD;
    // strict less/greater keeps the first member on ties).

    private static int Lowest(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<Character, int> value) => Lowest(s, members, (_, m) => value(m));

    private static int Lowest(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<int, Character, int> value)
    {
        // The starting values of 199 and 0 are the results when the set is empty.
        var result = s.Party.Last;
        result.Value = 199;
        foreach (var (index, member) in members)
        {
            var v = value(index, member);
            if (v < result.Value)
            {
                // The comparison uses the full value, but only its low byte is kept.
                result.Value = (byte)v;
                result.Member = index;
            }
        }
        return result.Value;
    }

    private static int Highest(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<Character, int> value) => Highest(s, members, (_, m) => value(m));

    private static int Highest(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<int, Character, int> value)
    {
        var result = s.Party.Last;
        result.Value = 0;
        foreach (var (index, member) in members)
        {
            var v = value(index, member);
            if (v > result.Value)
            {
                result.Value = (byte)v;
                result.Member = index;
            }
        }
        return result.Value;
    }

    private static int LowestAttribute(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<Character, int> value)
    {
        var result = s.Party.Last;
        // These use AttributeValue and AttributeMember, leaving Value untouched, so skill and
        // attribute results can be read side by side.
        result.AttributeValue = 199;
        foreach (var (index, member) in members)
            if (value(member) < result.AttributeValue)
            {
                result.AttributeValue = (byte)value(member);
                result.AttributeMember = index;
                result.Member = index;
            }
        return result.AttributeValue;
    }

    private static int HighestAttribute(GameState s, IEnumerable<(int Index, Character Member)> members,
        Func<Character, int> value)
    {
        var result = s.Party.Last;
        result.AttributeValue = 0;
        foreach (var (index, member) in members)
            if (value(member) > result.AttributeValue)
            {
                result.AttributeValue = (byte)value(member);
                result.AttributeMember = index;
                result.Member = index;
            }
        return result.AttributeValue;
    }

    /// <summary>
    /// Integer division truncates: 10 and 11 average to 10. An empty set gives 0.
    /// </summary>
    private static int Average(IEnumerable<int> values)
    {
        var list = values.ToList();
        return list.Sum() / Math.Max(list.Count, 1);
    }
}
