/*
 * Runs card 164, a dragon encounter with three options: show the cup, call one of three saints, or
 * climb down. If fact (4, 10) exists anywhere, setup redirects to InsideTheLair and the menu is
 * skipped. Showing the cup records an event and moves into the lair. A completed saint call or
 * climb clears the location and continues to card 12, after either injuries or a saint's picture.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class DragonOnTheCliff : Card
{
    public const int CardNumber = 164;
    private const int Picture = 110;
    private const int ChristinaPicture = 286;
    private const int GodehardPicture = 287;
    private const int GregoryPicture = 323;
    private const int ScorchedPicture = 189;
    private const int InsideTheLair = 153;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);

        // Only Next changes here; the remaining setup still runs, and the redirect takes effect at
        // the check below.
        if (c.Events.FactAnywhere(4, 10))
            c.Next = InsideTheLair;

        c.NameToSlot(6, c.DragonDetail(), 1);

        // Without item 149 the cup option is set to Shown instead of staying enabled.
        if (c.CountItems(-2, 149) == 0)
            menu[0] = OptionState.Shown;

        c.SetCardItems();
        c.SetCardSaints(21, 60, 63);
        menu[1] = c.SaintsUsable();

        if (c.Next != CardNumber)
            return c.Next;

        return menu.Run(
            new MenuLine(
                () => ShowTheCup(c),
                OptionHint.Saying("You can always encounter the unknown")
            ),
            new MenuLine(
                () => CallASaint(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint
            ),
            new MenuLine(
                () => ClimbDown(c),
                OptionHint.Saying("You can always encounter the unknown")
            )
        );
    }

    private static void ShowTheCup(CardContext c)
    {
        c.Screen.Text(1, TextFrame.OnPicture);
        c.Events.Create(-2, c.Here, 0, 28, 10, 0, 0, 26280, 0, 4);
        c.Next = InsideTheLair;
    }

    private static void CallASaint(CardContext c)
    {
        // A result of -1 returns with no text and c.Next still on this card's number.
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1)
            return;

        if (saint != 0)
        {
            switch (c.MenuSlot)
            {
                case 0:
                    ShowPicture(c, ChristinaPicture);
                    c.Screen.Text(2, TextFrame.OnPicture);
                    break;
                case 1:
                    ShowPicture(c, GodehardPicture);
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                case 2:
                    ShowPicture(c, GregoryPicture);
                    c.Screen.Text(4, TextFrame.OnPicture);
                    break;
            }
        }
        else
        {
            // A zero result injures the party instead of showing a saint picture.
            c.Injure(-2, 2, 5, 20);
            ShowPicture(c, ScorchedPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
        }
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void ClimbDown(CardContext c)
    {
        int rolled = 0;
        // Every Able member is injured either way: passing the agility roll gives losses of
        // Random(5) + 10 with a last argument of 1, failing gives Random(25) + 25 with 5.
        // Chosen[0] ends on the last member who passed.
        for (int i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) != CharacterStatus.Able)
                continue;

            int agility = c.EffectiveAgility(i);
            if (c.Random(100) <= agility)
            {
                rolled++;
                c.Variables.Chosen[0] = i;
                int firstLoss = c.Random(5) + 10;
                int secondLoss = c.Random(5) + 10;
                c.Injure(i, secondLoss, firstLoss, 1);
            }
            else
            {
                int firstLoss = c.Random(25) + 25;
                int secondLoss = c.Random(25) + 25;
                c.Injure(i, secondLoss, firstLoss, 5);
            }
        }

        // rolled counts only Able members who passed, while PartySize counts everyone, so text 6
        // needs every member Able and passing: with four members, one not Able and three passing,
        // rolled is 3 and text 9 is shown.
        if (c.PartySize == rolled)
        {
            ShowPicture(c, ChristinaPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
        }
        else if (rolled == 0)
        {
            ShowPicture(c, ScorchedPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
        }
        else if (rolled == 1)
        {
            ShowPicture(c, GodehardPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, GodehardPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
        }

        c.State.CurrentLocation = -1;
        c.Next = 12;
    }
}
