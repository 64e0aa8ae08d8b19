// Card 31 — the docks: paid passage to the city's ports, a private passage
// out of the city, or back into the streets.
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Runs the docks card. It shows the day or night picture, prices a passage for each port, and
/// decides which ports sail today. It then builds a ten-line menu and loops it while a granted
/// private passage asks for a redraw.
/// </summary>
public sealed class Docks : Card
{
    public const int CardNumber = 31;

    private const int DayPicture = 9;
    private const int NightPicture = 68;
    private const int ArrestPicture = 236;
    /// <summary>
    /// Challenged, CityOutskirts, the street constants and Arrival are card numbers assigned to
    /// c.Next; PrivatePassage is an event id used with EventAtHere and EventHere.
    /// </summary>
    private const int Challenged = 1;
    private const int CityOutskirts = 4;
    private const int MainStreet = 6;
    private const int MainStreetAtNight = 8;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int Arrival = 90;
    private const int PrivatePassage = 57;
    /// <summary>
    /// Flag mask passed to CountItemsWithFlags; each matching item adds its own surcharge to the
    /// fare.
    /// </summary>
    private const uint Mounts = 8192u;           // items that are mounts
    /// <summary>
    /// SeekAPrivatePassage stores this in c.Next, and the do-while in Run repeats the menu while
    /// menu.Run returns it.
    /// </summary>
    private const int Redraw = int.MinValue;     // re-run this card

    // The towns the ships run to.
    private static readonly int[] PortWords = { 74, 76, 78, 80, 82 };

    public override int Number => CardNumber;

