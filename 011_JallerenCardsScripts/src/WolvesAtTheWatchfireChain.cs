/*
 * Runs card 321, a wolf encounter offering sneaking, fighting or calling a saint, plus a fourth
 * option that is enabled only when fact 6 is known in group 1. A failed sneak, and several later
 * choices, lead into Fight. Results 0 and 1 of Fight add 3 Suspicion and, like a successful sneak
 * or saint, move to card 322. Results 2 to 4 end at card 334.
 */
using Jalleren.Core.Events;
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class WolvesAtTheWatchfireChain : Card
{
    private const int WolvesPicture = 154;
    private const int FieldPicture = 144;
    private const int FlightPicture = 149;
    private const int CloaksFact = 6;

    public override int Number => 321;

    public override int Run(CardContext c)
    {
        Show(c, WolvesPicture);

        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        if (c.Events.FactAnywhere(1, CloaksFact))
            menu[3] = OptionState.Enabled;
        c.SetCardItems();
        c.SetCardSaints(3, 61, 107, 121);
        // Overrides the state that Enable gave slot 2, since that slot is the saint prayer.
        menu[2] = c.SaintsUsable();
        var assured = OptionHint.Saying("Success is assured.");
        // Unlike the closing lines on the sabbat cards, close here starts a fight after text 7,
        // and it fills slots 4, 5, 6 and 8.
        MenuLine close = new(_ =>
        {
            c.Screen.Text(7, TextFrame.OnPicture);
            Fight(c);
        }, assured);

        return menu.Run(
            new MenuLine(chance => SneakPast(c, chance), () => SneakChance(c)),
            new MenuLine(_ =>
            {
                c.Screen.Text(5, TextFrame.OnPicture);
                Fight(c);
            }, OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(_ => CallASaint(c, menu),
                OptionHint.Saying("Select a person and a saint."),
                () => c.SaintPopupChanceHint()),
            new MenuLine(_ => menu.Offer(6, 4, 5, 6, 7, 8), assured),
            close, close,
            close, new MenuLine(_ =>
            {
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = 322;
            }, assured), close,
            new MenuLine(_ => ShowTheFiresAgain(c), assured));
    }

    private static OptionHint SneakChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyAverageSkill(15));

    private static void SneakPast(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-2, 15, 1, 10);
            Card.ShowPicture(c, FieldPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = 322;
        }
        else
        {
            // A failed sneak still calls PracticeSkill, with 0 in place of the 1 passed on
            // success.
            c.PracticeSkill(-2, 15, 0, 10);
            c.Screen.Text(2, TextFrame.OnPicture);
            Fight(c);
        }
    }

    private static void CallASaint(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1)
            return;

        if (saint == 0)
        {
            // A zero result shows text 10, sets slot 2 to OptionState.Shown and keeps play on this
            // card.
            c.Screen.Text(10, TextFrame.OnPicture);
            menu[2] = OptionState.Shown;
            return;
        }

        // Every nonzero result reaches card 322. Slot 1 adds the flight picture and text 9, slots
        // 0, 2 and 3 show text 4, and other slots show nothing.
        switch (c.MenuSlot)
        {
            case 1:
                Card.ShowPicture(c, FlightPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                break;
            case 0 or 2 or 3:
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
        }
        c.Next = 322;
    }

    private static void Fight(CardContext c)
    {
        // The fifth argument is c.Random(2) + 4, so it is drawn again for every fight.
        int result = c.RunBattle(72, -1, 42, 3, c.Random(2) + 4,
            -1, 0, 0, -1, 0, 0);
        switch (result)
        {
            case 0 or 1:
                c.Screen.Text(3, TextFrame.OnPicture);
                // This is the same update as SabbatFieldFacts.Add(c, SabbatFieldFacts.Suspicion,
                // 3): fact 7 in group 1 gains 3.
                c.Events.Update(
                    -1, -1, 28, 7,
                    3, 1, EventUpdate.Add);
                c.Next = 322;
                break;
            case 2 or 3 or 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private static void ShowTheFiresAgain(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = 98;
    }
}
