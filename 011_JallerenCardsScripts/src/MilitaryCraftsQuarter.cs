namespace Jalleren.Cards.Scripts;

using System;

using Jalleren.Core.Events;
using Jalleren.Core.World;
using Jalleren.Core.Economy;

/// <summary>
/// Card 23, the Military/Crafts Quarter: the soldiers' road, the quarter's
/// shops, and the streets off it.
/// </summary>
public sealed class MilitaryCraftsQuarter : Card
{
    public const int CardNumber = 23;
    const int Picture = 36, OtherQuarters = 124, Crafts = 26,
        SideStreet = 9, SideStreetAtNight = 10, MainStreet = 6, MainStreetAtNight = 8,
        Specific = 98, Politics = 2;
    /// <summary>
    /// This is only ever set to true, so once a revolt is seen this instance keeps its shops
    /// closed.
    /// </summary>
    private bool _revoltSeen;

    public override int Number => CardNumber;

    /// <summary>The soldiers' road and the quarter's shops; a revolt shutters the shops.</summary>
    public override int Run(CardContext c)
    {
        c.PlayMusic(12); // the Military/Crafts Quarter
        Show(c, Picture);
        if (c.Events.QuestAt(Politics, c.Here)) _revoltSeen = true;
        // The array is sized by SideStreetAtNight (10) so indices 0 to 9 fit. Entry 5 is never
        // enabled.
        var states = new OptionState[SideStreetAtNight];
        states[1] = states[2] = states[3] = states[4] = states[6] = states[7] = states[8] = states[SideStreet] = OptionState.Enabled;
        // The soldiers' road shows only where location query 32 is 1 or 2.
        if (c.LocationQuery(c.Here, 32) != 1 && c.LocationQuery(c.Here, 32) != 2) states[0] = OptionState.Hidden;
        if (c.LocationQuery(c.Here, 4) == 0) states[1] = OptionState.Hidden;
        if (c.LocationQuery(c.Here, 5) == 0) states[2] = OptionState.Hidden;
        if (c.LocationQuery(c.Here, 7) == 0) states[3] = OptionState.Hidden;
        if (c.LocationQuery(c.Here, 6) == 0) states[4] = OptionState.Hidden;
        // Entry 6 shows only while the politics quest is on here.
        if (!c.Events.QuestAt(Politics, c.Here)) states[6] = OptionState.Hidden;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 6, 7, 8, SideStreet);
        foreach (int i in new[] { 0, 1, 2, 3, 4, 6, 7, 8, SideStreet }) menu[i] = states[i];
        c.Next = Number;
        menu.Run([new(() => SoldiersRoad(c), OptionHint.Saying("Success is assured.", -2)),
                  Shop(c, 20, 100, 0, 255, 1024, 75),
                  Shop(c, 19, 90, 2, 15, 0, 79),
                  Shop(c, 18, 95, 3, 192, 1024, 81),
                  Shop(c, 17, 85, 5, 48, 2108, 85),
                  Walk(c, () => Specific),                   // a query-picked site
                  Walk(c, () => OtherQuarters),              // other quarters
                  Walk(c, () => Crafts),                     // the Crafts Quarter
                  Walk(c, () => c.IsDaylight ? SideStreet : SideStreetAtNight), // street by hour
                  Walk(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight)]); // street by hour
        return c.Next;
    }

    private static MenuLine Walk(CardContext c, Func<int> destination) => new(() =>
    {
        c.PassHours(0);
        c.Next = destination();
    }, OptionHint.Saying("Success is assured.", -2));

    private void SoldiersRoad(CardContext c)
    {
        // The parity of host query 33 picks one of two texts.
        c.Screen.Text(c.HereQuery(33) % 2 == 0 ? 1 : 2, TextFrame.BlankPage);
        // This is the same mask Shop builds from 255 and 1024: 255 | (1024 << 16) = 67109119.
        c.Barter(1, 67109119L, "Arms Outfitter");
        c.PassHours(2);
        c.Next = CardNumber;
    }

    // A shop opens by day, when no revolt is on and the party's score stays
    // under the limit; otherwise the closed card for the hour follows.
    private MenuLine Shop(CardContext c, int offset, int limit, int shop, int lowMask, int highMask, int closedCard) => new(() =>
    {
        if (!_revoltSeen && c.IsDaylight)
        {
            int score = c.PartyAverageAttribute(5);
            int reputation = c.HereQuery(0);
            int party = c.PartyGet(4);
            // The first term is 0 to 20. With query 10 and offset 20, 30 % 21 = 9. Party 100 adds
            // 5, reputation 20 adds 10, score 40 adds 40, making 64, which is under 100, so the
            // shop opens. A negative sum wraps to a large ushort and keeps the shop shut.
            if ((ushort)((ushort)((ushort)(c.HereQuery(33) + offset) % 21) + party / 20 + reputation / 2 + score) < limit)
            {
                // lowMask fills the low 16 bits and highMask the next 16.
                c.Barter(shop, (ushort)lowMask | ((long)(ushort)highMask << 16), null);
                c.PassHours(1);
                c.Next = CardNumber;
                return;
            }
        }
        // The closed card is closedCard by day and the next number at night, for example 75 or 76.
        c.Next = c.IsDaylight ? closedCard : closedCard + 1;
    }, OptionHint.Saying("Success is assured.", -2));
}
