/*
 * Starts fight 90 with picture 333 when FactAnywhere(1, 22) holds, otherwise shows picture 231 and
 * turns back; either way Run returns -2.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>Card 350: the choked, poisonous gate of the castle.</summary>
public sealed class GateOfBitterGas : Card
{
    public override int Number => 350;

    public override int Run(CardContext c)
    {
        if (c.Events.FactAnywhere(1, 22))
        {
            Show(c, 333);
            c.Screen.Text(1, TextFrame.OnPicture);
            LastCastle.Fight(c, 90);
        }
        else
        {
            Show(c, 231);
            c.Screen.Text(0, TextFrame.OnPicture);
            LastCastle.TurnBack(c);
        }

        return -2;
    }
}
