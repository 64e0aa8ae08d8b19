/*
 * Gives a ten-line debug menu after resetting state: this location's field 0 is set to 0, the
 * purse to a fixed sum, and display variables, item and saint lists and a random name are filled
 * in. Lines jump to fixed cards, camp and come back here, or set the standing. Because Next starts
 * as this card, lines that leave it unchanged rerun the card.
 */
using Jalleren.Cards;
using Jalleren.Core.Economy;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 0: the test-mode card with the debug menu -- give the party money, a test potion/saint
/// set and a map name, set the standing, camp, or jump to another card.
/// </summary>
public sealed class InitialTestCard : Card
{
    public const int CardNumber = 0;
    private const int Picture = 2, CityEntry = 4, CityPreparingForWar = 115, OverlandMap = 12, EndOfGame = 98;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        var state = c.State;
        Show(c, Picture);
        c.Next = Number;
        state.PreviousCard = CardNumber;
        c.LocationSet(c.Here, 0, 0);
        state.Party.Purse = Money.From(200, 0, 0);
        c.Variables.Money[0] = state.Party.Purse;
        // Field 0 is cleared above and read straight back, so StandingSeen and Numbers[0] both
        // start from the stored 0.
        c.StandingSeen = c.LocationQuery(c.Here, 0);
        c.Variables.Numbers[0] = c.StandingSeen;
        c.Variables.Numbers[1] = 0;
        c.RandomName(c.City.Word(86) + OverlandMap, 0, 0);
        c.SetCardItems(new[] { 95, 96, 101, 97 });
        c.SetCardSaints(new[] { 0, 89, 97, 128 });
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 3, 5, 6, 7, 8, 9);
        menu[2] = OptionState.Shown;
        return menu.Run(new MenuLine[]
        {
            new(() => { c.PassHours(0); c.Next = CityEntry; },             OptionHint.Saying("Success is assured.", -2)),
            new(() => { c.PassHours(0); c.Next = CityPreparingForWar; },   OptionHint.Saying("Success is assured.", -2)),
            new(() => { c.PassHours(0); c.Next = Number; },                OptionHint.Saying("Success is assured.", -2)),
            new(() => { c.PassHours(0); c.Next = OverlandMap; },           OptionHint.Saying("Success is assured.", -2)),
            new(() => { c.Camp(1); c.Next = Number; c.PassHours(0); },     OptionHint.Saying("Try it...you will like it!", -2)),
            new(() => { c.Camp(0); c.Next = Number; c.PassHours(0); },     OptionHint.Saying("Success is assured.", -2)),
            new(() => { SetStanding(c, -99); },                            OptionHint.Saying("Success is assured.", -2)),
            new(() => { SetStanding(c, 0);   },                            OptionHint.Saying("Success is assured.", -2)),
            new(() => { SetStanding(c, 99);  },                            OptionHint.Saying("Success is assured.", -2)),
            new(() => { c.PassHours(0); c.Next = EndOfGame; },             OptionHint.Saying("Success is assured.", -2)),
        });
    }

    /// <summary>
    /// Keeps three copies in step: StandingSeen, the location's field 0 and the displayed
    /// Numbers[0]. Next is not touched, so it stays this card's number and the menu comes back with
    /// the new standing.
    /// </summary>
    private static void SetStanding(CardContext c, int standing)
    {
        c.StandingSeen = standing;
        c.LocationSet(c.Here, 0, standing);
        c.Variables.Numbers[0] = standing;
    }
}
