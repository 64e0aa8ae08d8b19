/*
 * Shows a news page with reports from elsewhere, and then always returns to the card stored in
 * SavedCard2. First, for each running robber-knight or mine quest, it looks up the quest's site
 * under fact code 28 and puts it in the shared Variables, where the text shown next can use it.
 * Then it reports on the city nearest the party. That city is found from the current location when
 * there is one, and from the map position when there is not. The checks stop at the first of these
 * that holds: an uprising, a put-down-rebellion event there, or the politics quest.
 */
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 110: AffairsElsewhere. News from elsewhere: the sites of the
/// party's running quests, then what is going on in the nearest city.</summary>
public sealed class AffairsElsewhere : Card
{
    private const int NewsPicture = 193;
    private const int RobberKnightQuest = 4;
    private const int MineQuest = 12;
    private const int PoliticsQuest = 2;
    /// <summary>Fact code that quests file their key sites under.</summary>
    private const int FactKind = 28;
    private const int PutDownRebellionEvent = 66;

    public override int Number => (int)CardCode.AffairsElsewhere;

    public override int Run(CardContext c)
    {
        Show(c, NewsPicture);

        EventLog log = c.Events;
        if (log.QuestExists(RobberKnightQuest))
        {
            // The site goes into Variables.Location just before text 5, so the text can name it.
            // The mine branch below overwrites it.
            c.Variables.Location = log.FindLocation(FactKind, -1, -1, RobberKnightQuest);
            c.Screen.Text(5, TextFrame.OnPicture);
        }
        if (log.QuestExists(MineQuest))
        {
            c.Variables.Location = log.FindLocation(FactKind, -1, -1, MineQuest);
            // The mine report also gets the city nearest its site, in Location2.
            c.Variables.Location2 = NearestCityTo(c, c.Variables.Location);
            c.Screen.Text(17, TextFrame.OnPicture);
        }

        // Here is -1 when the party stands at no location. The else branches then measure from the
        // map position instead.
        if (c.Here != -1)
        {
            int city = NearestCityTo(c, c.Here);
            if (Uprising(c, city))
            {
                c.Screen.Text(1, TextFrame.OnPicture);
            }
            else if (log.At(PutDownRebellionEvent, NearestCityTo(c, c.Here)))
            {
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else if (log.QuestExists(PoliticsQuest))
            {
                TellOfTheUnrest(c);
            }
            else if (!log.QuestExists(RobberKnightQuest) && !log.QuestExists(MineQuest))
            {
                // Text 3 is shown only when neither of the site reports above was shown. If either
                // quest exists, this branch stays silent.
                c.Screen.Text(3, TextFrame.OnPicture);
            }
        }
        else if (Uprising(c, NearestCityToParty(c)))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
        }
        else if (log.At(PutDownRebellionEvent, NearestCityToParty(c)))
        {
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        else if (log.QuestExists(PoliticsQuest))
        {
            TellOfTheUnrest(c);
        }
        else if (!log.QuestExists(RobberKnightQuest) && !log.QuestExists(MineQuest))
        {
            c.Screen.Text(3, TextFrame.OnPicture);
        }

        // The next card is always SavedCard2, whatever was shown.
        c.Next = c.State.SavedCard2;
        return c.Next;
    }

    /// <summary>
    /// The location value is read as a signed byte, so any raw value from 128 to 255 counts as an
    /// uprising. For example, 0xF0 becomes -16.
    /// </summary>
    private static bool Uprising(CardContext c, int city) => (sbyte)c.LocationQuery(city, 32) < 0;

    /// <summary>Quest [2] is live: tell whether its site is here or elsewhere.</summary>
    private static void TellOfTheUnrest(CardContext c)
    {
        c.Variables.Location = c.Events.FindLocation(FactKind, -1, -1, PoliticsQuest);
        // Text 3, the same text the quiet-city branch uses, is shown when the quest site is the
        // current location. Any other site gets text 4.
        c.Screen.Text(c.Variables.Location == c.Here ? 3 : 4, TextFrame.OnPicture);
    }

    /// <summary>The city nearest to a given location.</summary>
    private static int NearestCityTo(CardContext c, int location)
    {
        // A location outside the list falls back to the coordinates (0, 0). For example, a
        // location of -1 measures from the map origin.
        int x = location >= 0 && location < c.State.Locations.Count ? c.State.Locations[location].X : 0;
        int y = location >= 0 && location < c.State.Locations.Count ? c.State.Locations[location].Y : 0;
        return c.NearestCity(x, y);
    }

    private static int NearestCityToParty(CardContext c) => c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);
}
