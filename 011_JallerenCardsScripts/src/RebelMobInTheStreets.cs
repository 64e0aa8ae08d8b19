/*
 * Runs the rebel-mob card. Run reads group 2 fact 23 at this place as a bit mask, fills two random
 * names and a payout in Money[0], and decides from the previous card whether option 2 is enabled.
 * Fight applies conflict outcomes, reputation and item loss by battle result and moves to a
 * matching card. BackOff creates a follow-up event and moves to card 130.
 */
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>Card #123: A rebel mob rampages through the streets.</summary>
public sealed class RebelMobInTheStreets : Card
{
    public const int CardNumber = 123;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        var city = c.Events.FactValue(2, 23, c.Here);
        c.RandomName(c.City.Ordinal + 22, 2, 0);
        c.RandomName(c.City.Ordinal + 35, 1, 1);
        // Payout is ten times query 2 in the second Money.From argument. It is added to the purse
        // only on battle result 0.
        c.Variables.Money[0] = Money.From(0, c.HereQuery(2) * 10, 0);
        // From card 23, any bit in mask 30 must be set; from card 26, any bit in mask 224; from
        // card 124, nothing else is needed. For example, a value of 40 after card 26 gives 40 &
        // 224 = 32, so the result is true.
        var rousable = c.State.PreviousCard == 23 && (city & 30) != 0
                       || c.State.PreviousCard == 26 && (city & 224) != 0
                       || c.State.PreviousCard == 124;
        // The menu's second argument becomes 11 when rousable.
        var menu = Menu(c, rousable ? 11 : 0);
        menu.Enable(0);
        menu[1] = OptionState.Hidden;
        if (rousable)
        {
            menu.Override(2, OptionState.Enabled);
        }

        return menu.Run(
            new MenuLine(() => Fight(c), OptionHint.Saying("Enter Combat")),
            new MenuLine(() => BackOff(c), OptionHint.Saying("Cowards!")),
            new MenuLine(() => { }, OptionHint.Saying("No Code!")));
    }

    private static void Fight(CardContext c)
    {
        var agility = c.Random(4) + 3;
        var fighting = c.Random(5) + 3;
        var result = c.RunBattle(
            37,
            c.Here + 112,
            new[] { 3, 2, fighting, 0, 2, agility, -1, 0, 0 });
        // Results 1 and 2 share a path. Results 3 and 4 both drop items, but only 4 costs
        // reputation. Any other value leaves c.Next unchanged.
        switch (result)
        {
            case 0:
                c.ConflictOutcome(-1, 1, 1);
                // Money[0] was set in Run.
                c.State.Party.Purse = c.State.Party.Purse.Add(c.Variables.Money[0]);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? 6 : 8;
                break;
            case 1:
            case 2:
                c.ReportAway();
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(-1, 1, -1);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 130;
                break;
            case 3:
                c.PassHours(2);
                c.ConflictOutcome(-1, 1, -1);
                c.LoseItems(-2);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 4:
                c.AdjustReputation(c.Here, -5, -5);
                c.ConflictOutcome(-1, 1, -1);
                c.LoseItems(-2);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(2);
                c.Next = 4;
                break;
        }
    }

    private static void BackOff(CardContext c)
    {
        c.Screen.Text(1, TextFrame.OnPicture);
        // Creates event 28 at this place with Create rather than Renew.
        c.Events.Create(-2, c.Here, 90, 28, 36, 0, 0, 1440, 0, 2);
        c.Next = 130;
    }
}
