namespace Jalleren.Cards.Scripts;

/// <summary>Card 349: the bitter-honey ambush, gaining the bottle of Wormwood honey.</summary>
public sealed class WormwoodHoney : Card
{
    private const int BottleOfHoney = 142;

    public override int Number => 349;

    public override int Run(CardContext c)
    {
        Show(c, 312);
        c.Next = Number;
        c.AddItem(-1, BottleOfHoney);
        c.Screen.Text(0, TextFrame.OnPicture);
        // OR keeps the castle flags already set by other cards.
        c.LastCastleFlags |= 1028;
        LastCastle.Fight(c, 87);
        // Returns Next as Fight left it, not necessarily this card's number.
        return c.Next;
    }
}