    /// <summary>
    /// Returns whatever menu.Run yields on a pass that is not Redraw. Each redraw costs another
    /// hour, and the ports, prices and sailing days are fixed once before the loop.
    /// </summary>
    public override int Run(CardContext c)
    {
        int picture = c.IsDaylight ? DayPicture : NightPicture;
        Show(c, picture);

        var disabled = new[]
        {
            OptionState.Hidden, OptionState.Hidden, OptionState.Hidden, OptionState.Hidden,
            OptionState.Hidden, OptionState.Hidden, OptionState.Enabled, OptionState.Enabled,
            OptionState.Hidden, OptionState.Hidden,
        };

        var city = c.City;
        // Only the first four port words are read here; a word of -1 means the city has no ship
        // there and its Named slot is left untouched.
        for (int i = 0; i < 4; i++)
        {
            int port = city.Word(PortWords[i]);
            if (port != -1)
            {
                c.Variables.Named[i] = c.State.Locations[port].Name;
            }
        }

        // Fare is (InnCost + 4) per party member plus (InnCost + 5) per mount-flagged item. For
        // example, InnCost 3, four members and two mounts give 7·4 + 8·2 = 44 pfennigs. The short
        // cast keeps only the low 16 bits.
        short basePuncts = (short)((c.HereQuery(QueryStat.InnCost) + 4) * c.PartySize
            + (c.HereQuery(QueryStat.InnCost) + 5) * c.CountItemsWithFlags(PartyStat.Any, Mounts));
        // All five ports start at the same fare.
        for (int i = 0; i < 5; i++)
        {
            c.Variables.Money[i] = Money.FromPfennigs(basePuncts);
        }

        bool[] sailsToday = new bool[5];
        // Hostile bit 0 means ships sail on one day in four instead of one in three, and every
        // fare doubles. For example, Seed 5, Day 3, port 0 gives 8 % 4 = 0, so it sails; under the
        // %3 rule port 1 sails instead (9 % 3 = 0).
        if ((c.HereQuery(QueryStat.Hostile) & 0b0001) != 0)
        {
            for (int i = 0; i < 5; i++)
            {
                sailsToday[i] = (c.HereQuery(QueryStat.Seed) + c.State.Date.Day + i) % 4 == 0;
            }
            for (int i = 0; i < 5; i++)
            {
                c.Variables.Money[i] = c.Variables.Money[i].Times(2);
            }
        }
        else
        {
            for (int i = 0; i < 5; i++)
            {
                sailsToday[i] = (c.HereQuery(QueryStat.Seed) + c.State.Date.Day + i) % 3 == 0;
            }
        }

        // Which of the four ports the city really has a passenger ship to
        // comes straight from the city block.
        for (int i = 0; i < 4; i++)
        {
            // No ship means hidden, sailing today means enabled, and a ship that does not sail
            // today is Shown but not Enabled.
            disabled[i] = city.Word(PortWords[i]) == -1
                ? OptionState.Hidden
                : (sailsToday[i] ? OptionState.Enabled : OptionState.Shown);
        }

        int selected;
        CardMenu menu;

        do
        {
            c.PassHours(1);

            // Second argument to Menu. It is 1 under hostile bit 0. Under bit 1 it is 4 once a
            // private passage is recorded here, otherwise 6 or 2 by (Seed + Day) % 3. It is 0
            // otherwise.
            int mHost;
            if ((c.HereQuery(QueryStat.Hostile) & 0b0001) != 0)
            {
                mHost = Challenged;
            }
            else if ((c.HereQuery(QueryStat.Hostile) & 0b0010) != 0)
            {
                mHost = c.EventAtHere(PrivatePassage) ? 4 : ((c.HereQuery(QueryStat.Seed) + c.State.Date.Day) % 3 == 0 ? 6 : 2);
            }
            else
            {
                mHost = 0;
            }
            menu = Menu(c, mHost, true);
            // Everything is enabled first so the per-line states written just after are the ones
            // that stand.
            menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);

            for (int i = 0; i <= 9; i++)
            {
                menu[i] = disabled[i];
            }
            // Default destination stays this card unless the chosen line sets another.
            c.Next = CardNumber;

            // Lines in order: passages to ports 0–4, private passage, main street, side street,
            // and two identical exits to the outskirts.
            selected = menu.Run(
                Passage(c, 0),
                Passage(c, 1),
                Passage(c, 2),
                Passage(c, 3),
                Passage(c, 4),
                new MenuLine(chance => SeekAPrivatePassage(c, chance), () => PrivateChance(c)),
                new MenuLine(() => { c.Next = c.IsDaylight ? MainStreet : MainStreetAtNight; }, OptionHint.Saying("Success is assured.")),
                new MenuLine(() => { c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; }, OptionHint.Saying("Success is assured.")),
                new MenuLine(() => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = CityOutskirts; }, OptionHint.Saying("Success is assured.")),
                new MenuLine(() => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = CityOutskirts; }, OptionHint.Saying("Success is assured."))
            );
        }
        while (selected == Redraw);
        return selected;
    }

    /// <summary>
    /// Chance of slipping past the quay when hostile: 100 minus LocalPrice(50, 10). A LocalPrice of
    /// 60 gives 40.
    /// </summary>
    private static int QuaySafety(CardContext c)
    {
        return -(c.LocalPrice(50, SideStreetAtNight) - 100);
    }

    /// <summary>
    /// Outside hostility the hint only reports whether the purse covers this port's fare; under
    /// hostility it shows QuaySafety as a percent.
    /// </summary>
    private static OptionHint PassageHint(CardContext c, int port)
    {
        if (!c.Hostile())
        {
            return OptionHint.Say(c.State.Party.Purse >= c.Variables.Money[port]
                ? "Success is assured."
                : "You need a missile weapon");
        }
        return OptionHint.ChanceOf(QuaySafety(c));
    }

    private static MenuLine Passage(CardContext c, int port)
    {
        return new MenuLine(_ =>
        {
            // The roll happens before any payment, so a challenged party keeps its money.
            if (c.Hostile() && c.Random(100) > QuaySafety(c))
            {
                c.Next = Challenged;
                return;
            }
            if (c.State.Party.Purse >= c.Variables.Money[port])
            {
                // Pays the fare, then sails for Random(3) + 1 passed through PassHours, a count
                // that text 9 reads from Numbers[0].
                c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[port]);

                int days = c.Random(3) + 1;
                c.Variables.Numbers[0] = days;
                c.Screen.Text(9, TextFrame.OnPicture);
                c.PassHours(days);

                // The party is moved and the port city loaded before another 48 + Random(48)
                // passes, then play resumes at the arrival card.
                int place = c.City.Word(PortWords[port]);
                c.State.CurrentLocation = place;
                c.LoadCity(place);
                c.PassHours(c.Random(48) + 48);
                c.Next = Arrival;
            }
            else
            {
                // Cannot pay: an hour passes, text 7 is shown when the party has mount items and
                // text 8 otherwise, and play returns to the previous card.
                c.PassHours(1);
                c.Screen.Text(c.CountItemsWithFlags(PartyStat.Any, Mounts) != 0 ? 7 : 8, TextFrame.OnPicture);
                c.Next = c.State.PreviousCard;
            }
        }, () => PassageHint(c, port));
    }

    /// <summary>
    /// True if the party holds an item matching that flag mask, standing here is at least 50, or
    /// HostileCount is 250 or more.
    /// </summary>
    private static bool Welcome(CardContext c)
    {
        return c.CountItemsWithFlags(PartyStat.Any, 67108928u) != 0
            || c.HereQuery(QueryStat.Standing) >= 50
            || !(c.PartyGet(QueryStat.HostileCount) < 250);
    }

    /// <summary>
    /// Hostile: 100 − LocalPrice(100, 25), plus 33 when welcomed, forced to 0 at HostileCount 250
    /// or more even though that count also makes Welcome true. For example, LocalPrice 70 and
    /// welcomed gives 63. Not hostile: 100.
    /// </summary>
    private static OptionHint PrivateChance(CardContext c)
    {
        int chance;
        if (c.Hostile())
        {
            chance = 100 - c.LocalPrice(100, 25);
            if (Welcome(c))
            {
                chance += 33;
            }
            if (c.PartyGet(QueryStat.HostileCount) >= 250)
            {
                chance = 0;
            }
        }
        else
        {
            chance = 100;
        }
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static void SeekAPrivatePassage(CardContext c, int chance)
    {
        // A roll above the offered chance sends the party to the challenge.
        if (c.Hostile() && c.Random(100) > chance)
        {
            c.Next = Challenged;
            return;
        }

        // An unwelcome party spends an hour, gets the refusal text and goes back to the previous
        // card.
        if (!Welcome(c))
        {
            c.PassHours(1);
            if (c.HereQuery(QueryStat.Standing) < 50 && c.PartyGet(QueryStat.HostileCount) < 250)
            {
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else
            {
                ShowPicture(c, ArrestPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
            }
            c.Next = c.State.PreviousCard;
            return;
        }

        // Recording the event makes the next redraw pick menu mode 4 when hostile bit 1 is set;
        // Redraw sends Run round its loop.
        c.EventHere(PrivatePassage, 4);
        c.PassHours(1);
        c.Next = Redraw;
    }
}
