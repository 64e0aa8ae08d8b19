using Jalleren.Cards;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 7: show this card's text, then return to the card visited before it.
/// </summary>
public sealed class ShowTheLastCardText : Card
{
    public const int CardNumber = 7;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // No time passes here, and c.Next is left as it was.
        c.Screen.Text(0, TextFrame.OnPicture);
        return c.State.PreviousCard;   // go back to the card we came from
    }
}
