/*
 * Runs the Marketplace card. After a possible one-time detour to the fair, it builds a menu whose
 * lines trade with three merchants, go to one of three offices, use the pawnshop, or leave by a
 * street. Each line's hint turns _watchfulness into a chance of going unnoticed, and Noticed rolls
 * against that same chance, so Run must set the field before the menu runs. Trade pays for
 * finished errands, otherwise barters, then may offer a new errand, passing the follow-up cards
 * through SavedCard, SavedCard2 and Next. Unless the result is an errand card, it then goes
 * through the politics check, which may replace it.
 */
namespace Jalleren.Cards.Scripts;

using System;

using Jalleren.Core.Events;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

/// <summary>
/// Card 21, the Marketplace: jobs from shops, foreign traders, a herbalist,
/// and trouble if the party is noticed.
/// </summary>
public sealed class Marketplace : Card
{
    public const int CardNumber = 21;
    const int Picture = 78, MerchantPicture = 194, HerbalistPicture = 197;
    const int Challenged = 1, MainStreet = 6, MainStreetAtNight = 8, SideStreet = 9,
        SideStreetAtNight = 10, CitySquare = 18, MarketAtNight = 22, PoliticsCalls = 55,
        Fugger = 67, Medici = 69, Hanse = 71, Fair = 178;
    /// <summary>
    /// The four errand cards that Run hands back without the politics check.
    /// </summary>
    const int ErrandOffered = 144, ErrandPaid = 145, Errand10Offered = 337, Errand10Paid = 338;
    /// <summary>
    /// Trade tests for the MerchantBusy event type, and MarkSeen writes an event with the same
    /// number 7.
    /// </summary>
    const int FairSeen = 47, MerchantBusy = 7, PoliticsSettled = 62, Politics = 2;

    // How watchful the market is this visit; 0 means nobody notices.
    private int _watchfulness;

    public override int Number => CardNumber;

    /// <summary>Local shops, foreign traders, the herbalist, the office haunts, and the streets off the Marketplace.</summary>
    public override int Run(CardContext c)
    {
        c.PlayMusic(11); // the Marketplace
        Show(c, Picture);
        // While a fair is on here, the first visit goes straight to the fair card. The FairSeen
        // event recorded here stops that from repeating while it stands.
        if (c.HereQuery(35) != 0 && !c.EventAtHere(FairSeen))
        {
            c.EventHere(FairSeen, 24);
            return Fair;
        }
        // A line is hidden when its HereQuery answers 0 and enabled otherwise.
        OptionState Gated(int what) => c.HereQuery(what) == 0 ? OptionState.Hidden : OptionState.Enabled;
        OptionState goods = Gated(12), foreign = Gated(13), herbalist = Gated(14), offices = Gated(31);
        c.StandingSeen = c.HereQuery(0);

        // This is the only place _watchfulness is assigned. Every hint method and Noticed read it,
        // and when it is 0 nobody is ever noticed.
        if (c.Hostile()) _watchfulness = c.LocalPrice(30, 4);

        // The local shopkeeper's standing terms; the foreign trader always deals.
        var goodsMerchant = new Merchant(
            Owner: 0, Patron: 0, OfferBelow: 2, NameSeedPaid: 1, NameSeedErrand: 1, QuestType: 1,
            FairWage: true, PaidSiteIcon: 26,
            Shop: () => c.Barter(1, 180480L, null));
        // Owner and Patron 4 tie the foreign trader's quests, seen-events and patron name
        // together, and OfferBelow 3 gives it a slightly better chance of offering a paid errand
        // than the goods merchant.
        var foreignMerchant = new Merchant(
            Owner: 4, Patron: 4, OfferBelow: 3, NameSeedPaid: 99, NameSeedErrand: 99, QuestType: 99,
            FairWage: true, PaidSiteIcon: 2,
            Shop: () => c.Barter(-1, 4162623L, "Foreign Trader"));
        var herbalistMerchant = new Merchant(
            Owner: 5, Patron: 5, OfferBelow: 2, NameSeedPaid: 0, NameSeedErrand: 5, QuestType: 98,
            FairWage: false, PaidSiteIcon: 2,
            Shop: () => c.Barter(-1, 1024L, "herbalist"));

        var menu = Menu(c, c.Hostile() ? 1 : 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 8, 9);
        menu[3] = goods; menu[4] = foreign; menu[5] = herbalist; menu[6] = offices;
        // This is the default outcome, so a line that sets no Next, such as a successful pawnshop
        // visit, keeps the party on the Marketplace.
        c.Next = Number;
        int next = menu.Run([
            new(chance => Trade(c, goodsMerchant, chance), () => GoodsSafety()),
            new(chance => Trade(c, foreignMerchant, chance), () => ForeignSafety()),
            new(chance => Trade(c, herbalistMerchant, chance), () => Safety()),
            GoToTheOffice(c, Fugger), GoToTheOffice(c, Medici), GoToTheOffice(c, Hanse),
            new(chance => { // the alley pawnshop
                // A noticed pawnshop visit goes to card 1, the same value as Challenged, and
                // passes no hours.
                if (Noticed(c, chance)) { c.Next = 1; return; }
                c.Barter(-2, 742310911L, "Pawnshop");
            }, () => Safety()),
            Leave(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight, () => Safety()),
            Leave(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight, () => Safety()),
            Leave(c, () => c.IsDaylight ? SideStreet : SideStreetAtNight, () => SideStreetSafety())]);

        // Errand cards go through as they stand.
        if (next == ErrandOffered || next == ErrandPaid ||
            next == Errand10Offered || next == Errand10Paid) return next;
        return ThePoliticsMayIntervene(c, next);
    }

