/*
 * Card 285 is the third saint list for the flood. Options 0 and 1 jump to cards 283 and 284, and
 * option 2 prays to one of the four saints set here. A successful prayer always ends at card 12. A
 * failure returns to card 283, and -1 re-runs this card.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class FloodSaintsThirdList : Card
{
    public override int Number => 285;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1, 2);
        c.SetCardSaints(18, 21, 89, 97);
        // Here the prayer is option 2, not option 1 as on card 284, so it is this slot that takes
        // the SaintsUsable state.
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new(_ => c.Next = 283, () => OptionHint.Say("No risk.")),
            new(_ => c.Next = 284, () => OptionHint.Say("No risk.")),
            new(_ => Pray(c), () => OptionHint.Say("Select a person and a saint.")),
            new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }));
    }

    private static void Pray(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (success == -1)
            return;
        if (success == 1)
        {
            // Only slot 0 costs one hour. Every other slot costs two, and its text is shown before
            // the time passes.
            if (c.MenuSlot == 0)
            {
                c.PassHours(1);
                c.Screen.Text(2, TextFrame.BlankPage);
            }
            else
            {
                c.Screen.Text(2, TextFrame.BlankPage);
                c.PassHours(2);
            }
            c.Next = 12;
        }
        else
            c.Next = 283;
    }
}
