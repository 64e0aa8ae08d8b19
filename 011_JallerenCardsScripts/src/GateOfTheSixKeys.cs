/*
 * Card 358 shows the open gate and sets up battle against enemy 93 with a random seed when all six
 * keys are carried, otherwise shows the shut gate with battle mode 1; both paths set the next card
 * and return -2. Keys 144 and 145 are the items FamineHorseman and LancersOfWar hand out.
 */
using System.Linq;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class GateOfTheSixKeys : Card
{
    public override int Number => 358;

    private const int Picture = 0;
    private const int ShutGate = 257;
    private const int OpenGate = 259;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        if (HasAllSixKeys(c))
        {
            ShowPicture(c, OpenGate);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.BattleMode = 0;
            c.BattleEnemy = 93;
            c.BattleSeed = c.Random(1000);
        }
        else
        {
            ShowPicture(c, ShutGate);
            c.Screen.Text(0, TextFrame.OnPicture);
            c.BattleMode = 1;
        }
        c.Next = -2;
        return -2;
    }

    /// The gate opens only when the party carries every one of the six keys.
    private static bool HasAllSixKeys(CardContext c)
    {
        int[] keys = [143, 140, 142, 141, 144, 145];
        return keys.All(key => c.CountItems(-2, key) != 0);
    }
}
