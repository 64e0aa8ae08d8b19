/*
 * Runs a merchant encounter that sets four card items and four card saints and enables ten menu
 * slots. All ten slots use an identical line that shows text 0, passes no time and moves to card
 * 98.
 */
using System.Linq;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Offer of a foreign merchant. Every option ends the encounter the same way.
/// </summary>
public sealed class ForeignMerchantOffer : Card
{
    public const int CardNumber = 40;
    private const int Picture = 0;

    private const int NoGo = 98;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);

        var m = Menu(c, 0);
        m.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);

        // Builds ten separate but identical lines, one for each enabled slot.
        var lines = Enumerable.Range(0, 10).Select(_ => LeaveOption(c)).ToArray();
        c.Next = Number;
        return m.Run(lines);
    }

    private static MenuLine LeaveOption(CardContext c) => new(
        () =>
        {
            c.Screen.Text(0);
            c.PassHours(0);
            c.Next = NoGo;
        },
        OptionHint.Saying("Success is assured."));
}
