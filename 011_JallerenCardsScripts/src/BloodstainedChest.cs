
/*
 * Runs card 309 as a one-shot scene: it shows the picture and text 1, puts the battle mode to
 * Retreat, and stores and returns the do-nothing code as the next card. DormantOptions gives the
 * table built from the first text.
 */
namespace Jalleren.Cards.Scripts;

public sealed class BloodstainedChest : Card
{
    private const int Picture = 169;

    public override int Number => 309;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Screen.Text(1, TextFrame.OnPicture);
        c.BattleMode = BattleMode.Retreat;
        return c.Next = CardEventClear.DoNothing;
    }

    internal static MenuLine[] DormantOptions(CardContext c) =>
        CardMenu.FirstTextAndEndTable(
            c,
            "You can always encounter the unknown");
}
