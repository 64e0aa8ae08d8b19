namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB0</c> — the village by the <i>Devil's Bridge</i>.
/// Text 0 shows over the picture before the menu. <b>Devil on the
/// bridge</b> goes on to card <c>0xB1</c>; <b>Ride on</b> spends six
/// hours and leaves for the road.
/// </summary>
public sealed class DevilsBridgeVillage : Card
{
    public const int CardNumber = 0xB0;

    private const int Picture = 111;
    private const int DevilOnTheBridge = 0xB1;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        c.SetCardItems();
        c.SetCardSaints();
        c.Screen.Text(0);

        CardMenu menu = Menu(c, 1);
        menu.Enable(0, 1);
        return menu.Run(
            new MenuLine(() => c.Next = DevilOnTheBridge,
                OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(() =>
            {
                // Six hours pass. Clearing the current location leaves for the road (card 12).
                c.PassHours(6);
                c.State.CurrentLocation = -1;
                c.Next = 12;
            }, OptionHint.Saying("Success is assured.", -2)));
    }
}
