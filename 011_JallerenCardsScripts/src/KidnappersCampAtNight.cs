/*
 * Runs the kidnappers' night camp card, where the party can implore a saint, use a potion, act in
 * other ways, leave or steal away. Saint and item entries are enabled only when the card's saints
 * or items are usable. Imploring a saint and stealing away both practise skill 9 and move the
 * party to card 12 on success. Several entries only show a reply text and leave the card in place.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 126 — KIDNAPPERS' CAMP AT NIGHT.
/// </summary>
public sealed class KidnappersCampAtNight : Card
{
    public const int CardNumber = 126;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        c.SetCardItems(95, 101, 97, 98);
        c.SetCardSaints(35, 108, 98);
        CardMenu menu = Menu(c, 0);
        // Entries 1 and 2 depend on usable saints and items. Entry 0 and entries 3 and 4 are
        // always on.
        menu.Enable(0, 3, 4);
        menu[2] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();

        return menu.Run(
        [
            new MenuLine(() => { }, () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(() => ImploreASaint(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            new MenuLine(() => c.Screen.Text(5, TextFrame.OnPicture),
                OptionHint.Saying("Select a person and a potion."),
                () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(() => c.Screen.Text(6, TextFrame.OnPicture),
                OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(() => c.Next = 12, OptionHint.Saying("No risk.")),
            new MenuLine(() => c.Screen.Text(7, TextFrame.OnPicture),
                OptionHint.Saying("Success is assured.")),
            new MenuLine(() => StealAway(c),
                OptionHint.Saying("Success is assured.")),
        ]);
    }

    // ----- Actions --------------------------------------------------------------

    /// <summary>
    /// Implore a saint: on success the party moves on (reply 12); otherwise the
    /// card stays.
    /// </summary>
    private static void ImploreASaint(CardContext c)
    {
        // Unlike the other cards' prayers, the chosen member goes into Chosen[1], and it is set
        // before the saint is invoked.
        c.Variables.Chosen[1] = (byte)c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 means no saint was invoked, so neither the text nor Next changes.
        if (result is -1)
        {
            return;
        }

        if (result == 1)
        {
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(-2, 9, 7, 10, -1);
            c.Next = 12;
        }
        else
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = CardNumber;
        }
    }

    /// <summary>Steal away; reply 12.</summary>
    private static void StealAway(CardContext c)
    {
        c.Screen.Text(11, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 7, 10, -1);
        c.Next = 12;
    }

    /// <summary>
    /// Leave the Camp: an hour passes, then reply 12.
    /// </summary>
    internal static void LeaveTheCamp(CardContext c)
    {
        // The hour passes before the text, so the reply appears at the later time.
        c.PassHours(1);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.PracticeSkill(-2, 9, 7, 10, -1);
        c.Next = 12;
    }
}
