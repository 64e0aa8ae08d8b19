/*
 * Runs the main street at night. It uses the same line flags as the day street, but its danger
 * value comes from LocalPrice(14, 4) whether or not the city is hostile. A failed roll sends the
 * party to the night encounter card after storing the intended destination in State.SavedCard.
 * Destinations are passed as functions, so daylight checks run when a line is chosen. The result
 * also goes through StreetPolitics.AfterTheChoice.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Events;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 8: down the main street at night -- the night encounter can bring trouble instead of your
/// destination.
/// </summary>
public sealed class MainStreetAtNight : Card
{
    public const int CardNumber = 8;
    private const int Picture = 49;
    private const int SideStreetAtNight = 10, Church = 19, Business = 20;
    private const int MarketAtNight = 22, CitySquareAtNight = 25, FortressAtNight = 28;
    private const int Inn = 29, InnAtNight = 30, DocksAtNight = 32, OtherGate = 33, OtherGateAtNight = 34;
    private const int Places = 58, NightEncounter = 60, Closed = 81;
    private const int Politics = 2;
    /// <summary>
    /// Set on each Run and read by Safety and by every Walk lambda.
    /// </summary>
    private int _danger;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        Show(c, Picture);
        OptionState DayOnly(int building) => c.HereQuery(building) == 0 ? OptionState.Hidden : OptionState.Enabled;
        OptionState docks = DayOnly(16), inn = DayOnly(15), notice = DayOnly(17), square = DayOnly(18);
        OptionState closed = c.EventTypeAtHere(Closed, 0) ? OptionState.Shown : OptionState.Enabled;
        c.StandingSeen = c.Reputation(c.Here);
        _danger = c.LocalPrice(14, 4);
        if (c.Events.FactValue(Politics, 0, c.Here) == -1) c.Screen.Text(1, TextFrame.OnPicture);
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu[0] = docks; menu[1] = inn; menu[2] = notice; menu[5] = closed; menu[6] = square;

        c.Next = Number;
        int chosen = menu.Run(new MenuLine[]
        {
            Walk(c, () => CitySquareAtNight), Walk(c, () => FortressAtNight), Walk(c, () => MarketAtNight), Walk(c, () => Church, true), Walk(c, () => Business),
            new(() => { c.Random(100); _ = Safety().Chance; c.PassHours(0); c.Next = c.IsDaylight ? Inn : InnAtNight; }, Safety),
            Walk(c, () => DocksAtNight), Walk(c, () => SideStreetAtNight), Walk(c, () => c.IsDaylight ? OtherGate : OtherGateAtNight), Walk(c, () => Places)
        });
        return StreetPolitics.AfterTheChoice(c, CardNumber, chosen, mainStreetByDay: false);
    }

    /// <summary>
    /// Not clamped; for example, danger 30 shows 70, and danger above 100 shows a negative chance.
    /// </summary>
    private OptionHint Safety() => OptionHint.ChanceOf(100 - _danger, -2);

    private MenuLine Walk(CardContext c, Func<int> place, bool passTime = false) =>
        new(chance =>
        {
            // place() is evaluated here so that SavedCard holds the concrete card number,
            // including a daylight choice made at this moment.
            if (c.Random(100) >= chance && _danger != 0) { c.State.SavedCard = place(); c.Next = NightEncounter; return; }
            // Only the Church line passes time before arriving.
            if (passTime) c.PassHours(0);
            c.Next = place();
        }, Safety);
}
