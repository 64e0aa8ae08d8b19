/*
 * Runs the soldier district scene: it draws the common picture, loads the card's item and saint
 * lists, enables all ten options and runs the menu. Option 0 opens the arms shop and returns to
 * the city streets; every other option shows text 0 and moves to card 4.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 77 — the soldier district, with the arms shop.</summary>
public sealed class SoldiersStreet : Card
{
    /// <summary>
    /// CommonPicture is picture 0; CityEntry is card 4, where every talk option leads.
    /// </summary>
    const int CommonPicture = 0, CityStreets = 23, CityEntry = 4;

    public override int Number => 77;

    public override int Run(CardContext c)
    {
        Show(c, CommonPicture);
        c.Next = Number;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, 128);
        var menu = Menu(c, 0, true);
        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        return menu.Run(
            new MenuLine(_ => VisitTheArmsOutfitter(c),
                () => new OptionHint(100, "Success is assured.", c.Leader), null),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), () => new OptionHint(100, "Success is assured.", c.Leader), null),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => TalkAndLeave(c), OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// Opens shop 1 titled "Arms Outfitter", with the same 255 and 1024 arguments the guild shops
    /// pass.
    /// </summary>
    static void VisitTheArmsOutfitter(CardContext c)
    {
        // PassHours(1) follows the shop, so a visit costs an hour whatever is bought.
        c.OpenShop(1, "Arms Outfitter", 255, 1024);
        c.PassHours(1);
        c.Next = CityStreets;
    }

    static void TalkAndLeave(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CityEntry;
    }
}
