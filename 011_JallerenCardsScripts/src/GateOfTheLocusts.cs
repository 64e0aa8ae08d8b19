/*
 * Works like card 350 but with picture 336 and fight 92 when FactAnywhere(1, 22) holds, otherwise
 * picture 231 and turning back; Run returns -2.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>Card 354: the locusts at the gate of the castle.</summary>
public sealed class GateOfTheLocusts : Card
{
    public override int Number => 354;

    public override int Run(CardContext c)
    {
        if (c.Events.FactAnywhere(1, 22))
        {
            Show(c, 336);
            c.Screen.Text(1, TextFrame.OnPicture);
            LastCastle.Fight(c, 92);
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
