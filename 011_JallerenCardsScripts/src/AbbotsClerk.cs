/*
 * Card 246 shows the clerk and builds a ten-line menu. Which lines are enabled, shown or hidden
 * depends on the last decimal digit of c.Here, on whether c.Here divides by four, on events 98 and
 * 52 recorded here, and on whether the purse covers the donation. The donation is computed once,
 * before the menu runs, and the donation line subtracts that same value. Most actions set c.Next
 * back to 246 so the card repeats. The others hand over to cards 110, 57, 83 or 12.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>The abbot's clerk and the library, alchemists and cells behind him.</summary>
public sealed class AbbotsClerk : Card
{
    public override int Number { get { return 246; } }

    /// <summary>
    /// True when the last decimal digit of Here is 0 to 4; for example 23 gives 3 (devout) and 27
    /// gives 7 (not). C# remainders keep the sign, so a negative Here such as -7 gives -7 and also
    /// counts as devout.
    /// </summary>
    bool Devout(CardContext c) => c.Here % 10 < 5;

    Money Donation(CardContext c)
    {
        // Integer division drops the pfennig remainder; 250 pfennigs count as 2.
        int gulden = (int)(c.State.Party.Purse.TotalPfennigs / 100);
        int bankGulden = (int)(c.State.Party.BankNotes.TotalPfennigs / 100);
        // With 250 pfennigs in the purse, 1000 in bank notes and PresentCount 3, the sum is 2 + 10
        // + 60 = 72, passed as the third argument of Money.From.
        return Money.From(0, 0, gulden + bankGulden + c.PresentCount() * 20);
    }

    public override int Run(CardContext c)
    {
        const int clerkPicture = 262;
        Show(c, clerkPicture);
        // Any line that leaves c.Next unchanged brings the party back to this card.
        c.Next = Number;

        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 8, 9);
        Money donation = Donation(c);
        c.Variables.Money[0] = donation;
        // The donation line is only switched to Shown, not Enabled, when the purse is below the
        // donation.
        if (c.State.Party.Purse < donation) menu[4] = OptionState.Shown;
        if (c.Here % 10 > 4 && c.Here % 10 < 9) menu[1] = OptionState.Hidden;
        if (c.Here % 4 != 0) menu[3] = OptionState.Hidden;
        if (c.EventAtHere(98)) menu[3] = OptionState.Shown;
        if (c.EventAtHere(52)) menu[2] = OptionState.Shown;
        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);
        // The lambda reads c.Leader each time the hint is built, not when the menu is set up.
        Func<OptionHint> noRiskForTheLeader = () => OptionHint.Say("No risk.", c.Leader);

        int choice = menu.Run(
            new MenuLine(_ =>
            {
                // Both saved-card slots get 246 before the hand-over to card 110.
                c.State.SavedCard = 246;
                c.State.SavedCard2 = 246;
                c.Next = 110;
            }, noRiskForTheLeader),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                // The last digit picks the shop: 0 to 4 and 5 to 8 open different shops, and 9
                // shows text 9 on a blank page.
                if (c.Here % 10 < 5) c.OpenShop(-1, "monk", 1036, 1024);
                else if (c.Here % 10 < 9) c.OpenShop(-1, "monk", 11550, 1024);
                else c.Screen.Text(9, TextFrame.BlankPage);
                c.Next = 246;
            }, Assured),
            new MenuLine(p =>
            {
                // On a failed roll nothing happens and c.Next stays 246.
                if (c.Random(100) <= p)
                {
                    c.PassHours(1);
                    ShowPicture(c, 155);
                    c.Screen.Text(1);
                    c.EventHere(52, 168);
                    c.State.SavedCard = 246;
                    c.Next = 57;
                }
            }, delegate
            {
                // BestMember is read right after this call.
                c.PartyMaxSkillSum(12, 11);
                int member = c.BestMember;
                int chance = c.Skill(member, 12) + c.Skill(member, 11) + c.Attribute(member, 4);
                if (Devout(c)) chance += 20;
                // Example: skills 30 and 25 plus attribute 40 give 95. Devout adds 20 for 115,
                // which is clamped to 99.
                return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), member);
            }),
            new MenuLine(p =>
            {
                if (c.Random(100) <= p)
                {
                    ShowPicture(c, 197);
                    c.Screen.Text(2);
                    c.EventHere(98, 168);
                    c.State.SavedCard = 246;
                    c.Next = 83;
                }
                else
                {
                    ShowPicture(c, 302);
                    c.Screen.Text(6);
                    c.EventHere(98, 168);
                    menu[3] = OptionState.Shown;
                    ShowPicture(c, clerkPicture);
                    c.Next = 246;
                }
            }, delegate
            {
                // Only the attribute is divided by three: skills 20 and 15 with attribute 45 give
                // 20 + 15 + 15 = 50.
                int chance = c.Skill(-1, 12) + c.Skill(-1, 7) + c.Attribute(-1, 4) / 3;
                if (Devout(c)) chance += 10;
                return OptionHint.ChanceOf(Math.Clamp(chance, 1, 99), c.Leader);
            }),
            new MenuLine(_ =>
            {
                // This subtracts the value computed before the menu ran, the same one stored in
                // c.Variables.Money[0].
                c.State.Party.Purse = c.State.Party.Purse.Subtract(donation);
                ShowPicture(c, 290);
                if (c.Here % 10 < 5)
                {
                    c.Screen.Text(3);
                    // Loops over five member slots and skips those whose status is Empty.
                    for (int member = 0; member < 5; member++)
                    {
                        if (c.Status(member) != CharacterStatus.Empty)
                            c.AddAttribute(member, 6, c.Skill(member, 8) / 5 + 3);
                    }
                }
                else if (c.Here % 10 < 9)
                {
                    c.Screen.Text(4);
                    for (int member = 0; member < 5; member++)
                    {
                        if (c.Status(member) != CharacterStatus.Empty)
                            c.AddAttribute(member, 6, c.Skill(member, 8) / 6 + 2);
                    }
                }
                else
                {
                    c.Screen.Text(5);
                    c.AddAttribute(-2, 6, 1);
                }
                // At most five hours pass: HoursUntil(18) of 3 passes 3, and 9 passes 5.
                c.PassHours(Math.Min(5, c.HoursUntil(18)));
                ShowPicture(c, clerkPicture);
                c.Next = 246;
            }, noRiskForTheLeader),
            new MenuLine(_ =>
            {
                ShowPicture(c, 290);
                c.Screen.Text(5);
                c.Screens.ItemStore();
                c.PassHours(1);
                c.Next = 246;
            }, noRiskForTheLeader),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ =>
            {
                ShowPicture(c, 353);
                c.Screen.Text(7);
                for (int member = 0; member < 5; member++)
                {
                    if (c.Status(member) != CharacterStatus.Empty)
                    {
                        // Attribute 0 is set to its maximum, while attribute 1 rises by one only
                        // while it is below its maximum.
                        c.SetAttribute(member, 0, c.AttributeMaximum(member, 0));
                        if (c.AttributeMaximum(member, 1) > c.Attribute(member, 1))
                            c.AddAttribute(member, 1, 1);
                    }
                }
                // One hour beyond HoursUntil(5).
                c.PassHours(c.HoursUntil(5) + 1);
                ShowPicture(c, clerkPicture);
                c.Next = 246;
            }, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ =>
            {
                // The leader is stored before text 8 so the choice is set before the hand-over to
                // card 12.
                c.Variables.Chosen[0] = c.Leader;
                ShowPicture(c, 179);
                c.Screen.Text(8);
                c.Next = 12;
            }, Assured));
        return choice;
    }
}
