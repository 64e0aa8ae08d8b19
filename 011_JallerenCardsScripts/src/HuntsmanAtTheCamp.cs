/*
 * Runs card 361, an encounter where the party can ignore the others, leave, talk, pay, call on a
 * saint or fight. Run rolls a per-head price into Money[0] and the whole-party total into
 * Money[1]. Whether SavedCard is -1 picks which of the two applies, both for marking the pay
 * option and in PayTheRent. Fight maps battle results 0 to 4 to an event, a rejoin or lost items,
 * each followed by Leave, which clears the location and sets the next card to 12.
 */
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class HuntsmanAtTheCamp : Card
{
    public override int Number => 361;

    private const int Picture = 0;
    private const int LeftInPeace = 96;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5);
        var linger = c.State.SavedCard;
        c.Variables.Chosen[0] = linger;
        // The price is 36 plus the roll: a roll of 10 gives 46 each, 184 for four present.
        var price = c.Random(24) + 36;
        c.Variables.Money[0] = Money.From(0, 0, price);
        c.Variables.Money[1] = Money.From(0, 0, price * c.PresentCount());
        // -1 charges the whole party and sets Block 1; otherwise the single price applies. A purse
        // too small for the applicable price marks option 3 Shown.
        if (linger == -1)
        {
            menu.Block = 1;
            if (c.State.Party.Purse < c.Variables.Money[1])
            {
                menu[3] = OptionState.Shown;
            }
        }
        else if (c.State.Party.Purse < c.Variables.Money[0])
        {
            menu[3] = OptionState.Shown;
        }

        c.SetCardSaints(54, 61, 69);
        menu[4] = c.SaintsUsable();
        var unknown = OptionHint.Saying(CardTexts.Unknown);
        return menu.Run(
            new MenuLine(_ => IgnoreThem(c, menu), unknown, null),
            new MenuLine(_ => Leave(c), OptionHint.Saying(CardTexts.SuccessAssured)),
            new MenuLine(chance => TalkThemRound(c, menu, chance), () => TalkingChance(c)),
            new MenuLine(_ => PayTheRent(c), unknown, null),
            new MenuLine(_ => CallOnASaint(c, menu), OptionHint.Saying(CardTexts.SelectSaint), c.SaintPopupChanceHint),
            new MenuLine(_ => Fight(c), OptionHint.Saying(CardTexts.EnterCombat), null),
            new MenuLine(() => { }, null, null),
            new MenuLine(() => { }, null, null),
            new MenuLine(() => { }, null, null),
            new MenuLine(() => { }, null, null));
    }

    /// One time in six the party may leave unharmed, otherwise a fight follows.
    private void IgnoreThem(CardContext c, CardMenu menu)
    {
        menu[0] = OptionState.Shown;
        // With a saved card the first choice only switches Block to 2 and stays; choosing again
        // while Block is 2 goes on to the roll.
        if (c.State.SavedCard != -1 && menu.Block != 2)
        {
            menu.Block = 2;
            c.Next = Number;
            return;
        }

        if (c.Random(6) == 0)
        {
            c.EventHere(LeftInPeace, 168);
            c.Screen.Text(12, TextFrame.OnPicture);
            Leave(c);
        }
        else
        {
            c.Screen.Text(11, TextFrame.OnPicture);
            Fight(c);
        }
    }

    private static OptionHint TalkingChance(CardContext c)
    {
        // Multiplied before dividing: skill 30, attribute 40 and attribute 20 give 10 + 30 + 15 =
        // 55.
        return OptionHint.ChanceOf(c.Skill(-1, 10) / 3 + c.Attribute(-1, 5) * 3 / 4 + c.Attribute(-1, 4) * 3 / 4, c.Leader);
    }

    private void TalkThemRound(CardContext c, CardMenu menu, int chance)
    {
        // A roll equal to the chance still succeeds; failure marks option 2 Shown and stays on
        // this card.
        if (c.Random(100) <= chance)
        {
            c.EventHere(LeftInPeace, 168);
            c.PassHours(1);
            c.Screen.Text(3, TextFrame.OnPicture);
            Leave(c);
        }
        else
        {
            menu[2] = OptionState.Shown;
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = Number;
        }
    }

    private static void PayTheRent(CardContext c)
    {
        // Must use the same SavedCard test as Run, so the amount taken matches the amount checked
        // there.
        var price = c.State.SavedCard != -1 ? c.Variables.Money[0] : c.Variables.Money[1];
        c.State.Party.Purse = c.State.Party.Purse.Subtract(price);
        c.EventHere(LeftInPeace, 168);
        c.Screen.Text(5, TextFrame.OnPicture);
        Leave(c);
    }

    private void CallOnASaint(CardContext c, CardMenu menu)
    {
        // Chosen[0] is swapped to the saint's caller for the outcome texts and put back at the
        // end.
        var arranged = c.Variables.Chosen[0];
        c.Variables.Chosen[0] = c.MenuMember;
        var zero = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (zero == -1)
        {
            return;
        }

        if (zero != 0)
        {
            c.EventHere(LeftInPeace, 168);
            c.Screen.Text(6, TextFrame.OnPicture);
            Leave(c);
        }
        else
        {
            c.Screen.Text(7, TextFrame.OnPicture);
            menu.Block = 2;
            c.Next = Number;
        }

        c.Variables.Chosen[0] = arranged;
    }

    private static void Fight(CardContext c)
    {
        var lore = c.PartyLoreLevel();
        var trapTarget = lore % 3 + 1;
        // Unlike BanditsNearTheCamp, high lore gives an observation of 1 rather than 22, and the
        // attacker count starts from 1 rather than 2.
        var observation = lore > 5 ? 1 : 18;
        var attackers = System.Math.Clamp(c.Random(4) + lore / 3 + 1, c.PresentCount(), 7);
        var variance = c.Random(2) + lore / 4 + 1;
        switch (c.RunBattle(47, -1, new[] { 15, variance, attackers, observation, trapTarget, 1, -1, 0, 0 }))
        {
            default:
                break;
            case 0:
                c.EventHere(LeftInPeace, 168);
                c.PassHours(1);
                c.Screen.Text(8, TextFrame.OnPicture);
                Leave(c);
                break;
            case 1:
            case 2:
                c.RejoinAway();
                c.PassHours(1);
                c.Screen.Text(9, TextFrame.OnPicture);
                Leave(c);
                break;
            case 3:
            case 4:
                c.LoseItems(-2);
                c.PassHours(1);
                c.Screen.Text(10, TextFrame.OnPicture);
                Leave(c);
                break;
        }
    }

    private static void Leave(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }
}
