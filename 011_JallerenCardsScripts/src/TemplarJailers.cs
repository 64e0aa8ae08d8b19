using System;

namespace Jalleren.Cards.Scripts;

public sealed class TemplarJailers : Card
{
    private const int Picture = 167;
    private const int KnightPicture = 168;
    private const int SecretDoorPicture = 185;
    private const int EscapePicture = 186;
    private const int UnusedLineCard = 98;

    public override int Number => 306;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3);
        c.SetCardItems(95, 96, 97, 101);
        c.SetCardSaints(21, 78, 106, 108);
        // The potion and prayer lines are narrowed to what the party actually holds from the lists
        // just set.
        menu[3] = c.ItemsUsable();
        menu[2] = c.SaintsUsable();

        Func<OptionHint> stranger = OptionHint.Saying("You can always encounter the unknown");
        return menu.Run(
            new MenuLine(_ => Submit(c), stranger),
            new MenuLine(_ =>
            {
                // Only the plain escape adds NoMessage, and it does so before Escape runs.
                c.CombatFlags |= CombatFlags.NoMessage;
                Escape(c);
            }, stranger),
            new MenuLine(_ => Pray(c, menu),
                OptionHint.Saying("Select a person and a saint."), c.SaintPopupChanceHint),
            new MenuLine(_ => ThrowPotion(c),
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("You can always encounter the unknown")),
            new MenuLine(_ =>
            {
                ShowPicture(c, SecretDoorPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                Escape(c);
            }, stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger),
            new MenuLine(_ => RepeatOpening(c), stranger));
    }

    private static void Escape(CardContext c)
    {
        c.BattleMode = BattleMode.Retreat;
        c.BattleEnemy = 8;
        c.Next = CardEventClear.DoNothing;
    }

    private static void Submit(CardContext c)
    {
        // The party loses items, with -2 as the argument, then goes through the same exit as the
        // other escapes.
        c.LoseItems(-2);
        c.Screen.Text(3, TextFrame.OnPicture);
        Escape(c);
    }

    private static void Pray(CardContext c, CardMenu menu)
    {
        // A -1 result returns with nothing changed. A zero result shows text 8 and sets Block to
        // 1.
        int saintEffect = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saintEffect == -1)
            return;

        if (saintEffect == 0)
        {
            c.Screen.Text(8, TextFrame.OnPicture);
            menu.Block = 1;
            return;
        }

        switch (c.MenuSlot)
        {
            case 0:
                ShowPicture(c, EscapePicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                Escape(c);
                break;
            case 1:
                ShowPicture(c, KnightPicture);
                c.Screen.Text(5, TextFrame.OnPicture);
                // The knight picture is replaced by the main picture again before the menu
                // resumes.
                ShowPicture(c, Picture);
                menu.Block = 1;
                menu[4] = OptionState.Enabled;
                break;
            case 2:
                c.Screen.Text(6, TextFrame.OnPicture);
                menu.Block = 1;
                menu[4] = OptionState.Enabled;
                break;
            case 3:
                ShowPicture(c, EscapePicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                Escape(c);
                break;
        }
    }

    private static void ThrowPotion(CardContext c)
    {
        // The chosen slot's item is taken from the chosen member, and every potion leads to the
        // same escape with text 9.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        ShowPicture(c, EscapePicture);
        c.Screen.Text(9, TextFrame.OnPicture);
        Escape(c);
    }

    private static void RepeatOpening(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = UnusedLineCard;
    }
}
