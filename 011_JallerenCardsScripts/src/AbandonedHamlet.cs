/*
 * Runs one card. If location query 32 for the current place has bit 32 set, it shows a text, sets
 * the current location to -1 and returns card 12 without a menu. Otherwise it clears the card's
 * saints and items and offers two lines, and both lead to card 12.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 136 - "Abandoned Hamlet"
/// </summary>
public sealed class AbandonedHamlet : Card
{
    public const int CardNumber = 136;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 128);
        c.Next = CardNumber;

        if ((c.LocationQuery(c.Here, 32) & 32) != 0)
        {
            c.Screen.Text(0x03, TextFrame.OnPicture);
            c.State.CurrentLocation = -1;
            // Returning here skips the menu entirely, so no saints or items are set on this path.
            return c.Next = 12;
        }

        c.SetCardSaints(System.Array.Empty<int>());
        c.SetCardItems(System.Array.Empty<int>());

        var menu = this.Menu(c, 0, true);
        menu.Enable(0, 1);

        return menu.Run(
            new MenuLine(
                () =>
                {
                    c.Screen.Text(0x01, TextFrame.OnPicture);
                    // The first line costs four hours; the second leaves with no time passing.
                    c.PassHours(4);
                    c.Next = 12;
                },
                OptionHint.Saying("No risk."),
                null
            ),
            new MenuLine(
                () =>
                {
                    c.PassHours(0);
                    c.Next = 12;
                },
                OptionHint.Saying("Success is assured."),
                null
            )
        );
    }
}
