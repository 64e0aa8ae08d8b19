
/*
 * Runs card 171, a four-way direction choice: the first four OptionFlags entries decide how each
 * direction is offered, and every direction only passes zero hours. c.Next is set to 12 before the
 * choice and returned after it, whatever is picked.
 */
namespace Jalleren.Cards.Scripts;

public sealed class CityLeavingDirection : Card
{
    public const int CardNumber = 171;
    private const int Picture = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 4);
        c.Next = 12;

        OptionState[] list = new OptionState[20];
        for (int i = 0; i < 4; i++)
        {
            list[i] = (OptionState)c.State.OptionFlags[i];
        }

        // Hints for options 0 to 2 name the leader; option 3 passes -2.
        int choice = c.Screen.Choose(0, list, i => OptionHint.ChanceOf(100, (i >= 0 && i <= 2) ? c.Leader : (-2)));

        switch (choice)
        {
            case 0: North(c); break;
            case 1: East(c); break;
            case 2: West(c); break;
            case 3: South(c); break;
        }

        return c.Next;
    }

    private static void North(CardContext c) => c.PassHours(0);
    private static void East(CardContext c) => c.PassHours(0);
    private static void West(CardContext c) => c.PassHours(0);
    private static void South(CardContext c) => c.PassHours(0);
}
