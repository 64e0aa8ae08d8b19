/*
 * Runs the daytime side street card. It measures the town's watchfulness, hides slots for
 * buildings missing here and shows a poster when the politics fact is -1, then lets the party walk
 * to one of ten places. A walk can end at the Challenged card instead when a roll misses the
 * safety chance. The menu result goes through StreetPolitics.AfterTheChoice before it is returned.
 */
using System;

namespace Jalleren.Cards.Scripts;

public sealed class SideStreet : Card
{
    public const int CardNumber = 9;
    private const int Picture = 55;
    private const int PosterPicture = 34;
    private const int Challenged = 1;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int CitySquare = 18;
    private const int Church = 19;
    private const int Business = 20;
    private const int Market = 21;
    private const int Fortress = 27;
    private const int Docks = 31;
    private const int OtherGate = 33;
    private const int OtherQuarters = 124;
    private const int Places = 59;

    private const int Politics = 2;

    private int _watchfulness;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlaySound(6);
        Show(c, Picture);
        c.StandingSeen = c.HereQuery(0);
        // Watchfulness is 0 unless the town is hostile, which makes every walk certain.
        _watchfulness = c.Hostile() ? c.LocalPrice(15, 2) : 0;
        var lesser = Site(c, 16);
        var greater = Site(c, 15);
        var court = Site(c, 17);
        var square = Site(c, CitySquare);

        if (c.Events.FactValue(Politics, 0, c.Here) == -1)
        {
            ShowPicture(c, PosterPicture);
            c.Screen.Text(Challenged, TextFrame.OnPicture);
            Show(c, Picture);
        }

        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu[1] = lesser;
        menu[2] = greater;
        menu[3] = court;
        menu[6] = square;
        c.Next = Number;
        var chosen = menu.Run(
            Walk(c, () => c.IsDaylight ? MainStreet : MainStreetAtNight, leastChance: 30),
            Walk(c, () => CitySquare, Business),
            Walk(c, () => Fortress, Business),
            Walk(c, () => Market, leastChance: 30),
            Walk(c, () => Church, leastChance: 30),
            Walk(c, () => Business, leastChance: 40),
            Walk(c, () => Docks, leastChance: 40),
            Walk(c, () => OtherGate, leastChance: 40),
            Walk(c, () => OtherQuarters, Business),
            Walk(c, () => Places, leastChance: 40));
        return StreetPolitics.AfterTheChoice(c, CardNumber, chosen, false);
    }

    /// <summary>
    /// A slot is hidden when HereQuery reports 0 for that building.
    /// </summary>
    private static OptionState Site(CardContext c, int building) =>
        c.HereQuery(building) == 0 ? OptionState.Hidden : OptionState.Enabled;

    private MenuLine Walk(CardContext c, Func<int> place, int leastChance) =>
        new(
            choose: () =>
            {
                // Trouble needs both a missed roll and nonzero watchfulness. The destination
                // lambda runs only when there is no trouble, so its day-or-night choice is made at
                // the moment of leaving.
                var trouble = c.Random(100) >= Safety(leastChance).Chance && _watchfulness != 0;
                c.PassHours(0);
                c.Next = trouble ? Challenged : place();
            },
            hint: () => Safety(leastChance));

    /// <summary>
    /// The chance is 100 minus watchfulness, but never below the walk's least chance: watchfulness
    /// 85 with least 30 gives 30 instead of 15.
    /// </summary>
    private OptionHint Safety(int least) =>
        _watchfulness == 0
            ? OptionHint.Say("Success is assured.", -2)
            : OptionHint.ChanceOf(Math.Clamp(100 - _watchfulness, least, 100), -2);
}
