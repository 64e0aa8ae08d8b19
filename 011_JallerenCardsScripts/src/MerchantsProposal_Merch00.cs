namespace Jalleren.Cards.Scripts;

/// <summary>
/// The proposals menu, card 39: ten proposals, each of which shows the same
/// page, passes no time and leads to card 98.
/// </summary>
public sealed class MerchantsProposal_Merch00 : Card
{
    public const int CardNumber = 39;
    private const int Picture = 0;
    private const int CannotEnter = 98;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.SetCardItems(new[] { 95, 96, 101, 97 });
        c.SetCardSaints(new[] { Picture, 89, 97, 128 });
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        c.Next = Number;
        return menu.Run(Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c), Proposal(c));
    }

    /// <summary>
    /// Each call builds its own line. All ten are the same, and each replaces the Next that Run set
    /// with card 98.
    /// </summary>
    private static MenuLine Proposal(CardContext c) => new(choose: () =>
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CannotEnter;
    });
}
