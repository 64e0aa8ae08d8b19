/*
 * Card 243 is the lord's hall; it decides whether the lord is cruel with the same parity test as
 * card 242. Conversation lines either open the castle shop or roll for text. The saint line and
 * the overnight line give different text, and the overnight line a different next card, for a
 * cruel lord. Most lines set c.Next to 243 so the hall repeats; the overnight and rest lines go to
 * 244 or 12.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>A guest in the castle hall of the lord.</summary>
public sealed class GuestOfTheCastleLord : Card
{
    public override int Number { get { return 243; } }

    bool LordIsCruel(CardContext c) => ((c.State.Party.Seed + c.Here) & 1) != 0;

    public override int Run(CardContext c)
    {
        const int hallPicture = 260;

        Show(c, hallPicture);
        c.Next = Number;

        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 7);
        c.SetCardSaints(41, 46, 64, 37);
        menu[2] = c.SaintsUsable();
        if (c.HereQuery(0) < 0) menu[0] = OptionState.Shown;
        menu.Popup = () => c.SaintPopupChanceHint();

        OptionHint ConversationHint()
        {
            // Skill 35 against attribute 25 doubled to 50 gives 50, then clamped to 1 to 99.
            int chance = Math.Clamp(Math.Max(c.Skill(-1, 10), c.Attribute(-1, 5) * 2), 1, 99);
            return OptionHint.ChanceOf(chance, c.Leader);
        }
        static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

        int choice = menu.Run(
            new MenuLine(_ =>
            {
                // Only a cruel lord opens the shop; otherwise an hour passes and text 9 is shown.
                if (LordIsCruel(c)) c.OpenShop(-1, "castle", 8237, 0);
                else
                {
                    c.PassHours(1);
                    ShowPicture(c, 293);
                    c.Screen.Text(9);
                    ShowPicture(c, hallPicture);
                }
                c.Next = 243;
            }, ConversationHint),
            new MenuLine(p =>
            {
                // The two hours pass before the roll, so they are spent even on failure, which
                // shows text 15.
                c.PassHours(2);
                if (c.Random(100) <= p)
                {
                    if (LordIsCruel(c)) { ShowPicture(c, 26); c.Screen.Text(10); }
                    else { ShowPicture(c, 356); c.Screen.Text(4); }
                }
                else c.Screen.Text(15);
                menu[1] = OptionState.Shown;
                ShowPicture(c, hallPicture);
                c.Next = 243;
            }, ConversationHint),
            new MenuLine(_ =>
            {
                c.Variables.Chosen[0] = c.MenuMember;
                int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
                // A result of -1 returns before any hours pass.
                if (result == -1) return;
                c.PassHours(2);
                // A result of 0 shows text 7; any other result shows text 8 or text 6, depending
                // on the lord.
                if (result == 0) { ShowPicture(c, 16); c.Screen.Text(7); }
                else if (LordIsCruel(c)) { ShowPicture(c, 26); c.Screen.Text(8); }
                else { ShowPicture(c, 290); c.Screen.Text(6); }
                ShowPicture(c, hallPicture);
                c.Next = 243;
            }, () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ =>
            {
                if (LordIsCruel(c))
                {
                    ShowPicture(c, 100);
                    c.Screen.Text(13);
                    c.PracticeSkill(c.Leader, 9, 1, 20, 2);
                    // A cruel lord passes the hours until 18 by day, or one hour otherwise, then
                    // goes to card 244.
                    c.PassHours(c.IsDaylight ? c.HoursUntil(18) : 1);
                    c.Next = 244;
                }
                else
                {
                    // With a kind lord, attribute 6 rises by 20 for member -2, and the party waits
                    // until hour 5 before card 12.
                    c.AddAttribute(-2, 6, 20);
                    c.PracticeSkill(c.Leader, 9, 1, 20, -1);
                    ShowPicture(c, 286);
                    c.Screen.Text(14);
                    c.PassHours(c.HoursUntil(5));
                    c.Next = 12;
                }
            }, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => { }, Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ =>
            {
                // One hour beyond HoursUntil(5), then card 12.
                c.PassHours(c.HoursUntil(5) + 1);
                c.Next = 12;
            }, Assured),
            new MenuLine(_ => c.PassHours(0), Assured),
            new MenuLine(_ => c.PassHours(0), Assured));
        return choice;
    }
}
