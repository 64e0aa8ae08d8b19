/*
 * Runs the shared step after a main street choice. It may divert to the politics call card by a
 * random roll, then to an uprising or revolution card based on politics facts at this location,
 * and finally stores the result in c.Next and returns it.
 */
using Jalleren.Cards;
using Jalleren.Core.Events;
namespace Jalleren.Cards.Scripts;

internal static class StreetPolitics
{
    private const int Politics = 2, PoliticsSettled = 62, PoliticsCalls = 55, Uprising = 189, Uprising2 = 190, RevolutionLost = 128, RevolutionWon = 123;

    /// <summary>Picks the card that follows a street choice, letting the city's politics step in.</summary>
    public static int AfterTheChoice(CardContext c, int street, int next, bool mainStreetByDay)
    {
        int here = c.Here;
        EventLog events = c.Events;
        if (events.QuestAt(Politics, here) && events.FactValue(Politics, 0, here) == -1)
        {
            // Worked: by day with a best party attribute of 20, trouble is 5+13 = 18, and a
            // mismatched fact adds 10 to make 28. An attribute of 50 gives -12, which no roll from
            // 0 upward can meet.
            int trouble = c.IsDaylight ? 5 : 15;
            trouble += -(c.PartyMaxAttribute(3) - 33);
            if (events.Fact(Politics, 6, here) != mainStreetByDay) trouble += 10;
            // The street card is saved so the politics card has a record of where the party was.
            if (c.Random(100) <= trouble) { c.State.SavedCard = street; next = PoliticsCalls; }
        }
        // These four checks run in order and each can overwrite next. A later match wins; for
        // example, by day with fact 21 set and value -1, the uprising test fails and
        // RevolutionLost is chosen.
        if (events.Fact(Politics, 21, here) && (mainStreetByDay ? events.FactValue(Politics, 0, here) != -1 : events.FactValue(Politics, 0, here) == 1) && !c.EventAtHere(PoliticsSettled)) next = Uprising;
        if (events.Fact(Politics, 22, here) && (mainStreetByDay ? events.FactValue(Politics, 0, here) != 1 : events.FactValue(Politics, 0, here) == -1) && !c.EventAtHere(PoliticsSettled)) next = Uprising2;
        if (events.Fact(Politics, 21, here) && events.FactValue(Politics, 0, here) == (mainStreetByDay ? -1 : 1)) next = RevolutionLost;
        if (events.Fact(Politics, 22, here) && events.FactValue(Politics, 0, here) == (mainStreetByDay ? 1 : -1)) next = RevolutionWon;
        c.Next = next;
        return next;
    }
}
