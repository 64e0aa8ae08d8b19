/*
 * Runs an infirmary card where the party's wounded recover, for a fee or by charity. The fee is
 * computed from the party's purse. On the first visit to this place the card records an event and
 * gives one free round of nursing. After that a menu offers three choices: pay, plead for charity,
 * or leave. Paying or a successful plea nurses everyone and sets the card to run again. Each menu
 * round first checks whether everybody has recovered, and if so it sends the party back to the
 * return card.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Randomness;

namespace Jalleren.Cards.Scripts;

public sealed class ConventInfirmary : Card
{
    private const int CellPicture = 290;
    private const int ClerkPicture = 295;
    private const int KindClerkPicture = 299;
    private const int NursedHere = 49;

    public override int Number => 180;

    public override int Run(CardContext c)
    {
        Show(c, CellPicture);
        // Unless an action changes it, the card runs again after the menu.
        c.Next = Number;
        // A 2500-pfennig purse asks 2500 / 1000 + 1 = 3 pfennigs, and an empty purse still asks 1.
        var contribution = Money.FromPfennigs((int)(c.State.Party.Purse.TotalPfennigs / 1000) + 1);
        // The contribution is stored in money slot 0 before any text is shown.
        c.Variables.Money[0] = contribution;
        // The free nursing is given only while event 49 is not yet recorded at this place, so it
        // happens once per place.
        if (!c.EventAtHere(NursedHere))
        {
            c.EventHere(NursedHere, 2688);
            c.Screen.Text(0, TextFrame.OnPicture);
            c.PassHours(2);
            NurseEverybody(c);
        }

        ShowPicture(c, ClerkPicture);
        // Maps Random(3) to a menu block: 1 gives block 7, 2 gives block 8, and any other value
        // gives block 2.
        var request = c.Random(3) switch { 1 => 7, 2 => 8, _ => 2 };
        c.SetCardSaints();
        c.SetCardItems();
        var menu = Menu(c, 0, true);
        // Options 1 and 2 stay enabled. Option 0 is set on every round in the closure below.
        menu.Enable(1, 2);
        menu.EachRound = () =>
        {
            // This check runs before the block is set, so a fully recovered party leaves before
            // the menu is shown again.
            if (EverybodyRecovered(c))
            {
                ShowPicture(c, CellPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                c.Next = c.ReturnCard;
                return;
            }

            menu.Block = request;
            // When the purse is short, paying stays visible but cannot be chosen.
            menu[0] = c.State.Party.Purse < contribution ? OptionState.Shown : OptionState.Enabled;
        };
        return menu.Run(
            new MenuLine(
                () => Pay(c, contribution),
                () => OptionHint.Say("No risk.", c.Leader)),
            new MenuLine(
                () => PleadForCharity(c, CharityChance(c, contribution)),
                () => OptionHint.ChanceOf(CharityChance(c, contribution), c.Leader)),
            new MenuLine(
                () =>
                {
                    c.PassHours(1);
                    c.Next = c.ReturnCard;
                },
                () => OptionHint.Say("No risk.", c.Leader)));
    }

    /// <summary>
    /// Raises attribute 1 of every non-empty party slot by c.Random(3).
    /// </summary>
    private static void NurseEverybody(CardContext c)
    {
        for (var member = 0; member < c.PartySize; member++)
        {
            if (c.Status(member) != CharacterStatus.Empty)
            {
                c.AddAttribute(member, 1, c.Random(3));
            }
        }
    }

    /// <summary>
    /// Fails at the first slot whose attribute 1 is 5 or more below its maximum. With a maximum of
    /// 30, a value of 25 fails and a value of 26 passes. Slots are not filtered by status here.
    /// </summary>
    private static bool EverybodyRecovered(CardContext c)
    {
        for (var member = 0; member < c.PartySize; member++)
        {
            if (c.AttributeMaximum(member, 1) - 5 >= c.Attribute(member, 1))
            {
                return false;
            }
        }

        return true;
    }

    private void Pay(CardContext c, Money contribution)
    {
        c.Screen.Text(4, TextFrame.OnPicture);
        c.State.Party.Purse = c.State.Party.Purse.Subtract(contribution);
        NurseEverybody(c);
        // Passes HoursUntil(5) hours plus two more, then sets the card to run again so the
        // recovery check can repeat.
        c.PassHours(c.HoursUntil(5) + 2);
        c.Next = Number;
    }

    /// <summary>
    /// Adds the party average alchemy skill to Attribute(-1, 5), for example 40 + 35 = 75. A purse
    /// that cannot cover the contribution replaces the result with a flat 90, and the value is
    /// clamped to 0..100.
    /// </summary>
    private static int CharityChance(CardContext c, Money contribution)
    {
        var chance = c.PartyAverageSkill(Skill.Alchemy) + c.Attribute(-1, 5);
        if (c.State.Party.Purse < contribution)
        {
            chance = 90;
        }

        return Math.Clamp(chance, 0, 100);
    }

    private void PleadForCharity(CardContext c, int chance)
    {
        // The plea succeeds when Random(100) is at or below the chance.
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, KindClerkPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            ShowPicture(c, ClerkPicture);
            NurseEverybody(c);
            // A kind clerk nurses everyone, the party waits until hour 7, and the card repeats.
            c.WaitUntilHour(7);
            c.Next = Number;
            return;
        }

        ShowPicture(c, CellPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        ShowPicture(c, ClerkPicture);
        // A refused plea sends the party to card 19, except when the saved card is 246, in which
        // case it goes there instead.
        c.Next = c.State.SavedCard != 246 ? 19 : c.State.SavedCard;
    }
}
