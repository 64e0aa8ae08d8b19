using Jalleren.Core.Events;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;

namespace Jalleren.Core.Rules;

/// <summary>
/// The city's political tug of war between its west and east sides. Each
/// civic group is a bit held by the west (-1), the east (1) or neither (0);
/// the strength totals, the daily round and the outcome of the conflict all
/// turn on the split.
/// </summary>
public static class CityPolitics
{
    public const int Group = 2;
    /// <summary>
    /// Only these eleven groups count toward strength. Their order makes no difference to the sums.
    /// </summary>
    private static readonly int[] StrengthBits = [1, 2, 4, 8, 16, 32, 128, 64, 512, 1024, 4096];
    /// <summary>
    /// -32768 is the top bit of a 16-bit value, which makes fifteen groups in all.
    /// </summary>
    private static readonly int[] AllBits = [1, 2, 4, 8, 16, 32, 128, 64, 512, 1024, 2048, 4096, 8192, 16384, -32768];

    /// <summary>
    /// SIDE OF A BIT: -1 west, 1 east, 0 neither
    /// </summary>
    public static int SideOf(GameState s, int bit)
    {
        int location = s.CurrentLocation;
        int west = s.Events.FactValue(2, 1, location);
        int east = s.Events.FactValue(2, 2, location) & bit;
        // West is tested first, so a bit set in both masks reads as west.
        if ((bit & west) != 0)
        {
            return -1;
        }
        return east != 0 ? 1 : 0;
    }

    /// <summary>
    /// SET A BIT'S SIDE: -1 west, 1 east, 0 neither
    /// </summary>
    public static void SetSide(GameState s, int bit, int side)
    {
        int location = s.CurrentLocation;
        // The other side's bit is cleared before this side's bit is set, so a bit is never left in
        // both.
        if (side == -1)
        {
            s.Events.Update(-2, location, 28, 2, ~bit, 2, EventUpdate.And);
            s.Events.Update(-2, location, 28, 1, bit, 2, EventUpdate.Or);
            return;
        }
        if (side == 1)
        {
            s.Events.Update(-2, location, 28, 1, ~bit, 2, EventUpdate.And);
            s.Events.Update(-2, location, 28, 2, bit, 2, EventUpdate.Or);
            return;
        }

        // Any side other than -1 or 1 clears the bit from both masks.
        s.Events.Update(-2, location, 28, 1, ~bit, 2, EventUpdate.And);
        s.Events.Update(-2, location, 28, 2, ~bit, 2, EventUpdate.And);
    }

    /// <summary>
    /// HOW MANY CIVIC GROUPS HAVE NO SIDE YET
    /// </summary>
    public static int NeutralCount(GameState s)
    {
        int result = 0;
        foreach (int bit in AllBits)
        {
            if (SideOf(s, (short)bit) == 0)
            {
                result++;
            }
        }
        return result;
    }

    /// <summary>
    /// THE STRENGTH TOTAL OF ONE SIDE: two per civic group it holds plus how
    /// many groups are still neutral, doubled, but never zero.
    /// </summary>
    public static int Strength(GameState s, int side)
    {
        int result = 0;
        foreach (int bit in StrengthBits)
        {
            if (SideOf(s, (short)bit) == side)
            {
                result += 2;
            }
        }
        foreach (int bit in StrengthBits)
        {
            if (SideOf(s, (short)bit) == 0)
            {
                result++;
            }
        }
        // The 1 for an empty total keeps Percent from dividing by zero.
        if (result == 0)
        {
            return 1;
        }
        // Example: 4 groups held and 3 neutral give (8 + 3) * 2 = 22.
        return result << 1;
    }

    /// <summary>
    /// THE SIDE'S STRENGTH AS A PERCENTAGE OF THE OTHER SIDE'S
    /// </summary>
    public static int Percent(GameState s, int side)
    {
        int total = Strength(s, -side);
        // Example: 22 against 11 gives 200.
        return Strength(s, side) * 100 / total;
    }

    /// <summary>
    /// Settles the city's conflict: records the outcome and changes the
    /// party's standing by whether it backed the winning side and whether it
    /// had a pact with either side.
    /// </summary>
    public static void ConflictOutcome(GameState s, int partySide, int winner, int leadingSide)
    {
        if (leadingSide == 0)
        {
            // Both values are discarded, but the Below(100) draw is still taken.
            _ = Percent(s, 1);
            _ = s.Random.Below(100);
        }
        int here = s.CurrentLocation;

        bool Pact(int fact) => s.Events.Fact(2, fact, here);
        void Standing(int a, int e) => LocationRules.AdjustReputation(s, here, a, e);

        void Reward(int size) => Practice.GiveReward(s, size);

        // The outcome is recorded for every call, even when standing is left unchanged below.
        s.Events.CreateHere(19, 672);
        Quests.Resolve(s, 2, here);
        s.Locations[here].Flags |= 128;
        // Standing changes only when both the leading side and the party's side are -1 or 1.
        if ((leadingSide != -1 && leadingSide != 1) || (partySide != -1 && partySide != 1))
        {
            return;
        }

        // Here the party backed the leading side. A pact turns a win into a loss of standing and
        // softens a defeat.
        if (partySide == leadingSide)
        {
            int other = -leadingSide;
            if (winner == other)
            {
                if (Pact(other == 1 ? 36 : 37))
                {
                    Standing(-10, -30);
                }
                else
                {
                    Standing(-30, -60);
                }
            }
            else if (winner == leadingSide)
            {
                if (Pact(leadingSide == -1 ? 37 : 36))
                {
                    Standing(-30, -70);
                }
                else
                {
                    Reward(3);
                    Standing(25, 70);
                }
            }
        }
        else
        {
            // Here the party backed the other side. A defeat brings a small reward unless there is
            // a pact, and a win costs standing either way.
            s.Events.CreateHere(leadingSide == 1 ? 70 : 69, 168);
            int partyPact = partySide == -1 ? 36 : 37;
            int rivalPact = partySide == -1 ? 37 : 36;
            if (winner == -partySide)
            {
                if (Pact(partyPact))
                {
                    Standing(-10, -30);
                }
                else
                {
                    Reward(1);
                    Standing(15, 25);
                }
            }
            else if (winner == partySide)
            {
                if (Pact(rivalPact))
                {
                    Standing(-20, -60);
                }
                else
                {
                    Standing(-15, -35);
                }
            }
        }
    }

