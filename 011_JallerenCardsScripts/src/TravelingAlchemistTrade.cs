
/*
 * Runs card 166, a trade: one offered item is drawn at random from fourteen and named into slot 0,
 * and two wanted items are drawn from four candidates each. Trading takes the selected wanted item
 * from the chosen member, gives the offered item, rechecks whether another trade is possible and
 * stays on this card; leaving continues to card 12. The offered item lives in _offered because the
 * trade action runs after Run assigned it, and each Run overwrites it.
 */
namespace Jalleren.Cards.Scripts;

public sealed class TravelingAlchemistTrade : Card
{
    public const int CardNumber = 166;
    private const int Picture = 105;
    private int _offered;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        int wantedItem;
        int item;
        switch (c.Random(14))
        {
            case 0: item = 95; break;
            case 1: item = 96; break;
            case 2: item = 101; break;
            case 3: item = 97; break;
            case 4: item = 104; break;
            case 5: item = 98; break;
            case 6: item = 105; break;
            case 7: item = 108; break;
            case 8: item = 111; break;
            case 9: item = 112; break;
            case 10: item = 113; break;
            case 11: item = 114; break;
            case 12: item = 115; break;
            // Random(14) results not matched by cases 0 to 12 fall through to item 116.
            default: item = 116; break;
        }

        _offered = item;
        c.NameToSlot(0, _offered, 0);

        item = c.Random(4) switch
        {
            0 => 102,
            1 => 99,
            2 => 103,
            _ => 100,
        };

        wantedItem = item;
        item = c.Random(4) switch
        {
            0 => 106,
            1 => 107,
            2 => 109,
            _ => 110,
        };

        int otherWantedItem = item;
        c.SetCardSaints();
        c.SetCardItems(wantedItem, otherWantedItem);

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(1);
        menu[0] = c.ItemsUsable();

        if (c.Next != CardNumber)
            return c.Next;

        return menu.Run(
            new MenuLine(
                () =>
                {
                    c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
                    c.AddItem(c.MenuMember, _offered);
                    // Rechecked after each trade, since the member may no longer hold a wanted
                    // item.
                    menu[0] = c.ItemsUsable();
                    c.Next = CardNumber;
                },
                OptionHint.Saying("No risk."),
                () => c.MemberPopupHint("No risk.")
            ),
            new MenuLine(
                () =>
                {
                    c.State.CurrentLocation = -1;
                    c.Next = 12;
                },
                OptionHint.Saying("Success is assured.")
            )
        );
    }
}
