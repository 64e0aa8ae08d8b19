/*
 * Runs the smithy card: after clearing the card's saints and items, it offers a blacksmith shop
 * that costs an hour and stays on this card, and a line that leaves to card 133 with no time
 * passing.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 135 - "Village Smithy"
/// </summary>
public sealed class VillageSmithy : Card
{
    public const int CardNumber = 135;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 345);
        c.Next = CardNumber;

        c.SetCardSaints(System.Array.Empty<int>());
        c.SetCardItems(System.Array.Empty<int>());

        var menu = this.Menu(c, 0, true);
        menu.Enable(0, 1);

        return menu.Run(
            new MenuLine(
                () =>
                {
                    // c.Next is still this card from Run, so the menu returns after shopping.
                    c.OpenShop(-1, "Blacksmith", 255, 1024);
                    c.PassHours(1);
                },
                OptionHint.Saying("Success is assured."),
                null
            ),
            new MenuLine(
                () =>
                {
                    c.PassHours(0);
                    c.Next = 133;
                },
                OptionHint.Saying("Success is assured."),
                null
            )
        );
    }
}
