/*
 * Runs a marching-army encounter with a menu in which options 0, 1 and 3 move on to card 12 and
 * option 2 lets a chosen member invoke one of four saints. A failed prayer sets Next back to 266,
 * so the card runs again.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 266 — The Army on the March.
/// </summary>
public sealed class ArmyOnTheMarch : Card
{
    public override int Number => 266;

    public override int Run(CardContext c)
    {
        Show(c, 286);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3);
        c.Variables.Chosen[0] = c.Leader;

        c.SetCardSaints(111, 52, 130, 131);
        // Option 2 is enabled above, but this line overwrites it with whatever SaintsUsable
        // reports for the saints just set.
        menu[2] = c.SaintsUsable();
        menu.Popup = c.SaintPopupChanceHint;

        return menu.Run(
            new MenuLine(_ => c.Next = 12, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => c.Next = 12, () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => PrayForSafePassage(c), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ =>
            {
                c.Screen.Text(3, TextFrame.OnPicture);
                // Unlike options 0 and 1, this route spends 95 hours before moving on to card 12.
                c.PassHours(95);
                c.Next = 12;
            }, () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => c.PassHours(0), () => OptionHint.Say("Success is assured.", -2)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }));
    }

    private static void PrayForSafePassage(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int faith = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns with Next still 266 from Run. Any result other than -1 or 1 takes
        // the else branch and reruns the card.
        if (faith == -1)
        {
            return;
        }
        if (faith == 1)
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = 12;
        }
        else
        {
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Next = 266;
        }
    }
}
