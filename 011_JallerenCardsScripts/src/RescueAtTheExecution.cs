using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 289: rescue at the execution. Shows the picture and the text, sets the
/// card's items and saints, and goes on by day (18) or night (25).
/// </summary>
public sealed class RescueAtTheExecution : Card
{
    public override int Number => 289;

    public override int Run(CardContext c)
    {
        Show(c, 120);
        c.Next = Number;

        // The same item and saint lists as the cells card 286.
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        c.Screen.Text(0, TextFrame.BlankPage);

        // By day to card 18, otherwise to card 25.
        return c.IsDaylight ? 18 : 25;
    }
}
