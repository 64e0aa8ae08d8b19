using System;

namespace Jalleren.Cards.Scripts;

public sealed class HallOfHorns : Card
{
    private const int Picture = 180;
    private const int TrapDisarmedFact = 27;
    private const int UnusedLineCard = 98;

    public override int Number => 310;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        c.SetCardItems();
        c.SetCardSaints(3, 69, 57, 53);
        menu[6] = c.SaintsUsable();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(_ =>
            {
                c.BattleMode = BattleMode.Retreat;
                c.Next = CardEventClear.DoNothing;
            }, stranger),
            new MenuLine(_ => TwistTheHorns(c), stranger),
            new MenuLine(_ => TwistTheHorns(c), stranger),
            new MenuLine(_ => TwistTheStagHorns(c), stranger),
            new MenuLine(_ => TwistTheHorns(c), stranger),
            new MenuLine(_ => TwistTheHorns(c), stranger),
            new MenuLine(_ => Pray(c),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger));
    }

    private static void TwistTheHorns(CardContext c)
    {
        c.Screen.Text(1, TextFrame.OnPicture);
        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private static void TwistTheStagHorns(CardContext c)
    {
        // The event carries 1 in its last position, which matches the tag TiltingFloorTrap passes
        // to FactAnywhere when it looks up TrapDisarmedFact.
        c.Events.Create(CardEventClear.DoNothing, c.Here, 0, 28, TrapDisarmedFact, 0, 0, 9999, 0, 1);
        // Apart from that event, this line looks exactly like the other horns to the player.
        TwistTheHorns(c);
    }

    private static void Pray(CardContext c)
    {
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A -1 result returns with no text. A zero result shows text 5, and neither case changes
        // Next or BattleMode.
        if (saintEffect == -1)
            return;
        if (saintEffect == 0)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            return;
        }

        // Slots 0 and 1 share text 2, and a slot outside 0 to 3 shows nothing.
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                c.Screen.Text(2, TextFrame.OnPicture);
                break;
            case 2:
                c.Screen.Text(3, TextFrame.OnPicture);
                break;
            case 3:
                c.Screen.Text(4, TextFrame.OnPicture);
                break;
        }
    }

    private static void RepeatOpening(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = UnusedLineCard;
    }
}