    /// <summary>
    /// Lays the city's political events the first time the party arrives and
    /// gives every civic group a random side. Does nothing when they are
    /// already laid or the location's value 32 is 2.
    /// </summary>
    public static void SetUpCity(GameState s, int loc)
    {
        if (s.Events.QuestAt(2, loc) || LocationRules.Query(s, loc, 32) == 2)
        {
            return;
        }

        EventLog ev = s.Events;
        _ = ev.Create(-2, loc, 95, 8, 0, loc, 0, 1344, 0, 2);
        _ = ev.Create(-2, loc, 90, 28, 12, 99, 2, TimeOfDay.HoursUntil(s.Date.Hour, 5), 1, 2);
        _ = ev.Create(-2, loc, 90, 28, 6, 99, 0, 504, 0, 2);
        _ = ev.Create(-2, loc, 90, 28, 7, 99, 0, 840, 0, 2);
        int start = s.Random.Below(7);
        // Starting at a random value, this steps round the seven location values 3..9 while they
        // read 0. If all seven are 0, it ends back at the start.
        for (int k = 0; k < 7 && LocationRules.Query(s, loc, start + 3) == 0; start = (start + 1) % 7, k++)
        {
        }

        // Example: start 4 gives the mask 16.
        _ = ev.Create(-2, loc, 90, 28, 23, 1 << (sbyte)start, 0, 1344, 0, 2);

        foreach (int eventWho in new[] { 20, 3, 5, 4, 9, 10 })
        {
            _ = ev.Create(-2, loc, 90, 28, eventWho, 0, 0, 1344, 0, 2);
        }

        _ = ev.Create(-2, loc, 90, 28, 35, s.Random.Below(100), 0, 1344, 0, 2);
        _ = ev.Create(-2, loc, 90, 28, 1, 0, 0, 1344, 0, 2);
        _ = ev.Create(-2, loc, 90, 28, 2, 0, 0, 1344, 0, 2);
        foreach (int groupId in AllBits)
        {
            // Facts 1 and 2 were created as 0 just above, so every group ends up on exactly one
            // random side.
            ev.Update(-2, loc, 28, s.Random.Below(2) != 0 ? 1 : 2, groupId, 2, EventUpdate.Or);
        }
    }

    /* ---- The daily politics round ------------------------------------- */

    /// <summary>
    /// One day of politics in this city: the day's tallies are cleared, one
    /// civic group may switch sides, every seventh day the next round of the
    /// conflict may be scheduled, and the next day's round is scheduled.
    /// </summary>
    public static void DailyPolitics(GameState s, TimedEvent e)
    {
        int loc = e.Location;
        EventLog ev = s.Events;
        int side = ev.FactValue(2, 23, loc);

        // 1 << 15 is 32768 here, and the short cast below turns it into the -32768 that AllBits
        // holds.
        int bit = 1 << s.Random.Below(16);
        // Anding with 0 clears facts 3, 4 and 5 for the new day.
        ev.Update(e.Owner, loc, 28, 5, 0, 2, EventUpdate.And);
        ev.Update(e.Owner, loc, 28, 4, 0, 2, EventUpdate.And);
        ev.Update(e.Owner, loc, 28, 3, 0, 2, EventUpdate.And);
        ev.Update(-2, loc, 28, 35, s.Random.Below(100), 2, EventUpdate.Set);
        // The group equal to fact 23's value never switches. A neutral group stays neutral, since
        // -0 is 0.
        if (s.Random.Below(2) != 0 && side != (short)bit)
        {
            SetSide(s, (short)bit, -SideOf(s, (short)bit)); /* SWITCH SIDES */
        }

        // This fires once in seven days, offset by the location's value 33.
        if ((short)(LocationRules.Query(s, loc, 33) + s.Date.Day) % 7 == 0)
        {
            int m;
            int event2;
            int fact0 = ev.FactValue(2, 0, loc);
            if (fact0 == -1)
            {
                m = Percent(s, 1);
                event2 = 21;
            }
            else if (fact0 == 1)
            {
                m = Percent(s, -1);
                event2 = 22;
            }
            else
            {
                // On a tie, the west's percentage and event 22 are used.
                int other = Percent(s, -1);
                if (Percent(s, 1) > other)
                {
                    m = Percent(s, 1);
                    event2 = 21;
                }
                else
                {
                    m = other;
                    event2 = 22;
                }
            }

            // A new round is laid when fact 7 is unset, when fact 6 is unset and the ratio tops
            // 150, or always when it tops 267. Example: 22 against 8 gives 275.
            if (!ev.Fact(2, 7, loc) || (!ev.Fact(2, 6, loc) && m > 150) || m > 267)
            {
                _ = ev.Create(-2, loc, 0, 28, event2, 99, 0, 480, 0, 2);
            }
        }

        // The next daily round is laid 24 hours on, with the same values the first one had.
        _ = ev.Create(-2, loc, 0, 28, 12, 99, 2, 24, 1, 2);
    }
}
