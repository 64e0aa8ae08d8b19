
namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 287: outside the prison. The party may fight the guards, try to sneak
/// in (on success on to the cells, card 286) or let the time pass.
/// </summary>
public sealed class OutsideThePrison : Card
{
    private const int PrisonPicture = 260;
    private const int GatePicture = 236;

    public override int Number => 287;

    public override int Run(CardContext c)
    {
        c.Screen.Show("$Dunge03", PictureNames.Of(PrisonPicture));
        // Every option that does not set another card leaves the party on this card.
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2);

        c.SetCardItems();
        c.SetCardSaints();

        menu.Popup = () => c.MemberPopupHint("Success is assured.");

        return menu.Run(
            new MenuLine(_ => { Card.ShowPicture(c, PrisonPicture); c.Screen.Text(1, TextFrame.OnPicture); FightTheGuards(c); }),
            new MenuLine(chance => SneakIn(c, chance), () => SneakHint(c)),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => { c.Next = c.IsDaylight ? 18 : 25; }),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()),
            new MenuLine(_ => c.PassHours()));
    }

    /// <summary>
    /// The chance of sneaking in: the average of the party's skills 16 and 15.
    /// </summary>
    private static OptionHint SneakHint(CardContext c)
    {
        // Integer division rounds down. For example, averages of 40 and 61 give 101 / 2 = 50.
        int star = (c.PartyAverageSkill(16) + c.PartyAverageSkill(15)) / 2;
        return OptionHint.ChanceOf(star);
    }

    /// <summary>
    /// Sneaking in: on success the way into the cells (286); otherwise the
    /// fight with the guards.
    /// </summary>
    private static void SneakIn(CardContext c, int chance)
    {
        // A roll at or under the chance lets the party in unseen.
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, GatePicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Next = 286;
        }
        else
        {
            Card.ShowPicture(c, GatePicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            FightTheGuards(c);
        }
    }

    /// <summary>
    /// The fight with the guards: its outcome picks the next card, and the
    /// party's standing here suffers.
    /// </summary>
    private static void FightTheGuards(CardContext c)
    {
        int rounds = c.Random(5) + 3;
        int result = c.RunBattle(19, c.Here + 111, new[] { 3, 1, rounds, 0, 2, 1, -1, 0, 0 });
        // Any result outside 0 to 4 leaves Next as it was, so the party stays on this card.
        switch (result)
        {
            case 0:
                c.ExtendEventHere(18, 30);
                c.Next = 286;
                break;
            case 1:
                c.ReportAway();
                c.ExtendEventHere(18, 30);
                c.ReportAway();
                // Card 1 is entered with the day or night card kept as the one to come back to.
                c.State.SavedCard = c.IsDaylight ? 9 : 10;
                c.Next = 1;
                break;
            case 2:
                c.ReportAway();
                c.State.SavedCard = c.IsDaylight ? 9 : 10;
                c.Next = 1;
                break;
            case 3:
            case 4:
                c.Next = 13;
                break;
        }

        // The standing loss applies whatever the battle's outcome, including results 3 and 4.
        c.AdjustReputation(c.Here, -25, -15);
        // At a standing of -75 or lower, the event is set with 240 instead of 120.
        c.EventHere(17, c.HereQuery(0) > -75 ? 120 : 240);
    }
}
