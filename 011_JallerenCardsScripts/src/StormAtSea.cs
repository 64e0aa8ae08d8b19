
/*
 * Runs the sea storm card: hanging on either brings the menu back or passes one of three random
 * spans of time and returns to the card saved in State.SavedCard, while praying asks one of four
 * saints. Only the first two menu slots act.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// A Violent Storm at Sea (ordinal 276): the party hangs on and hopes or prays for aid.
/// </summary>
public sealed class StormAtSea : Card
{
    /// <inheritdoc />
    public override int Number => 276;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1);
        c.SetCardSaints(45, 99, 51, 18);
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new MenuLine(_ => HangOnAndHope(c), () => OptionHint.Say("You can always encounter the unknown", -2)),
            new MenuLine(_ => PrayForAid(c), () => OptionHint.Say("Select a person and a saint.", -2)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { })
        );
    }

    private static void HangOnAndHope(CardContext c)
    {
        int roll = c.Random(100);
        if (roll <= 30)
            return; // the menu simply comes back around

        // Rolls 31 to 45 add Random(7) to 68 hours, 46 to 70 add Random(5) to 45, and higher rolls
        // add Random(3) to 22, so lower surviving rolls cost more time.
        if (roll <= 45)
            c.PassHours(c.Random(7) + 68);
        else if (roll <= 70)
            c.PassHours(c.Random(5) + 45);
        else
            c.PassHours(c.Random(3) + 22);

        c.Screen.Text(1, TextFrame.BlankPage);
        c.Next = c.State.SavedCard;
    }

    private static void PrayForAid(CardContext c)
    {
        int member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        int answer = c.InvokeSaint(member, c.CardSaints[c.MenuEntrySlot]);
        if (answer == -1)
            return;

        if (answer == 1)
        {
            // Saints in slots 0 and 1 return to the saved card; slots 2 and 3 only show text and
            // leave Next on this card, as a refusal does.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    c.Screen.Text(3, TextFrame.BlankPage);
                    c.Next = c.State.SavedCard;
                    break;
                case 2:
                case 3:
                    c.Screen.Text(6, TextFrame.BlankPage);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    break;
            }
        }
        else
        {
            c.Screen.Text(5, TextFrame.BlankPage);
        }
    }
}
