
/*
 * Runs the mad-priest encounter. Run shows the card and keeps its own number in Next as the value
 * that means stay here, then points Next at the lair when dragon-quest fact 9 already exists.
 * Otherwise a three-line menu leads to AttackHim, to a plain exit through 12, or to
 * BecomeHisAcolytes. The battle and the acolyte path can both end in TheDragonReturns, which
 * records the fact Run tests and sends the party to TheLair.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Quest encounter with a mad priest and his acolytes.
/// </summary>
public sealed class MadPriestOfTheHoard : Card
{
    public const int CardNumber = 163;
    private const int Picture = 306;
    private const int TheLair = 153;
    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Run compares Next with this value at the end, so the lair redirect below skips the menu
        // entirely.
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        if (c.Events.FactAnywhere(DragonQuest, 9))
        {
            c.Next = TheLair;
        }

        c.NameToSlot(6, c.DragonDetail(), 1);
        c.SetCardSaints();
        c.SetCardItems();
        // AttackHim returns true only on the dragon-returns path, and then the attack option is
        // set to Shown instead of staying enabled.
        return c.Next != CardNumber
            ? c.Next
            : menu.Run(
                new MenuLine(
                    () => { if (AttackHim(c)) { menu[0] = OptionState.Shown; } },
                    OptionHint.Saying("You can always encounter the unknown", -2)),
                new MenuLine(
                    () => { c.State.CurrentLocation = -1; c.Next = 12; },
                    OptionHint.Saying("Success is assured.")),
                new MenuLine(
                    () => BecomeHisAcolytes(c),
                    OptionHint.Saying("Latin and Religious Training")));
    }

    static void TheDragonReturns(CardContext c)
    {
        ShowPicture(c, 110);
        c.Screen.Text(6, TextFrame.OnPicture);
        // Creates the dragon-quest event carrying 9, the same value Run checks with FactAnywhere,
        // so once it exists Run sends the party straight to TheLair.
        c.Events.Create(-2, c.Here, 0, 28, 9, 0, 0, 26280, 0, DragonQuest);
        c.Events.Update(-1, -1, 28, 3, 4, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);
        c.Next = TheLair;
    }

    static bool AttackHim(CardContext c)
    {
        ShowPicture(c, 307);
        c.Screen.Text(1, TextFrame.OnPicture);
        int acolytes = c.Random(4) + 3;
        int priest = c.Random(5) + 3;
        int count = c.RunBattle(100, -1, 33, 2, priest, 0, 2, acolytes, -1, 0, 0);
        // A battle result below 2 leads to the dragon's return, and the method returns true.
        if (count < 2)
        {
            ShowPicture(c, 189);
            c.Screen.Text(7, TextFrame.OnPicture);
            TheDragonReturns(c);
            return true;
        }

        // Results 2, 3 and 4 each show their own picture and text and then leave through 12;
        // result 4 also zeroes attribute 6.
        switch (count)
        {
            case 2:
                c.DropAway();
                ShowPicture(c, 287);
                c.Screen.Text(8, TextFrame.OnPicture);
                break;
            case 3:
                ShowPicture(c, 110);
                c.Screen.Text(9, TextFrame.OnPicture);
                break;
            case 4:
                c.SetAttribute(-2, 6, 0);
                ShowPicture(c, 13);
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
            // Any other result returns false and leaves Next as it was.
            default:
                return false;
        }

        c.State.CurrentLocation = -1;
        c.Next = 12;
        return false;
    }

    static void BecomeHisAcolytes(CardContext c)
    {
        // BestMember is read right after each PartyMaxSkill call, so Chosen[0] and Chosen[1] keep
        // the member behind each check.
        int skill = c.PartyMaxSkill(11);
        c.Variables.Chosen[0] = c.BestMember;
        int attribute = c.PartyMaxSkill(8);
        c.Variables.Chosen[1] = c.BestMember;
        ShowPicture(c, 331);
        c.Screen.Text(2, TextFrame.OnPicture);
        // Both checks need 60. Skill 70 with attribute 55 fails the second test and returns to
        // this card, and only 60 or more in both reaches TheDragonReturns.
        if (skill < 60)
        {
            ShowPicture(c, Picture);
            c.Screen.Text(3, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = CardNumber;
        }
        else if (attribute < 60)
        {
            ShowPicture(c, 307);
            c.Screen.Text(4, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = CardNumber;
        }
        else
        {
            ShowPicture(c, 332);
            c.Screen.Text(5, TextFrame.OnPicture);
            TheDragonReturns(c);
        }
    }
}
