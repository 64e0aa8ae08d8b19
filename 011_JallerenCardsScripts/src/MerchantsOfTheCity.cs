/*
 * Drives the city-merchants card, laid out like the foreign-traders card but with a priced trade.
 * In a hostile city, LocalPrice(30, 4) lowers the trade chance, and a failed roll sends the party
 * to card 1. A successful trade does one of three things: it adds florins for one resolved quest,
 * rewards another, or opens bartering. After that, unless the quest checks or EventTypeAtHere(7,
 * 0) return early, a draw chooses between a new quest tied to the nearest location of type 2, a
 * created event or an ErrandOffered event. Both quest paths store a daylight card in SavedCard and
 * that location in SavedCard2.
 */
using Jalleren.Core.Economy;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The merchants of a city: barter with them, sound out their politics or ask
/// to meet their leader; trading may hand the party a guild errand.
/// </summary>
public sealed class MerchantsOfTheCity : Card
{
    private const int Picture = 0;
    /// <summary>
    /// Event value used by all three Events.Create calls. It is the same 7 that EventTypeAtHere(7,
    /// 0) tests before a new quest is drawn.
    /// </summary>
    private const int ErrandOffered = 7;

    public override int Number => Cards.MerchantsOfTheCity;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.SetCardSaints();
        c.SetCardItems();

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 3, 7, 8, 9);

        return menu.Run([
            new MenuLine(chance => Trade(c, chance), () => TradeHint(c)),
            new MenuLine(() => SoundOutTheirPolitics(c), OptionHint.Saying("No risk.")),
            new MenuLine(() => { }, () => OptionHint.ChanceOf(chance: 0)),
            new MenuLine(chance => AskForTheirLeader(c, chance), () => OptionHint.ChanceOf(MeetingChance(c))),
            new MenuLine(() => { }, () => OptionHint.ChanceOf(chance: 0)),
            new MenuLine(() => TheEnd(c), () => OptionHint.ChanceOf(100)),
            new MenuLine(() => TheEnd(c), () => OptionHint.ChanceOf(100)),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 21 : 22;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
            }),
            new MenuLine(() =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 6 : 8;
            })
        ]);
    }

    private static OptionHint TradeHint(CardContext c)
    {
        int price = c.Hostile() ? c.LocalPrice(30, 4) : 0;
        // Integer math: a price of 50 gives 300 / -10 + 100 = 70. A price of 0, which includes
        // every non-hostile city, shows a sure success.
        return price == 0 ? new OptionHint(-1, "Success is assured.") : OptionHint.ChanceOf(6 * price / -10 + 100);
    }

    private static void Trade(CardContext c, int chance)
    {
        int price = c.Hostile() ? c.LocalPrice(30, 4) : 0;
        c.Variables.Named[0] = c.PersonalNames.Count(NameTable.Titles) > 0
            ? c.PersonalNames.Name(NameTable.Titles, 0)
            : c.Variables.Named[0];
        c.Variables.Chosen[0] = (byte)c.Leader;
        // Fails only when the draw is at least chance and the price is nonzero; card 1 follows
        // with no time passed.
        if (c.Random(100) >= chance && price != 0)
        {
            c.PassHours(0); c.Next = 1; return;
        }
        // Five florins per unit of location field 2. The same sum is added to the purse when a
        // payment is due.
        var oldMoney = Money.From(florins: c.LocationQuery(c.Here, 2) * 5);
        bool paymentDue = c.Events.ResolvedQuestAt(3, 0, c.Here);
        if (paymentDue)
        {
            c.State.Party.Purse = c.State.Party.Purse.Add(florins: c.LocationQuery(c.Here, 2) * 5);
            c.Variables.Money[0] = oldMoney;
            c.RandomName(c.City.Ordinal + 1, 0, 0);
            c.Screen.Text(1);
            c.Variables.Location = NearestCastle(c);
            // No hours pass before this daylight check, unlike in the new-quest branch below.
            c.State.SavedCard = c.IsDaylight ? 21 : 22;
            c.State.SavedCard2 = c.Variables.Location;
            c.Next = 145;
            c.Events.Create(-2, c.Here, 95, ErrandOffered, 0, 0, 0, 72, 0, 0);
        }
        else if (c.Events.ResolvedQuestAt(10, 0, c.Here))
        {
            c.Screen.Text(1);
            int standing = c.LocationQuery(c.Here, 0);
            // Raises location field 0 by 10 from its current value.
            c.LocationSet(c.Here, 0, standing + 10);
            c.GiveReward(1);
            c.Events.Create(-2, c.Here, 95, ErrandOffered, 0, 0, 0, 72, 0, 0);
        }
        else c.Barter(1, 180480L, null);

        int draw = c.Random(100);
        // Returns early, before any new quest is drawn, when either quest kind already has a value
        // here or a type-7 event exists here.
        if (c.Events.QuestWithValue(10, 0, c.Here) || c.Events.QuestWithValue(3, 0, c.Here) || c.EventTypeAtHere(7, 0))
            return;
        if (draw < 101)
        {
            c.Variables.Money[0] = oldMoney;
            c.RandomName(c.City.Ordinal + 1, 0, 0);
            c.Screen.Text(2, TextFrame.BlankPage);
            c.Variables.Location = NearestCastle(c);
            c.StartQuest3(0, c.Variables.Location, c.City.Ordinal + 1, 15, 2, 0);
            c.PassHours(1);
            // PassHours(1) runs first, so the saved card matches the later hour.
            c.State.SavedCard = c.IsDaylight ? 21 : 22;
            c.State.SavedCard2 = c.Variables.Location;
            c.Next = 144;
        }
        else if (draw < 90)
        {
            c.Variables.Location = c.Random(30 * 10 + 21) + 92;
            c.Variables.Item = c.Random(32) + 139;
            c.Events.Create(0, c.Variables.Location, 95, 8, c.Variables.Item, c.Here, 0, 9999, 0, 10);
            c.Screen.Text(2, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = c.IsDaylight ? 21 : 22;
        }
        else c.Events.Create(-2, c.Here, 95, ErrandOffered, 0, 0, 0, 72, 0, 0);
    }

    private static int NearestCastle(CardContext c)
    {
        var here = c.State.Here;
        // Falls back to the party's map position when State.Here is null.
        return c.NearestLocationOfType(here?.X ?? c.State.MapPosition.X,
            here?.Y ?? c.State.MapPosition.Y, 2);
    }

    private static void SoundOutTheirPolitics(CardContext c)
    {
        c.Support[0] = c.SideOf(Sides.Catholic);
        c.Screen.Text(3, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = Cards.MerchantsOfTheCity;
    }

    /// <summary>
    /// Half reputation, plus a twenty-fifth of the party's fame, plus half the average charisma,
    /// plus the purse's florins, clamped to 1–100. Example: 20, 100, 40 and 5 give 10 + 4 + 20 + 5
    /// = 39.
    /// </summary>
    private static int MeetingChance(CardContext c) =>
        Math.Clamp(c.ReputationHere / 2 + c.PartyGet(QueryStat.HostileCount) / 25 +
            c.PartyAverageAttribute(Attribute.Charisma) / 2 + c.State.Party.Purse.Florins, 1, 100);

    private static void AskForTheirLeader(CardContext c, int chance)
    {
        // Uses the same roll and ±2 reputation change as the foreign traders, but this card is the
        // one saved and retried.
        if (c.Random(100) <= chance)
        {
            c.AdjustReputation(c.Here, 2, 2);
            c.Screen.Text(1); c.State.SavedCard = Cards.MerchantsOfTheCity;
            c.Next = Cards.SwayingAMerchantLeader;
        }
        else
        {
            c.AdjustReputation(c.Here, -2, -2);
            c.Screen.Text(2); c.Next = Cards.MerchantsOfTheCity;
        }
    }

    private static void TheEnd(CardContext c)
    {
        c.Screen.Text(0); c.PassHours(0); c.Next = 98;
    }
}
