namespace Jalleren.Cards.Scripts;

using System;

using Jalleren.Core.World;
using Jalleren.Core.Events;
using Jalleren.Core.Economy;

/// <summary>
/// The City Square after dark, with the watch out.
/// </summary>
public sealed class CitySquareAtNight : Card
{
    public const int CardNumber = 25;
    const int Picture = 107;
    const int MainStreet = 6, MainStreetAtNight = 8, SideStreet = 9, SideStreetAtNight = 10;
    const int CitySquare = 18, LockedCouncilHall = 44, University = 49, PoliticsCalls = 55,
              NightEncounter = 60, TownHallAtNight = 109, Hall117 = 117, PrisonWindow = 286;
    const int SquareAlert = 20, FellowPrisoner = 77, PoliticsSettled = 62, Politics = 2;

    public override int Number => CardNumber;

    /// <summary>Prison alerts, the sealed council hall, and a way out to either end.</summary>
    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        Show(c, Picture);
        OptionState watchtower = c.HereQuery(24) != 0 ? OptionState.Enabled : OptionState.Hidden;
        OptionState town = c.HereQuery(27) != 0 ? OptionState.Enabled : OptionState.Hidden;
        // A fellow prisoner's signal from the prison.
        OptionState signal = c.EventAtHere(FellowPrisoner) ? OptionState.Enabled : OptionState.Hidden;
        c.StandingSeen = c.Reputation(c.Here);
        // This is called for its effect. The returned value is not kept.
        c.LocalPrice(SquareAlert, 3);
        // An alert already on the square picks the other menu header.
        var menu = Menu(c, c.EventAtHere(SquareAlert) ? 1 : 0, true);
        // Entry 3 is never enabled. Entries 1, 2 and 4 then show only when their checks pass.
        menu.Enable(0, 1, 2, 4, 5, 6);
        menu[1] = watchtower; menu[2] = signal; menu[4] = town;
        c.Next = Number;
        int next = menu.Run(
        [
            Sneak(c, 25, 20, () => { c.State.SavedCard2 = CardNumber; c.Next = TownHallAtNight; }),                     // the town hall at night
            Sneak(c, 28, 20, () => { c.PassHours(0); c.Next = LockedCouncilHall; }),                                    // the locked council hall
            Sneak(c, 20, 30, () => { c.Next = PrisonWindow; }),                                                         // the prison window
            Sneak(c, 30, 35, () => { c.PassHours(0); c.Next = Hall117; }),
            Sneak(c, 50, 20, () => { c.PassHours(1); c.Next = University; }),                                           // the university
            Sneak(c, 45, 20, () => { c.PassHours(1); c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }),         // a way out the main street
            Sneak(c, 65, 20, () => { c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; })          // a way out the side street
        ]);
        return ThePoliticsMayIntervene(c, next);
    }

    /// <summary>
    /// Each member caps the chance at their stealth, then step is added once. With stealth 40 and 60
    /// and step 20: 100 becomes 40, then 40 + 20 = 60. The result is clamped to 0 to 99, so
    /// success is never shown as certain.
    /// </summary>
    private static OptionHint StealthChance(CardContext c, int step, int alertPenalty)
    {
        int chance = 100;
        for (int i = 0; i < c.PartySize; i++)
        {
            int stealth = c.Skill(i, 15); // stealth
            if (stealth < chance) chance = stealth;
        }
        chance += step;
        if (c.PriceEvents() == 1 || c.EventAtHere(SquareAlert)) chance -= alertPenalty;
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 99), -2);
    }

    // Noticed and the patrol is on its way; otherwise the continuation runs.
    private static MenuLine Sneak(CardContext c, int step, int alertPenalty, Action arrive) => new(() =>
    {
        // The chance is worked out again at pick time, so it matches the hint shown.
        if (c.Random(100) > StealthChance(c, step, alertPenalty).Chance)
        {
            // Renewing SquareAlert makes later sneaks here pay the alert penalty.
            c.Events.Renew(-2, c.Here, 0, SquareAlert, 1, 99, 0, 32, 0, 0);
            // The encounter returns to this square.
            c.State.SavedCard = CardNumber;
            c.Next = NightEncounter;
            return;
        }
        arrive();
    }, () => StealthChance(c, step, alertPenalty));

    // A revolt in town may call the party away; the squares' politics may pick the next card.
    private static int ThePoliticsMayIntervene(CardContext c, int next)
    {
        int here = c.Here;
        EventLog events = c.Events;
        if (events.QuestAt(Politics, here))
        {
            int ruin;
            // A fact value of 1 gives 15 by day or 25 at night, plus 33, minus the best attribute
            // 3. With 40 at night that is 18. Any other value gives 58 - 40 = 18 as well.
            if (events.FactValue(Politics, 0, here) == 1)
            {
                ruin = c.IsDaylight ? 15 : 25;
                ruin += -(c.PartyMaxAttribute(3) - 33);
            }
            else ruin = 58 - c.PartyMaxAttribute(3);
            if (c.Random(100) <= ruin)
            {
                c.State.SavedCard = CitySquare;
                next = PoliticsCalls;
            }
        }
        // These are the market's card numbers (21 and its night card 22), not this card's. The
        // last match wins, as in the market.
        if (events.Fact(Politics, 21, here) && events.FactValue(Politics, 0, here) == 1 &&
            !c.EventAtHere(PoliticsSettled))
            next = 189;
        if (events.Fact(Politics, 22, here) && events.FactValue(Politics, 0, here) == -1 &&
            !c.EventAtHere(PoliticsSettled))
            next = 190;
        if (events.Fact(Politics, 21, here) && events.FactValue(Politics, 0, here) == 1)
            next = 128;
        if (events.Fact(Politics, 22, here) && events.FactValue(Politics, 0, here) == -1)
            next = 123;
        c.Next = next;
        return next;
    }
}
