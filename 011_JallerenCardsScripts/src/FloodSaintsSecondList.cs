/*
 * Card 284 offers a second set of four saints during the flood. Option 0 goes to card 283, option
 * 2 re-runs this card, and option 1 prays. Pray invokes the saint in the chosen menu entry for the
 * chosen member. On success it passes time and moves to card 12; any other result except -1 sends
 * play back to card 283.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class FloodSaintsSecondList : Card
{
    public override int Number => 284;

    public override int Run(CardContext c)
    {
        Show(c, 253);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1, 2);
        c.SetCardSaints(112, 60, 63, 80);
        // This replaces the Enabled state given to option 1 on the line above with whatever
        // SaintsUsable reports.
        menu[1] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new(_ => c.Next = 283, () => OptionHint.Say("No risk.")),
            new(_ => Pray(c), () => OptionHint.Say("Select a person and a saint.")),
            new(_ => c.Next = 284, () => OptionHint.Say("No risk.")),
            new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }));
    }

    private static void Pray(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves c.Next at this card's own number, set in Run, so the card simply
        // runs again.
        if (success == -1)
            return;
        if (success == 1)
        {
            // Slots 0 and 1 cost one hour. Slots 2 and 3 cost c.Random(4) + 23 hours, so a roll of
            // 2 gives 25.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    c.PassHours(1);
                    c.Screen.Text(2, TextFrame.BlankPage);
                    c.Next = 12;
                    break;
                case 2:
                case 3:
                    c.Screen.Text(2, TextFrame.BlankPage);
                    c.PassHours(c.Random(4) + 23);
                    c.Next = 12;
                    break;
            }
        }
        else
            c.Next = 283;
    }
}
