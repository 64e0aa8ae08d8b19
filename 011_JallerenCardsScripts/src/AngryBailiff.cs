using System.Linq;
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 104: the angry bailiff (trouble with the law). Ten
/// descriptive options that all pass no time and continue to card 98.
/// </summary>
public sealed class AngryBailiff : Card
{
    private const string BailiffPicture = "smars2";
    private const int NotWorkingYet = 98;

    public override int Number => 104;

    public override int Run(CardContext c)
    {
        // The picture is chosen by name here, not by number through Show.
        c.Screen.Show(Name, BailiffPicture);
        c.Next = Number;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        // Ten identical options are built, each leading to card 98.
        return menu.Run(Enumerable.Range(0, 10)
            .Select(_ => new MenuLine(__ => Leave(c), OptionHint.Saying("Success is assured.", -2),
                popup: null))
            .ToArray());
    }

    private static void Leave(CardContext c)
    {
        // No time passes before the game moves on to the "not working yet" card.
        c.PassHours(0);
        c.Next = NotWorkingYet;
    }
}