    /// <summary>
    /// Integer division truncates toward zero. With watchfulness 30, this gives 180 / -10 = -18, so
    /// the chance is 82, while ForeignSafety gives 85, Safety gives 70 and SideStreetSafety gives
    /// 97.
    /// </summary>
    private OptionHint GoodsSafety() =>
        _watchfulness == 0 ? OptionHint.Say("Success is assured.", -2)
                           : OptionHint.ChanceOf(_watchfulness * 6 / -10 + 100, -2);

    private OptionHint ForeignSafety() =>
        _watchfulness == 0 ? OptionHint.Say("Success is assured.", -2)
                           : OptionHint.ChanceOf(_watchfulness * 5 / -10 + 100, -2);

    private OptionHint Safety() =>
        _watchfulness == 0 ? OptionHint.Say("Success is assured.", -2)
                           : OptionHint.ChanceOf(100 - _watchfulness, -2);

    private OptionHint SideStreetSafety() =>
        _watchfulness == 0 ? OptionHint.Say("Success is assured.", -2)
                           : OptionHint.ChanceOf(_watchfulness / -10 + 100, -2);

    /// <summary>
    /// Returns true when the roll reaches or exceeds the shown chance, but only while watchfulness
    /// is nonzero.
    /// </summary>
    private bool Noticed(CardContext c, int chance) =>
        (c.Random(100) >= chance && _watchfulness != 0);

    // Jobs bounce back by daylight or dark.
    private static int MarketForTheHour(CardContext c) =>
        c.IsDaylight ? CardNumber : MarketAtNight;

    // The nearest site on the map by its icon, for the job's destination.
    private static int SiteNear(CardContext c, int icon)
    {
        var here = c.State.Locations[c.Here];
        return c.NearestLocationOfType(here.X, here.Y, icon);
    }

