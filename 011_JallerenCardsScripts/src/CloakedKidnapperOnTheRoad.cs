/*
 * Runs the kidnapper-on-the-road card. Saints 54 and 61 are offered for prayer, and the other
 * options keep the party here or move it to card 12 or 126. The prayer hint shows a low-to-high
 * saint chance range only for menu slots below 3. PrayForAid keeps c.Next at 125 when the appeal
 * fails or is cancelled, so the menu can be used again.
 */
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>Card #125: A cloaked kidnapper on the road - pray to a saint for help, refuse, or track the kidnappers.</summary>
public sealed class CloakedKidnapperOnTheRoad : Card
{
    public const int CardNumber = 125;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        c.SetCardSaints(54, 61);
        var menu = Menu(c, 0);
        // Options 0 and 2 are enabled outright; option 1 depends on whether either saint can be
        // invoked.
        menu.Enable(0, 2);
        menu[1] = c.SaintsUsable();
        menu.DrawsOptions = false;
        return menu.Run(
            new MenuLine(() => c.Next = CardNumber, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => PrayForAid(c), OptionHint.Saying("Select a person and a saint."),
                () => c.MenuSlot < 3
                    ? OptionHint.Say(c.ChanceText(c.SaintChanceLow(c.MenuMember, c.CardSaints[c.MenuEntrySlot]),
                        c.SaintChanceHigh(c.MenuMember, c.CardSaints[c.MenuEntrySlot])), c.MenuMember)
                    : OptionHint.Say("", c.MenuMember)),
            new MenuLine(() => Refuse(c), OptionHint.Saying("Enter Combat")),
            new MenuLine(() => c.Next = 12, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => TrackTheKidnappers(c), () => OptionHint.ChanceOf(100)));
    }

    private static void PrayForAid(CardContext c)
    {
        // Chosen[1] is written before the invocation, even when it then returns -1.
        c.Variables.Chosen[1] = c.MenuMember;
        var result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 ends the action with c.Next still 125. A result of 1 is success, and any
        // other value shows text 3 and stays.
        if (result == -1)
        {
            return;
        }

        if (result == 1)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 12;
        }
        else
        {
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Next = CardNumber;
        }
    }

    private static void Refuse(CardContext c)
    {
        c.PassHours(1);
        c.Screen.Text(4, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 7, 10, -1);
        c.Next = 12;
    }

    private static void TrackTheKidnappers(CardContext c)
    {
        if (c.Random(100) <= 100)
        {
            c.Next = 126;
        }
        else
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            c.Next = 12;
        }
    }
}
