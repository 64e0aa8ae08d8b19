using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Rules;

/// <summary>
/// Practice after a fight, and what a fight is worth in fame.
///
/// The whole party may practise a skill, each member with its own chance, or a single member may. A fight
/// pays fame by the size of the foe: less on Basic, more on Expert.
/// </summary>
public static class Practice
{
    // The party query that holds the fame.
    private const int Fame = 4;

    /// <summary>
    /// Rolls whether a skill at <paramref name="value"/> improves. It does when |100 − value| is at least a
    /// roll under 100. The result is then <paramref name="low"/> plus a roll under
    /// <paramref name="high"/> − low. Otherwise it is <paramref name="low"/>.
    /// </summary>
    public static int ImproveRoll(GameState state, int value, int low, int high) {
        // Skills near either end improve most easily. A value of 90 improves only when the roll
        // under 100 is 10 or less. Example: low 3 and high 8 give 3 plus a roll under 5.
        return Math.Abs(100 - value) >= state.Random.Below(100)
            ? low + state.Random.Below(high - low)
            : low;
    }

    /// <summary>
    /// The party, or one member, practises a skill. With the whole party each able member gets its own
    /// chance. Mode 1 raises the chance threefold.
    /// </summary>
    public static void PracticeSkill(GameState state, int who, int skill, int mode, int percent, int level) {
        // After Resolve, -2 stands for the whole party.
        who = state.Party.Resolve(who);
        int chance;
        if (who == -2) {
            // In both branches mode 1 triples the rate. For the party, percent 40 gives 60 or 20,
            // and integer division truncates, so percent 5 gives 7 or 2.
            chance = mode == 1 ? percent * 15 / 10 : percent * 5 / 10;
            for (int slot = 0; slot < state.Party.Members.Count; slot++) {
                if (state.Party.Members[slot].Status == CharacterStatus.Able && state.Random.Below(100) <= chance) {
                    MemberRules.AddSkill(state, slot, skill, Gain(state, slot, skill, level));
                }
            }
        } else {
            int picked = state.Random.Below(100);
            // A lone member's chance is 2.2 times the party's: percent 40 gives 132 or 44. Any
            // chance of 99 or more always passes.
            chance = mode == 1 ? percent * 33 / 10 : percent * 11 / 10;
            if (chance >= picked) {
                MemberRules.AddSkill(state, who, skill, Gain(state, who, skill, level));
            }
        }
    }

    private static int Gain(GameState state, int member, int skill, int level) {
        // Level 2 gives a low of 3 and a high of 8; the gain is then held to 1–99.
        return Math.Clamp(
            ImproveRoll(state, MemberRules.Skill(state, member, skill), level + 1, (level + 2) * 2),
            1,
            99);
    }

    /// <summary>
    /// Pay for winning, added to the party's fame.
    ///
    /// The reward by size is 0, 3, 10, 25 and 64, and 200 for anything bigger. On Basic it is two thirds,
    /// on Expert one and a half times as much.
    /// </summary>
    public static int GiveReward(GameState state, int size) {
        int[] bases = new[] { 0, 3, 10, 25, 64 };
        // Negative or out-of-range sizes pay 200. Size 3 pays 25, 16 on Basic and 37 on Expert.
        int fame = size >= 0 && size < bases.Length ? bases[size] : 200;
        fame = state.Difficulty switch {
            Difficulty.Basic => fame * 2 / 3,
            Difficulty.Expert => fame * 3 / 2,
            _ => fame,
        };

        fame = PartyQueries.Get(state, Fame) + fame;
        PartyQueries.Set(state, Fame, fame);
        // The full sum is stored; only the returned value is cut to a short.
        return (short)fame;
    }

    /// <summary>
    /// What the party is charged in fame: by size 1, 2, 4 or 15, multiplied by the fame's rank above 200.
    /// With FixFameCost the charge is taken from the fame; without it the fame is taken from the charge.
    /// </summary>
    public static int ChargeFame(GameState state, int size) {
        int charge = size switch {
            1 => 1,
            2 => 2,
            3 => 4,
            4 => 15,
            _ => 0,
        };
        // The multiplier is the fame divided by 200, at least 1: fame 650 with size 4 gives 15 × 3
        // = 45.
        charge *= Math.Max(1, PartyQueries.Get(state, Fame) / 200);
        // With FixFameCost, fame 650 and a charge of 45 leave 605.
        charge = state.Behaviour.FixFameCost
            ? PartyQueries.Get(state, Fame) - charge
            : charge - PartyQueries.Get(state, Fame);
        PartyQueries.Set(state, Fame, charge);
        return (short)charge;
    }
}
