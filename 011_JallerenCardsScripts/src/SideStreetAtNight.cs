/*
 * Runs the night side street card. It hides slots for buildings missing here, reads a local danger
 * value and offers ten routes. Each route rolls against 100 minus the danger; a miss stores the
 * intended place in SavedCard and goes to the night encounter card instead. The menu result is
 * then passed to ThievesMayWaylay, which may divert the party to the thieves card.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class SideStreetAtNight : Card
{
    public const int CardNumber = 10;
    private const int Picture = 273;
    private const int MainStreetAtNight = 8;
    private const int CitySquare = 18;
    private const int Church = 19;
    private const int Business = 20;
    private const int Market = 21;
    private const int MarketAtNight = 22;
    private const int CitySquareAtNight = 25;
    private const int Fortress = 27;
    private const int FortressAtNight = 28;
    private const int Docks = 31;
    private const int DocksAtNight = 32;
    private const int OtherGate = 33;
    private const int OtherGateAtNight = 34;
    private const int Thieves = 36;
    private const int Places = 59;
    private const int NightEncounter = 60;
    private const int OtherQuarters = 124;

    private const int Politics = 2;

    private int _danger;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlaySound(6);
        Show(c, Picture);
        var lesser = Site(c, 16);
        var greater = Site(c, 15);
        var court = Site(c, 17);
        var square = Site(c, CitySquare);
        c.StandingSeen = c.Reputation(c.Here);
        // Danger is the local price for 8 and 1; a value of 0 makes every route certain.
        _danger = c.LocalPrice(8, 1);

        // Unlike the day street, the politics warning here is plain text, with no poster.
        if (c.Events.FactValue(Politics, 0, c.Here) == -1)
            c.Screen.Text(2, TextFrame.BlankPage);

        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu[1] = greater;
        menu[2] = lesser;
        menu[3] = court;
        menu[6] = square;
        c.Next = Number;
        var chosen = menu.Run(
            new MenuLine(
                choose: () =>
                {
                    // Main street is reached directly, with no arrival text and no hour passing.
                    if (TroubleOnTheWay(c)) MeetTrouble(c, MainStreetAtNight);
                    else c.Next = MainStreetAtNight;
                },
                hint: Safety),
            new MenuLine(
                choose: () =>
                {
                    if (TroubleOnTheWay(c)) MeetTrouble(c, c.IsDaylight ? Fortress : FortressAtNight);
                    else Arrive(c, () => c.IsDaylight ? Fortress : FortressAtNight);
                },
                hint: Safety),
            Slip(c, () => c.IsDaylight ? CitySquare : CitySquareAtNight),
            Slip(c, () => c.IsDaylight ? Market : MarketAtNight),
            Slip(c, () => Church),
            Slip(c, () => Business),
            Slip(c, () => c.IsDaylight ? Docks : DocksAtNight),
            new MenuLine(
                choose: () =>
                {
                    // The trouble roll comes before the hour passes, but the daylight check comes
                    // after it; on trouble the saved place is always the night gate.
                    var trouble = TroubleOnTheWay(c);
                    c.PassHours(1);
                    if (trouble) MeetTrouble(c, OtherGateAtNight);
                    else c.Next = c.IsDaylight ? OtherGate : OtherGateAtNight;
                },
                hint: Safety),
            Slip(c, () => OtherQuarters),
            Slip(c, () => Places));
        return ThievesMayWaylay(c, chosen);
    }

    private static OptionState Site(CardContext c, int building) =>
        c.HereQuery(building) == 0 ? OptionState.Hidden : OptionState.Enabled;

    /// <summary>
    /// Unlike SideStreet there is no lower bound: danger 30 gives 70.
    /// </summary>
    private OptionHint Safety() =>
        _danger == 0
            ? OptionHint.Say("Success is assured.", -2)
            : OptionHint.ChanceOf(100 - _danger, -2);

    private bool TroubleOnTheWay(CardContext c) =>
        c.Random(100) >= Safety().Chance && _danger != 0;

    /// <summary>
    /// SavedCard keeps the intended place while Next points at the night encounter.
    /// </summary>
    private static void MeetTrouble(CardContext c, int place)
    {
        c.State.SavedCard = place;
        c.Next = NightEncounter;
    }

    private static void Arrive(CardContext c, Func<int> place)
    {
        c.Screen.Text(1, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = place();
    }

    private MenuLine Slip(CardContext c, Func<int> place) =>
        new(
            choose: () =>
            {
                if (TroubleOnTheWay(c))
                    MeetTrouble(c, place());
                else
                    Arrive(c, place);
            },
            hint: Safety);

    /// <summary>
    /// Averages party skills 15 and 16, clamped to 0 to 99, and diverts to the thieves card when
    /// Random(100) is at least that value. Averages of 40 and 60 give 50, so rolls of 50 or more
    /// divert. A night encounter already chosen is never replaced. The intended card goes to
    /// SavedCard, and the result is written to Next as well as returned.
    /// </summary>
    private static int ThievesMayWaylay(CardContext c, int next)
    {
        var lockpicks = c.PartyAverageSkill(15);
        var climbing = c.PartyAverageSkill(16);
        if (Math.Clamp((lockpicks + climbing) / 2, 0, 99) <= c.Random(100) && next != NightEncounter)
        {
            c.State.SavedCard = next;
            next = Thieves;
        }
        c.Next = next;
        return next;
    }
}
