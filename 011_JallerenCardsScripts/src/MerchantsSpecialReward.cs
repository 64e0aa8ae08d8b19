/*
 * Shows the merchant's offer card with ten options. Every option shows text 0, calls PassHours
 * with 0 and moves to card 98. Before the menu runs, the card's item list and saint list are each
 * set to four entries. The popup stores the member under the menu in Chosen[0] before building its
 * hint.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class MerchantsSpecialReward : Card
{
    /// <summary>
    /// cs room 173 - Merchant's "special reward" offer.
    /// </summary>
    public const int CardNumber = 173;
    private const int Picture = 347;
    private const int NextCard = 98;

    /// <inheritdoc />
    public override int Number => CardNumber;

    /// <inheritdoc />
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        // The popup is a lambda, so c.MenuMember is read each time the popup is raised, not at the
        // moment of assignment.
        menu.Popup = () => ItemLineHint(c, c.MenuMember);
        c.SetCardItems(new[] { 95, 96, 101, 97 });
        c.SetCardSaints(new[] { 0, 89, 97, 128 });
        return menu.Run(
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => Leave(c), OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// All ten menu lines share this action, so which option is picked does not change the result
    /// here.
    /// </summary>
    private static void Leave(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = NextCard;
    }

    /// <summary>
    /// As a side effect, writes the member into Chosen[0] before returning a hint tied to that same
    /// member.
    /// </summary>
    private static OptionHint ItemLineHint(CardContext c, int member)
    {
        c.Variables.Chosen[0] = member;
        return OptionHint.Say("Success is assured.", member);
    }
}
