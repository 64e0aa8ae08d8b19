/*
 * Adds 30 to attribute 6 through AddAttribute(-2, 6, 30), shows one text and leaves through a
 * retreat battle with Next -3.
 */
namespace Jalleren.Cards.Scripts;


public sealed class StoneCrucifix_MineC00 : Card
{
    const int Picture = 0;

    public override int Number => 232;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;

        c.AddAttribute(-2, 6, 30);
        c.Screen.Text(0, TextFrame.BlankPage);
        c.BattleMode = BattleMode.Retreat;
        return c.Next = -3;
    }
}
