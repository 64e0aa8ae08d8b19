
/*
 * Runs a site card with options to look about, pray, do the sinful thing or leave. Option 4 has an
 * action and hint but is not enabled here. Praying re-queues the card, and the other enabled
 * options leave for the map.
 */
namespace Jalleren.Cards.Scripts;

public sealed class UnfinishedMcGuffinSite : Card
{
    public override int Number => 255;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3);
        c.SetCardSaints([93, 37, 17, 66]);
        menu[1] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        return menu.Run
        (
            new MenuLine(_ => LookAbout(c), Unknown),
            new MenuLine(_ => Pray(c), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => DoTheSinfulThing(c), Unknown),
            new MenuLine(_ => c.LeaveForTheMap(), Unknown),
            new MenuLine(_ => c.PassHours(0), () => OptionHint.Say("Success is assured.")),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { })
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    private static void LookAbout(CardContext c)
    {
        c.PassHours(1);
        // The steps fall through: 0 and 1 show all three texts, 2 the last two, and 3 only the
        // last; a negative Here gives a negative remainder and none of them. Example: Here 6 gives
        // step 2.
        int step = c.Here % 4;
        if (step is 0 or 1)
        {
            c.Screen.Text(c.PartyLoreLevel() <= 3 ? 4 : 5, TextFrame.OnPicture);
        }
        if (step is 0 or 1 or 2)
        {
            c.Screen.Text(c.PartyLoreLevel() <= 4 ? 8 : 9, TextFrame.OnPicture);
        }
        if (step is 0 or 1 or 2 or 3)
        {
            c.Screen.Text(c.PartyLoreLevel() <= 3 ? 6 : 7, TextFrame.OnPicture);
        }
        c.PassHours(1);
        c.Screen.Text(10, TextFrame.OnPicture);
        c.LeaveForTheMap();
    }

    private static void Pray(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        c.Screen.Text(result == 1 ? 1 : 2, TextFrame.OnPicture);
        c.Next = 255;
    }

    /// <summary>
    /// Costs an hour, lowers skill 9 by 1 and attribute 6 by 10 for target -2, then leaves.
    /// </summary>
    private static void DoTheSinfulThing(CardContext c)
    {
        c.PassHours(1);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.AddSkill(-2, 9, -1);
        c.AddAttribute(-2, 6, -10);
        c.LeaveForTheMap();
    }
}
