/*
 * Card 364 shows text 0, sets battle mode 1 and returns -3, where EmptyPrisonCell returns -2.
 * DormantOptions builds ten identical lines, since the index is ignored.
 */
using System.Linq;

namespace Jalleren.Cards.Scripts;

public sealed class FortressGuardDesk : Card
{
    public override int Number => 364;

    private const int Picture = 0;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        c.Screen.Text(0, TextFrame.OnPicture);
        c.BattleMode = 1;
        return -3;
    }

    internal static MenuLine[] DormantOptions(CardContext c)
    {
        return Enumerable.Range(0, 10)
            .Select(index => new MenuLine(
                _ => CardMenu.ShowFirstTextAndEnd(c, false),
                OptionHint.Saying(CardTexts.SuccessAssured),
                () => c.MemberPopupHint(CardTexts.SuccessAssured)))
            .ToArray();
    }
}
