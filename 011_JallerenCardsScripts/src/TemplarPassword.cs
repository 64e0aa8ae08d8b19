using System;

namespace Jalleren.Cards.Scripts;

public sealed class TemplarPassword : Card
{
    private const int Picture = 168;
    private const int FoesPicture = 185;
    private const int UnusedLineCard = 98;

    public override int Number => 308;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5);
        c.SetCardItems();
        c.SetCardSaints();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ =>
            {
                // The right answer leaves without NoMessage; that flag and the foes picture are
                // the only differences from a wrong one.
                c.Screen.Text(3, TextFrame.OnPicture);
                Leave(c);
            }, stranger),
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ => WrongPassword(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger));
    }

    private static void Leave(CardContext c)
    {
        c.BattleMode = BattleMode.Retreat;
        c.Next = -3;
    }

    private static void WrongPassword(CardContext c)
    {
        ShowPicture(c, FoesPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        // NoMessage is added before Leave, which sets the same Retreat and -3 as the right answer.
        c.CombatFlags |= CombatFlags.NoMessage;
        Leave(c);
    }

    private static void RepeatOpening(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = UnusedLineCard;
    }
}
