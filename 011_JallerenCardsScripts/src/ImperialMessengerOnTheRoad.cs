namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB3</c> — a messenger on the road. Two choices:
/// <list type="bullet">
///   <item><b>What did the man say?</b> — the message on a blank
///   page (text 1); the card stays.</item>
///   <item><b>Ride on.</b></item>
/// </list>
/// </summary>
public sealed class ImperialMessengerOnTheRoad : Card
{
    public const int CardNumber = 0xB3;
    private const int Picture = 0;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        c.SetCardItems();
        c.SetCardSaints();

        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1);
        return menu.Run(
            new MenuLine(() => c.Screen.Text(1, TextFrame.BlankPage), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => c.Next = 12, OptionHint.Saying("Success is assured.", -2)));
    }
}
