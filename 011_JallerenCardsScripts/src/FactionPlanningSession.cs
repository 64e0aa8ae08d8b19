/*
 * Runs a conversation about local factions. Run picks a speaker name from one of two name tables
 * depending on whether CityMark is set, and enables extra options in the non-government case when
 * query 23 is nonzero. DiscussTheFactions shows several texts in a row. Before each text it fills
 * Variables.Support from SideOf and Variables.Conditions from place queries, clearing Conditions
 * in between.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>Card #121: A faction planning session - talk faction politics with a local.</summary>
public sealed class FactionPlanningSession : Card
{
    public const int CardNumber = 121;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = CardNumber;
        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 9);
        // Any nonzero CityMark counts as the government side. The flag picks the name table and,
        // later, the argument passed to SidePercent.
        var withTheGovernment = c.CityMark != 0;
        if (!withTheGovernment)
        {
            // The second argument is 1 when location query 33 is a multiple of 5 and 0 otherwise;
            // for example, 35 gives 1 and 36 gives 0.
            c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0, 0);
            if (c.HereQuery(23) != 0)
            {
                menu[5] = OptionState.Enabled;
                menu[6] = OptionState.Enabled;
            }
        }
        else
        {
            c.RandomName(c.City.Ordinal + 22, 2, 0);
            menu[7] = OptionState.Enabled;
        }

        // Local helper that builds an option which only shows the given text with a no-risk hint.
        MenuLine Tell(int text) => new(
            () => c.Screen.Text(text, TextFrame.OnPicture),
            OptionHint.Saying("No risk."));

        return menu.Run(
            new MenuLine(() => DiscussTheFactions(c, withTheGovernment), OptionHint.Saying("No risk.")),
            Tell(5),
            Tell(4),
            Tell(6),
            Tell(7),
            new MenuLine(() => c.Next = 112, OptionHint.Saying("No risk.")),
            new MenuLine(() => c.Next = 112, OptionHint.Saying("No risk.")),
            new MenuLine(() => c.Next = 112, OptionHint.Saying("No risk.")),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(() => c.Next = c.State.SavedCard, OptionHint.Saying("Success is assured.")));
    }

    private static void DiscussTheFactions(CardContext c, bool withTheGovernment)
    {
        var facts = c.Variables.Conditions;
        // One array is reused for every text and cleared after each, so flags set for one text do
        // not carry into the next.
        Array.Clear(facts);
        // Support is never cleared: slots 4 and 5 set here are still set when text 2 shows, and
        // slot 0 keeps whatever it held until text 3.
        c.Variables.Support[1] = c.SideOf(1);
        c.Variables.Support[2] = c.SideOf(8192);
        c.Variables.Support[3] = c.SideOf(16384);
        c.Variables.Support[4] = c.SideOf(32768);
        c.Variables.Support[5] = c.SideOf(4096);
        facts[0] = c.HereQuery(14) != 0;
        facts[1] = c.HereQuery(12) != 0;
        facts[2] = c.HereQuery(13) != 0;
        c.Screen.Text(1, TextFrame.OnPicture);
        Array.Clear(facts);

        c.Variables.Support[2] = c.SideOf(2048);
        c.Variables.Support[3] = c.SideOf(1024);
        facts[0] = c.HereQuery(28) != 0;
        c.Screen.Text(2, TextFrame.OnPicture);
        Array.Clear(facts);

        c.Variables.Support[0] = c.SideOf(2);
        c.Variables.Support[1] = c.SideOf(4);
        c.Variables.Support[2] = c.SideOf(16);
        c.Variables.Support[3] = c.SideOf(8);
        c.Variables.Support[4] = c.SideOf(32);
        c.Variables.Support[5] = c.SideOf(128);
        c.Variables.Support[6] = c.SideOf(64);
        facts[0] = c.HereQuery(4) != 0;
        facts[1] = c.HereQuery(5) != 0;
        facts[2] = c.HereQuery(6) != 0;
        facts[3] = c.HereQuery(8) != 0;
        c.Screen.Text(3, TextFrame.OnPicture);
        // The closing section runs only when neither group 2 fact 22 nor fact 21 holds here;
        // otherwise text 9 or 10 is shown, depending on the side.
        if (!c.Events.Fact(2, 22, c.Here) && !c.Events.Fact(2, 21, c.Here))
        {
            Array.Clear(facts);
            var percent = withTheGovernment ? c.SidePercent(1) : c.SidePercent(-1);
            // Text 8 appears only at 200 or more, and exactly one flag is set: 0 for
            // non-government with query 24, 1 for non-government without it, and 2 for government.
            if (percent >= 200)
            {
                if (!withTheGovernment && c.HereQuery(24) != 0)
                {
                    facts[0] = true;
                }
                else if (!withTheGovernment)
                {
                    facts[1] = true;
                }
                else
                {
                    facts[2] = true;
                }

                c.Screen.Text(8, TextFrame.OnPicture);
            }
        }
        else
        {
            c.Screen.Text(withTheGovernment ? 9 : 10, TextFrame.OnPicture);
        }

        // Stays on this card so the other options remain available.
        c.Next = CardNumber;
    }
}
