/*
 * Runs one visit to the church quarter. It rolls a challenge against a watchfulness chance, shows
 * the day or night picture, and builds a nine-line street menu whose entries depend on location
 * queries; the chosen line sets c.Next. After the menu returns, a quest check can replace that
 * choice with card 55, and RevolutionSupport.UprisingExits decides the final exit. The
 * _watchfulness field is set at the start of Run and read later by Safety and Walk, so Run must
 * set it before either is used.
 */
using Jalleren.Cards;
using Jalleren.Core.Characters;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 19 — the church quarter. A watchfulness check, then the day or night picture, then the
/// street menu. A failed watchfulness check leads to card 1.
/// </summary>
public sealed class ChurchDistrict : Card
{
    public const int CardNumber = 19;

    private const int DayPicture = 92;
    private const int NightPicture = 93;

    private const int Challenged = 1;   // Watchfulness check failed

    private const int CitySquare = 18;
    private const int CitySquareAtNight = 25;
    private const int Fortress = 27;
    private const int FortressAtNight = 28;

    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;

    // Chance of being challenged on each walk-out
    private int _watchfulness;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        // The chance is zero unless the area is hostile, where LocalPrice(20, 3) supplies the
        // percentage. A zero value also makes Safety report "No risk."
        _watchfulness = c.Hostile() ? c.LocalPrice(20, 3) : 0;

        // Checked once on arrival, before music or picture; a challenge ends the visit at card 1
        // without showing the menu.
        if (c.Random(100) < _watchfulness)
        {
            c.Next = Challenged;
            return Challenged;
        }

        c.PlayMusic(8);
        Show(c, c.IsDaylight ? DayPicture : NightPicture);

        OptionState[] visible =
        [
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
            OptionState.Shown,
        ];

        // Entries 0, 3, 4 and 6 are hidden when their location query returns zero; the other
        // entries stay Shown.
        if (c.HereQuery(29) == 0)
        {
            visible[0] = OptionState.Hidden;
        }

        if (c.HereQuery(FortressAtNight) == 0)
        {
            visible[3] = OptionState.Hidden;
        }

        if (c.HereQuery(Fortress) == 0)
        {
            visible[4] = OptionState.Hidden;
        }

        if (c.HereQuery(15) == 0)
        {
            visible[6] = OptionState.Hidden;
        }

        c.StandingSeen = c.HereQuery(0);

        CardMenu menu = Menu(c, c.IsDaylight ? 0 : 1, true);
        menu.Enable(0, 1, 3, 4, 5, 6, 7, 8);
        menu[0] = visible[0];
        menu[1] = visible[1];
        menu[3] = visible[3];
        menu[4] = visible[4];
        menu[5] = visible[5];
        menu[6] = visible[6];
        menu[7] = visible[7];
        menu[8] = visible[8];

        // Default exit: a line that chooses no card, such as the third one, keeps the party on
        // card 19.
        c.Next = Number;

        menu.Run(new MenuLine[]
        {
            new(() =>
            {
                c.PassHours(0);
                // The first two lines pick a day or night card by the current light, and the first
                // five lines all call PassHours(0).
                c.Next = c.IsDaylight ? 50 : 51;
            }, OptionHint.Saying("No risk.")),

            new(() =>
            {
                c.PassHours(0);
                c.Next = c.IsDaylight ? 52 : 53;
            }, OptionHint.Saying("No risk.")),

            new(() =>
            {
                c.PassHours(0);
            }, OptionHint.Saying("No risk.")),

            new(() =>
            {
                c.PassHours(0);
                c.Next = 54;
            }, OptionHint.Saying("No risk.")),

            new(() =>
            {
                c.PassHours(0);
                c.Next = 49;
            }, OptionHint.Saying("No risk.")),

            // To the city square
            new(() =>
            {
                // Each walk-out rolls the watchfulness chance again inside Walk. The side street
                // costs two hours and the other destinations one.
                Walk(c, 1, () => c.IsDaylight ? CitySquare : CitySquareAtNight);
            }, () => Safety()),

            // To the fortress
            new(() =>
            {
                Walk(c, 1, () => c.IsDaylight ? Fortress : FortressAtNight);
            }, () => Safety()),

            // To the main street
            new(() =>
            {
                Walk(c, 1, () => c.IsDaylight ? MainStreet : MainStreetAtNight);
            }, () => Safety()),

            // To a side street
            new(() =>
            {
                Walk(c, 2, () => c.IsDaylight ? SideStreet : SideStreetAtNight);
            }, () => Safety()),
        });

        int here = c.Here;
        EventLog log = c.Events;

        // Runs after the menu has returned, so when it fires it overrides whatever card the chosen
        // line set, including a challenge.
        if (log.QuestAt(2, here) && log.FactValue(2, 0, here) == -1)
        {
            // A chance, by day 5 and by night 15, lowered by the party's best attribute 3
            int risk = c.IsDaylight ? 5 : 15;
            // Worked example: by night with a best attribute of 45, the risk is 15 - (45 - 33) =
            // 3, and the fact below lifts it to 13. A best value under 33 raises the risk instead.
            risk -= c.PartyMaxAttribute(3) - 33;

            if (log.Fact(2, 6, here))
            {
                risk += 10;
            }

            if (c.Random(100) <= risk)
            {
                // Card 55 is entered with the city square stored in SavedCard.
                c.State.SavedCard = CitySquare;
                c.Next = 55;
            }
        }

        // Applied last, to whichever card the steps above chose.
        c.Next = RevolutionSupport.UprisingExits(c, c.Next);
        return c.Next;
    }

    // Same watchfulness chance applies to every walk-out
    private OptionHint Safety()
    {
        // The hint shows the chance of getting through, so a watchfulness of 12 displays 88.
        if (_watchfulness != 0)
        {
            return OptionHint.ChanceOf(100 - _watchfulness, -2);
        }

        return OptionHint.Say("No risk.", -2);
    }

    private void Walk(CardContext c, int hours, Func<int> destination)
    {
        // A challenge costs no hours. Otherwise the hours pass first and only then is destination
        // evaluated, so its day-or-night test sees the time after the walk.
        if (c.Random(100) < _watchfulness)
        {
            c.PassHours(0);
            c.Next = Challenged;
        }
        else
        {
            c.PassHours(hours);
            c.Next = destination();
        }
    }
}
