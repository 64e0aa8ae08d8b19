using System;
using Jalleren.Cards;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 6: walking down the main street -- the square, fortress, market, church, business, other gate,
/// docks, inn and other places, with a hostile watch that may challenge the party on the way.
/// </summary>
public sealed class MainStreet : Card
{
    public const int CardNumber = 6;
    private const int Picture = 14, NoticePicture = 22;
    private const int Challenged = 1, SideStreet = 9, CitySquare = 18, Church = 19, Business = 20, Market = 21;
    private const int Fortress = 27, Inn = 29, InnAtNight = 30, Docks = 31, OtherGate = 33, OtherGateAtNight = 34, Places = 58, Closed = 81;
    private const int Politics = 2;
    /// <summary>
    /// Shared by Run and the line lambdas; it is reset on every Run, and 0 means no line can be
    /// spotted.
    /// </summary>
    private int _watchfulness;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        Show(c, Picture);
        OptionState DayOnly(int building) => c.HereQuery(building) == 0 ? OptionState.Hidden : OptionState.Enabled;
        OptionState docks = DayOnly(16), inn = DayOnly(15), notice = DayOnly(17), square = DayOnly(CitySquare);
        OptionState closed = c.EventTypeAtHere(Closed, 0) ? OptionState.Shown : OptionState.Enabled;
        c.StandingSeen = c.HereQuery(0);
        _watchfulness = c.Hostile() ? c.LocalPrice(35, Business) : 0;
        c.Variables.Money[0] = Money.From(0, 0, 1);
        // In a city whose politics fact 0 is -1, the notice appears on about 35 rolls out of 100.
        if (c.Events.FactValue(Politics, 0, c.Here) == -1 && c.Random(100) < 35) { ShowPicture(c, NoticePicture); c.Screen.Text(1, TextFrame.OnPicture); }
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu[0] = docks; menu[1] = inn; menu[2] = notice; menu[5] = closed; menu[6] = square;

        c.Next = Number;
        // The value menu.Run returns becomes the default next card in AfterTheChoice unless
        // politics override it.
        int chosen = menu.Run(new MenuLine[]
        {
            Walk(c, CitySquare, 10, false), Walk(c, Fortress, 10, false), Walk(c, Market, 10, true), Walk(c, Church, Business, true),
            Walk(c, Business, Business, true), new(chance => GoIfUnseen(c, chance, c.IsDaylight ? Inn : InnAtNight, true), () => Safety(InnAtNight)),
            Walk(c, Docks, Business, true), new(() => { c.PassHours(0); c.Next = SideStreet; }, () => Safety(InnAtNight)),
            new(chance => GoIfUnseen(c, chance, c.IsDaylight ? OtherGate : OtherGateAtNight, false), () => Safety(Business)),
            Walk(c, Places, InnAtNight, true),
        });
        return StreetPolitics.AfterTheChoice(c, CardNumber, chosen, mainStreetByDay: true);
    }

    /// <summary>
    /// The leastChance argument is a floor for the displayed chance; the card constants passed for
    /// it act only as numbers.
    /// </summary>
    private MenuLine Walk(CardContext c, int place, int leastChance, bool passTime = true) =>
        new(chance => GoIfUnseen(c, chance, place, passTime), () => Safety(leastChance));

    /// <summary>
    /// Worked: watchfulness 85 with floor 20 gives 100-85 = 15, raised to 20; watchfulness 0 shows
    /// a sure success.
    /// </summary>
    private OptionHint Safety(int least) => _watchfulness == 0 ? OptionHint.Say("Success is assured.", -2) : OptionHint.ChanceOf(Math.Clamp(100 - _watchfulness, least, 100), -2);

    private void GoIfUnseen(CardContext c, int chance, int place, bool passTime)
    {
        // A failed roll counts only when watchfulness is nonzero; Random(100) is drawn either way.
        bool spotted = c.Random(100) >= chance && _watchfulness != 0;
        if (passTime) c.PassHours(0);
        c.Next = spotted ? Challenged : place;
    }
}
