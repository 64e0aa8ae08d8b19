/*
 * Runs the business-district card: it picks day or night music and picture, then builds a
 * ten-option menu whose options start enabled until local queries and events hide or only show
 * some. Each option maps to a destination card number, which is handed back through c.Next.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 20: the business district of a city.</summary>
public sealed class BusinessDistrict : Card
{
    public const int CardNumber = 20;
    const int DayPicture = 78, NightPicture = 49;
    const int MilitaryCrafts = 23, Crafts = 26, Inn = 29, InnAtNight = 30;
    const int Physician = 24, Grove = 33, GroveAtNight = 34, Slum = 35;
    const int MainStreet = 6, MainStreetAtNight = 8, SideStreet = 9, SideStreetAtNight = 10, CityWall = 59, Gate = 58;
    const int ClosedPlace = 81;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        if (c.IsDaylight)
            c.PlayMusic(12);
        Show(c, c.IsDaylight ? DayPicture : NightPicture);

        var o = new OptionState[10];
        // o[3] is not assigned here, so it keeps the enum's default value unless the check below
        // hides it.
        o[5] = o[6] = o[7] = o[8] = o[9] = o[4] = o[2] = o[1] = o[0] = OptionState.Enabled;

        if (c.HereQuery(CardNumber) == 0)
            o[5] = OptionState.Hidden;
        // Option 3 is hidden only when query 2 is at most 3 and the grove query plus the year
        // divides by 3; e.g. query 2 = 1, grove 4, year 1202 gives 1206 % 3 == 0, so it is hidden.
        if (c.HereQuery(2) <= 3 && (c.HereQuery(Grove) + c.State.Date.Year) % 3 == 0)
            o[3] = OptionState.Hidden;
        if (c.EventTypeAtHere(ClosedPlace, 0))
            o[2] = OptionState.Shown;

        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i <= 9; i++) menu[i] = o[i];
        // Preset so that the card returns itself if the chosen line leaves Next untouched.
        c.Next = CardNumber;

        // Lines are in option order 0–9; only the city-wall and gate lines pass an hour, every
        // other line passes zero.
        menu.Run(
            Go(c, () => MilitaryCrafts), Go(c, () => Crafts), Go(c, () => c.IsDaylight ? Inn : InnAtNight),
            Go(c, () => Physician), Go(c, () => c.IsDaylight ? Grove : GroveAtNight), Go(c, () => Slum),
            Go(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight),
            Go(c, () => c.IsDaylight ? SideStreet : SideStreetAtNight), Go(c, () => CityWall, 1),
            new MenuLine(() => { c.PassHours(1); c.Next = Gate; }, () => OptionHint.ChanceOf(100, c.Leader)));
        return c.Next;
    }

    /// <summary>
    /// PassHours runs before destination() is called, so the day or night choice is made after the
    /// time has passed.
    /// </summary>
    static MenuLine Go(CardContext c, Func<int> destination, int hours = 0) =>
        new(() => { c.PassHours(hours); c.Next = destination(); }, OptionHint.Saying("Success is assured."));
}
