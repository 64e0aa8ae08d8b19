using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.Time;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Core.Rules;

/// <summary>
/// The daily update chain, which makes time pass and recovers the
/// party.
/// </summary>
public static class TimePassage
{
    /// <summary>
    /// Raised when a month begins.
    /// </summary>
    public static event Action<GameState, int>? MonthStarted;

    /// <summary>
    /// Raised when no member is present after recovery.
    /// </summary>
    public static event Action<GameState>? PartyPerished;

    /// <summary>
    /// Advances the game by <paramref name="hours"/>.
    /// </summary>
    public static void Advance(GameState state, int hours,
                               Action<int>? hourglass = null)
    {
        // Recovery sees the date before it moves, so the midnight test uses the starting hour.
        Recover(state, hours);

        // The hour-glass is delivered after recovery.
        if (hours > 2)
        {
            hourglass?.Invoke(hours);
        }

        // Each month crossed calls back with the date at that turn. Date is set first so the
        // monthly update reads the new month.
        state.Date = Calendar.AdvanceHours(
            state.Date, hours,
            (date, month) =>
            {
                state.Date = date;
                NewMonth(state, month);
            });

        // Expiry runs once, after the whole span, not once per month.
        EventExpiry.Run(state);
        // Recover has already reseeded, but the month updates and expiry may have drawn since.
        Reseed(state);
    }

    /// <summary>
    /// Whole days (262A:B164): the day column rises before the
    /// party recovers.
    /// </summary>
    public static void AdvanceDays(GameState state, int days)
    {
        // With one day or more, the hours are a multiple of 24, so recovery always runs the
        // overnight step.
        state.Date = state.Date with { Day = (short)(state.Date.Day + days) };
        Recover(state, (short)(days * 24));

        state.Date = Calendar.AdvanceDays(
            state.Date, 0,
            (date, month) =>
            {
                state.Date = date;
                NewMonth(state, month);
            });

        EventExpiry.Run(state);
        Reseed(state);
    }

    private static void NewMonth(GameState state, int month)
    {
        MonthlyUpdate.Run(state, month);
        MonthStarted?.Invoke(state, month);
    }

    /// <summary>The attributes capped after recovery, in
    /// order.</summary>
    private static readonly Attribute[] RecoveringAttributes =
    [
        Attribute.DivineFavor, Attribute.Strength, Attribute.Perception,
        Attribute.Agility, Attribute.Charisma,
    ];

    /// <summary>
    /// The party's recovery (27F7:246C, 576:0493): the leader is made
    /// someone who can act and the members recover in turn.
    /// </summary>
    public static void Recover(GameState state, int hours)
    {
        var party = state.Party;
        // The leadership repair runs before the roster is scanned.
        party.EnsureAbleLeader();
        // From hour 22, three hours count as crossing midnight.
        bool midnight = state.Date.Hour + hours >= 24;

        for (int i = 0; i < party.Members.Count; i++)
        {
            var m = party.Members[i];
            if (m.Status == 0)
            {
                continue;
            }
            if (m.Status == CharacterStatus.Dead)
            {
                // The dead are cleared without recovering.
                m.Status = CharacterStatus.Empty;
                continue;
            }

            RegainEndurance(m);
            if (midnight)
            {
                OvernightRecovery(state, m);
            }

            // Then capped to their maximums.
            foreach (var attribute in RecoveringAttributes)
            {
                // Capping follows the gains, so an overnight rise past a maximum is lost.
                m[attribute] = int.Min(m[attribute],
                    MemberRules.AttributeCap(state, i, (int)attribute));
            }
        }

        // This check follows the clearing of the dead, so members who died before this pass count
        // as gone.
        if (!party.Members.Any(m => m.IsPresent))
        {
            PartyPerished?.Invoke(state);
        }

        // An absent member's fortress event is freed.
        for (int i = 0; i < 5; i++)
        {
            // Only the first five slots are checked.
            if (!party.Slot(i).IsPresent)
            {
                int link = state.Events.Find(
                    (int)EventKind.HeroFortress, i, -1, -1,
                    -1, -1);
                if (link != -1)
                {
                    state.Events.Free(link);
                }
            }
        }

        Reseed(state);
    }

    /// <summary>258B:06CE. Regains to four below the maximum when
    /// more than four below; one point when below by three or four;
    /// nothing otherwise.</summary>
    private static void RegainEndurance(Character member)
    {
        // At maximum 30, endurance 20 becomes 26, endurance 27 becomes 28, and endurance 29 stays.
        int below = member.Maximum(Attribute.Endurance)
            - member[Attribute.Endurance];
        if (below > 4)
        {
            member[Attribute.Endurance] = member.Maximum(Attribute.Endurance) - 4;
        }
        else if (below is 3 or 4)
        {
            member[Attribute.Endurance]++;
        }
    }

    /// <summary>258B:071C. Four draws in fixed order: the clamped
    /// religion/(20..24) into the favor, a scaled strength draw
    /// gated by the battle-prowess query, then agility, perception
    /// and charisma.</summary>
    private static void OvernightRecovery(GameState state, Character member)
    {
        var random = state.Random;
        // Religion 60 over a divisor of 20 to 24 gives 2 or 3. The clamp keeps the gain between 1
        // and 5, so a member without religion still gains 1.
        member[Attribute.DivineFavor] +=
            int.Clamp(member[Skill.Religion] / (20 + random.Below(5)), 1, 5);

        // The gate is the party's best battle prowess, not this member's: the best weapon skill of
        // any able member. The draws run in fixed order so a seed gives the same results.
        int prowess = 0;
        for (int i = 0; i < state.Party.Members.Count; i++)
            if (state.Party.Members[i].IsAble)
                prowess = Math.Max(prowess, MemberRules.BestWeaponSkill(state, i));
        if (random.Scaled(150) <= prowess)
        {
            member[Attribute.Strength]++;
        }

        foreach (var attribute in new[]
        {
            Attribute.Agility, Attribute.Perception, Attribute.Charisma,
        })
        {
            if (random.Scaled(100) <= 10)
            {
                member[attribute]++;
            }
        }
    }

    /// <summary>262A:80D4. Reseeds from the clock when one is
    /// set.</summary>
    public static void Reseed(GameState state)
    {
        // With no clock set, the generator goes on from its current state.
        var clock = state.ClockSeed;
        if (clock is not null)
        {
            state.Random.Seed(clock());
        }
    }
}
