
/*
 * Runs card 315 without a menu: a roll against the party's best Perception times three halves
 * picks either texts 0 to 2 or text 3. It then returns the do-nothing code after setting Retreat,
 * without storing it in Next.
 */
namespace Jalleren.Cards.Scripts;

public sealed class OverheardPreceptor : Card
{
    private const int HallPicture = 178;

    public override int Number => 315;

    public override int Run(CardContext c)
    {
        Show(c, HallPicture);
        // The chance is the best Perception times 3, then halved with integer division. Perception
        // 15 gives 45 / 2 = 22, and a roll of 22 or less succeeds.
        if (c.PartyMaxAttribute((int)Core.Characters.Attribute.Perception) * 3 / 2 >= c.Random(100))
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
        }
        else
        {
            c.Screen.Text(3, TextFrame.OnPicture);
        }

        c.BattleMode = BattleMode.Retreat;
        return CardEventClear.DoNothing;
    }

    internal static MenuLine[] DormantOptions(CardContext c) =>
        CardMenu.FirstTextAndEndTable(
            c,
            "You can always encounter the unknown");
}
