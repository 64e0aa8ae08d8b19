/*
 * Runs the pardon-selling friar card: it prices a pardon from the party's purse, then offers
 * buying, prayer, threats, violence or walking away. An unanswered prayer for aid reopens the menu
 * with further choices, and the third entry swaps in a new saint list and enables saint and item
 * use. Most paths end in GoOn, which clears the current location and moves to card 12. Refusing or
 * losing against the friar brings the wasting curse, which cuts each member's attributes by an
 * amount that depends on skill 9.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 127 — A FRIAR IS SELLING PARDONS.
/// </summary>
public sealed class FriarSellingPardons : Card
{
    public const int CardNumber = 127;

    private const int Picture = 155;

    private const int PrayerUnanswered = 0;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2);
        long purse = c.State.Party.Purse.TotalPfennigs;
        // An empty purse hides the pardon entirely. A purse of 12 pfennigs or less costs the whole
        // purse.
        if (purse <= 0)
        {
            menu[0] = OptionState.Hidden;
        }
        else if (purse <= 12)
        {
            c.Variables.Money[0] = c.State.Party.Purse;
        }
        else
        {
            // The price is one sixtieth of the purse plus 3 per member, split into units of 240,
            // 12 and 1 pfennig. For example, 6000 pfennigs and four members give 100 + 12 = 112,
            // which becomes From(0, 9, 4).
            int price = (int)(purse / 60) + c.PartySize * 3;
            c.Variables.Money[0] = Money.From(price / 240, price % 240 / 12, price % 12);
        }

        c.SetCardSaints(61, 78, 36);
        c.SetCardItems(101, 102);
        menu[1] = c.SaintsUsable();

        return menu.Run(
        // 1 Buy a pardon.
        [
            new MenuLine(() => BuyAPardon(c),
                OptionHint.Saying("Success is assured.")),
            // 2 Pray for aid.
            new MenuLine(() =>
            {
                // A result of -1 (no saint invoked) and a result of 1 both leave the menu as it
                // is. Only 0 opens the further choices and keeps this prayer on offer.
                if (PrayForAid(c) == PrayerUnanswered)
                {
                    menu.Offer(3, 0, 2);
                    menu[1] = OptionState.Shown;  // Pray for Aid again.
                }
            },
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            // 3 Offers the further choices.
            new MenuLine(() =>
            {
                menu.Offer(2, 3, 4, 5, 6);
                // The saint list is replaced here, so entry 3's prayer draws on a different set
                // from the prayer for aid.
                c.SetCardSaints(61, 78, 115, 117);
                menu[3] = c.SaintsUsable();
                menu[4] = c.ItemsUsable();
            },
                OptionHint.Saying("You can always encounter the unknown")),
            // 4 Pray against the curse.
            new MenuLine(() => PrayAgainstTheCurse(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            // 5 Frighten him.
            new MenuLine(() => FrightenHim(c),
                OptionHint.Saying("You can always encounter the unknown"),
                () => c.MemberPopupHint("Success is assured.")),
            // 6 Attack him.
            new MenuLine(() => Attack(c),
                OptionHint.Saying("Success is assured.")),
            // 7 Leave him cursed.
            new MenuLine(() => LeaveCursed(c),
                OptionHint.Saying("You can always encounter the unknown")),
        ]);
    }

    // ----- Replies ------------------------------------------------------------

    private static void GoOn(CardContext c)
    {
        // Leaving the location before moving to card 12 is what lets the party walk on instead of
        // returning here.
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    // ----- Actions --------------------------------------------------------------

    private static void BuyAPardon(CardContext c)
    {
        // This subtracts the amount stored in Money[0] when the card opened: the computed price,
        // or the whole purse if it was 12 or less.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.Screen.Text(1, TextFrame.OnPicture);
        GoOn(c);
    }

    /// <summary>
    /// Pray for Aid from the friar. Returns -1 when no saint was invoked,
    /// 1 when the prayer succeeded and 0 otherwise.
    /// </summary>
    private static int PrayForAid(CardContext c)
    {
        c.Variables.Chosen[0] = (byte)c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return result;
        }

        if (result == 1)
        {
            // Slots 0 and 1 use text 5 with favour 8. Higher slots use text 4 with favour 9.
            Blessed(c, c.MenuSlot <= 1 ? 5 : 4, c.MenuSlot <= 1 ? 8 : 9);
            GoOn(c);
            return 1;
        }

        return 0;
    }

    /// <summary>Pray against the wasting curse.</summary>
    private static void PrayAgainstTheCurse(CardContext c)
    {
        c.Variables.Chosen[0] = (byte)c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        if (result == 1)
        {
            // Here slots 0 and 1 give text 5 and favour 8, and other slots give text 6 and favour
            // 6. A failed prayer shows text 12 and brings the curse. Either way the party moves
            // on.
            Blessed(c, c.MenuSlot <= 1 ? 5 : 6, c.MenuSlot <= 1 ? 8 : 6);
        }
        else
        {
            c.Screen.Text(12, TextFrame.OnPicture);
            TheWastingCurse(c);
        }

        GoOn(c);
    }

    /// <summary>The reply for a successful prayer; the slot decides the favour.</summary>
    private static void Blessed(CardContext c, int text, int favour)
    {
        int slot = c.MenuSlot;
        // Slots outside 0–3 show nothing and grant nothing, though the caller still moves on.
        if (slot is not (>= 0 and <= 3))
        {
            return;
        }

        c.Screen.Text(text, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 7, 15, 0);
        c.AddAttribute(-2, 6, favour);
    }

    private static void FrightenHim(CardContext c)
    {
        // The item taken is the card item at the chosen slot, from the member chosen in the popup.
        c.TakeItem((int)c.MenuMember, c.CardItems[c.MenuSlot]);
        ShowPicture(c, 189);
        c.Screen.Text(7, TextFrame.OnPicture);
        GoOn(c);
    }

    private static void LeaveCursed(CardContext c)
    {
        c.Screen.Text(8, TextFrame.OnPicture);
        TheWastingCurse(c);
        GoOn(c);
    }

    /// <summary>
    /// The wasting curse: each member loses attributes and attribute maximums
    /// by an amount that shrinks as skill 9 grows.
    /// </summary>
    private static void TheWastingCurse(CardContext c)
    {
        for (int i = 0; i < c.PartySize; i++)
        {
            // With skill 30, loss is 70 / 14 + 1 = 6. Attributes 1 and 0 then drop by 6, attribute
            // 6 by 24, and both maximums by 3. At skill 100 the loss is 1, and the maximums lose
            // nothing because 1 / 2 is 0.
            int loss = (100 - c.Skill(i, 9)) / 14 + 1;
            c.AddAttribute(i, 1, -loss);
            c.AddAttribute(i, 0, -loss);
            c.AddAttribute(i, 6, -(loss * 4));
            c.AddAttributeMaximum(i, 1, -(loss / 2));
            c.AddAttributeMaximum(i, 0, -(loss / 2));
        }
    }

    private static void Attack(CardContext c)
    {
        int result = c.RunBattle(46, -1, new int[] { 13, 1, 7, 32, 1, 1, -1, 0, 0 });

        // Outcome 0 shows the victory picture. Outcomes 1 and 2 rejoin absent members and curse
        // the party. Outcomes 3 and 4 strip items, with different texts.
        switch (result)
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, 286);
                c.Screen.Text(9, TextFrame.OnPicture);
                break;

            case 1:
            case 2:
                c.RejoinAway();
                c.PassHours(1);
                TheWastingCurse(c);
                c.Screen.Text(8, TextFrame.OnPicture);
                break;

            case 3:
                c.PassHours(1);
                c.LoseItems(-2);
                c.Screen.Text(11, TextFrame.OnPicture);
                break;

            case 4:
                c.PassHours(1);
                c.LoseItems(-2);
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
        }

        // Whatever the outcome, every living member loses 2 of skill 9 and 30 of attribute 6 for
        // striking the friar.
        for (int i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) != CharacterStatus.Dead)
            {
                c.AddSkill(i, 9, -2);
                c.AddAttribute(i, 6, -30);
            }
        }

        GoOn(c);
    }
}