    // One merchant's terms for an errand. If the party is noticed, it is
    // challenged instead.
    private void Trade(CardContext c, Merchant m, int chance)
    {
        // These variables fill in the patron's name and the leader's name for any text this trade
        // shows, so they are set before the noticed check.
        c.Variables.Named[0] = CardContext.PatronNames[m.Patron];
        c.Variables.Chosen[0] = c.Leader;
        if (Noticed(c, chance))
        {
            c.PassHours(0);
            c.Next = Challenged;
            return;
        }
        // A type-3 payout is five times this deal, and a type-10 payout is the deal itself.
        int deal = c.HereQuery(2); // this host's gilders for the job
        // A resolved type-3 errand for this merchant's Owner is paid first. A resolved type-10
        // errand comes next, and only with neither does the merchant's shop open.
        if (c.Events.ResolvedQuestAt(3, m.Owner, c.Here))
        {
            if (m.FairWage)
            {
                c.State.Party.Purse = c.State.Party.Purse.Add(deal * 5, 0, 0);
                c.Variables.Money[0] = Money.From(deal * 5, 0, 0);
                c.RandomName(c.City.Ordinal + m.NameSeedPaid, 0, 0);
                ShowPicture(c, MerchantPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.Variables.Location = SiteNear(c, m.PaidSiteIcon);
                c.State.SavedCard = c.IsDaylight ? CardNumber : MarketAtNight;
                c.Next = ErrandPaid;
                c.State.SavedCard2 = m.Owner;
            }
            else // the herbalist: a bundle of salves
            {
                // PartyMaxSkill(7) is called just before BestMember is read. That member receives
                // five kinds of salve, with Random(5) + 5 of each.
                c.PartyMaxSkill(7);
                byte bandage = (byte)c.BestMember;
                foreach (int drug in new[] { 73, 74, 79, 80, 75 })
                    c.AddItems(bandage, drug, c.Random(5) + 5);
                ShowPicture(c, Picture);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.State.SavedCard = MarketForTheHour(c);
                c.Variables.Location = SiteNear(c, 2);
                c.Next = ErrandPaid;
                c.State.SavedCard2 = m.Owner;
            }
            // Once paid, the merchant is marked busy, which blocks a new offer below in this same
            // visit.
            MarkSeen(c, m);
        }
        else if (c.Events.ResolvedQuestAt(10, m.Owner, c.Here))
        {
            c.Variables.Money[0] = Money.From(deal, 0, 0);
            c.State.Party.Purse = c.State.Party.Purse.Add(deal, 0, 0);
            ShowPicture(c, MerchantPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            MarkSeen(c, m);
            // The type-10 errand's card is looked up by owner and type 10, and the market for the
            // hour is kept as the return card.
            c.State.SavedCard = c.Events.Find(36, -1, c.Here, m.Owner, 10, -1);
            c.State.SavedCard2 = MarketForTheHour(c);
            c.RandomName(c.City.Ordinal + m.NameSeedErrand, 0, 0);
            c.Next = Errand10Paid;
        }
        else m.Shop();

        // This roll happens even after a payout or a barter, so a new offer below replaces the
        // Next set above. With OfferBelow 2, rolls 0 and 1 offer a type-3 errand, rolls 2 to 13
        // offer a type-10 errand, and any other roll marks the merchant busy.
        int offer = c.Random(100);
        // A pending errand of either type, or a busy mark, means no new offer is made.
        if (c.Events.QuestWithValue(10, m.Owner, c.Here) ||
            c.Events.QuestWithValue(3, m.Owner, c.Here) ||
            c.EventTypeAtHere(MerchantBusy, m.Owner)) return;
        if (offer < m.OfferBelow)
        {
            if (m.FairWage)
            {
                c.Variables.Money[0] = Money.From(deal * 5, 0, 0);
                c.RandomName(c.City.Ordinal + m.NameSeedPaid, 0, 0);
                ShowPicture(c, MerchantPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else
            {
                ShowPicture(c, HerbalistPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
            }
            c.Variables.Location = SiteNear(c, 2);
            // The quest kind is the city's ordinal plus the merchant's QuestType, so the same
            // merchant gives different quests in different cities.
            c.StartQuest3(m.Owner, c.Variables.Location, c.City.Ordinal + m.QuestType, 15, 1, 0);
            c.PassHours(1);
            c.State.SavedCard = MarketForTheHour(c);
            c.State.SavedCard2 = m.FairWage ? c.Variables.Location : SiteNear(c, 2);
            c.Next = ErrandOffered;
        }
        else if (offer < 14)
        {
            c.PassHours(1);
            c.Variables.Money[0] = Money.From(deal, 0, 0);
            ShowPicture(c, MerchantPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            c.State.SavedCard = c.StartQuest10(m.Owner);
            c.State.SavedCard2 = MarketForTheHour(c);
            c.Next = Errand10Offered;
        }
        else MarkSeen(c, m);
    }

    /// <summary>
    /// Records event type 7 for this owner at this location, which is what the MerchantBusy test
    /// looks for.
    /// </summary>
    private static void MarkSeen(CardContext c, Merchant m) =>
        c.Events.Create(-2, c.Here, 95, 7, m.Owner, 0, 0, 72, 0, 0);

    private MenuLine GoToTheOffice(CardContext c, int office) => new(() =>
    {
        c.PassHours(0);
        // Rolls against Safety's chance instead of a chance passed in by the menu, and passes no
        // hours either way.
        c.Next = Noticed(c, Safety().Chance) ? Challenged : office;
    }, () => Safety());

    private MenuLine Leave(CardContext c, Func<int> street, Func<OptionHint> hint) => new(chance =>
    {
        // Being noticed costs no time. A clean exit passes an hour before the street is chosen, so
        // the daylight test sees the later hour.
        if (Noticed(c, chance)) { c.PassHours(0); c.Next = Challenged; return; }
        c.PassHours(1);
        c.Next = street();
    }, hint);

    // A revolt in town may call the party away; the market's politics may pick the next card.
    private static int ThePoliticsMayIntervene(CardContext c, int next)
    {
        int here = c.Here;
        EventLog events = c.Events;
        if (events.QuestAt(Politics, here))
        {
            int ruin = c.IsDaylight ? 1 : 4;
            // The party's best score in attribute 3 lowers the risk below 35. At night, with a
            // best score of 30, ruin is 4 + 5 = 9, and 14 if political fact 6 holds.
            ruin += -(c.PartyMaxAttribute(3) - 35);
            if (events.Fact(Politics, 6, here)) ruin += 5;
            if (c.Random(100) <= ruin)
            {
                c.State.SavedCard = CitySquare;
                next = PoliticsCalls;
            }
        }
        // Each later check overwrites next, so the last one that matches decides. A value of 1
        // pairs with the day card's fact and -1 with the night card's, and any of these can also
        // replace a PoliticsCalls result.
        if (events.Fact(Politics, CardNumber, here) && events.FactValue(Politics, 0, here) == 1 &&
            !c.EventAtHere(PoliticsSettled))
            next = 189;
        if (events.Fact(Politics, MarketAtNight, here) && events.FactValue(Politics, 0, here) == -1 &&
            !c.EventAtHere(PoliticsSettled))
            next = 190;
        if (events.Fact(Politics, CardNumber, here) && events.FactValue(Politics, 0, here) == 1)
            next = 128;
        if (events.Fact(Politics, MarketAtNight, here) && events.FactValue(Politics, 0, here) == -1)
            next = 123;
        // Both Next and the return value carry the final card.
        c.Next = next;
        return next;
    }

    /// <summary>
    /// Owner keys the quests, seen-events and SavedCard2. Patron picks the patron name, and
    /// OfferBelow is the roll threshold for a type-3 offer. The name seeds and QuestType are added
    /// to the city ordinal. FairWage chooses gilders or salves and the offer picture. PaidSiteIcon
    /// picks the destination for a paid type-3 errand, and Shop is the barter used when nothing is
    /// due.
    /// </summary>
    private sealed record Merchant(
        int Owner, int Patron, int OfferBelow, int NameSeedPaid, int NameSeedErrand, int QuestType,
        bool FairWage, int PaidSiteIcon, Action Shop);
}
