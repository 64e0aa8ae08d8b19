
namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 292: the astrologer's manor. The party may go in (on to card 293),
/// pray for insight or leave for the map.
/// </summary>
public sealed class AstrologersManor : Card
{
    public override int Number => 292;

    public override int Run(CardContext c)
    {
        c.PlayMusic(40);
        Show(c, 163);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2);
        c.Variables.Chosen[0] = c.Leader;
        c.SetCardSaints(37, 53, 67, 93);
        menu[1] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new MenuLine(_ => GoIn(c), () => OptionHint.Say("You can always encounter the unknown")),
            new MenuLine(_ => PrayForInsight(c, menu), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ =>
            {
                c.Screen.Text(1, TextFrame.BlankPage);
                c.Next = 12;
            }, () => OptionHint.Say("No risk.")),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }));
    }

    /// <summary>
    /// Going in: the text depends on whether the manor was visited before;
    /// the visit is then recorded here.
    /// </summary>
    private static void GoIn(CardContext c)
    {
        c.PassHours(1);
        // Read before event 92 is recorded below. Recording it first would always show text 5.
        bool fresh = !c.EventAtHere(92);
        c.Screen.Text(fresh ? 4 : 5, TextFrame.OnPicture);
        c.Next = 293;
        // Recorded on every entry, so only the first visit shows text 4.
        c.EventHere(92, 9999);
    }

    /// <summary>
    /// Praying for insight: if the saint answers, the prayer option hides and
    /// block 2 follows; otherwise block 3.
    /// </summary>
    private static void PrayForInsight(CardContext c, CardMenu menu)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 leaves the menu and card as they were.
        if (result == -1) return;

        if (result == 1)
        {
            menu.Block = 2;
            // After an answered prayer the option hides, so it cannot be prayed again.
            menu[1] = OptionState.Hidden;
        }
        else
        {
            menu.Block = 3;
        }
        // After a prayer the party stays at the manor.
        c.Next = 292;
    }
}
