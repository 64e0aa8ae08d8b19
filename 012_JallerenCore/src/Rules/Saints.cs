/*
 * Answers the saint questions the prayer code relies on. Knows checks one member, or any present
 * member when who is -2. Learn sets the saint's bit in party memory, and Chance gives the
 * acceptance chance for a given stake. ChanceLow and ChanceHigh evaluate that chance at the
 * saint's minimum favor and at the largest favor the member can stake.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Items;
using Jalleren.Core.World;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>Saint knowledge and acceptance chance.</summary>
public static class Saints
{
    /// <summary>
    /// From 263E:D0F4, which ORs the saint bit of every present member.
    /// </summary>
    public static bool Knows(GameState s, int who, int saint) =>
        who == -2
            ? s.Party.Members.Any(m => m.IsPresent && m.Saints.Contains(saint))
            : s.Party.Slot(who).Saints.Contains(saint);

    /// <summary>263E:D1FE.</summary>
    public static void Learn(GameState s, int who, int saint)
    {
        if (who == -1 && s.Behaviour.FixSaintLearnedByLeader)
        {
            who = s.Party.LeaderIndex;
        }

        // Eight saints share a byte, highest bit first: saint 10 lands in byte 1 under mask 0x20.
        int offset = Party.SaintByteOffset(who, saint >> 3);
        s.Party.SetMemoryByte(offset,
                              s.Party.MemoryByte(offset) | (0x80 >> (saint & 7)));
    }

    /// <summary>
    /// The acceptance chance, 263E:CE5B.
    /// </summary>
    public static int Chance(GameState s, int who, int saint, int favor)
    {
        var info = SaintTable.Of(saint);
        // Saint 2 accepts nobody while the party has no able women.
        if (saint == 2 && PartyQueries.AbleWomen(s) == 0)
        {
            return 0;
        }

        int virtue = s.Party.Slot(who)[Skill.Virtue];
        if (info.MinVirtue > virtue || info.MinFavor > favor)
        {
            return 0;
        }

        // Example: virtue 50 against a minimum of 30, minimum favor 4, base 10 and a stake of 6
        // gives 10 - 4 + 10 + 6 = 22.
        return (virtue - info.MinVirtue) / 2 - info.MinFavor
            + info.BaseChance + favor;
    }

    /// <summary>Minimum-favor chance, 263E:CE9E.</summary>
    public static int ChanceLow(GameState s, int who, int saint)
    {
        int favor = SaintTable.Of(saint).MinFavor;
        return s.Party.Slot(who)[Attribute.DivineFavor] >= favor
            ? Chance(s, who, saint, favor)
            : 0;
    }

    /// <summary>Maximum-favor chance, 263E:CEAC.</summary>
    public static int ChanceHigh(GameState s, int who, int saint)
    {
        // Chance still returns zero when the member's favor is below the saint's minimum.
        int favor = int.Min(SaintTable.Of(saint).MaxFavor,
                            s.Party.Slot(who)[Attribute.DivineFavor]);
        return Chance(s, who, saint, favor);
    }
}
