/*
 * Runs the Schulz card: five lines for information, help, prayer, accusing the hamlet and leaving
 * to card 133. AskForInformation may branch into TheRobberKnightTask, which starts quest 9 and
 * sends the party to card 144 with this card saved. AskForHelp records the AskedForHelp event,
 * which keeps that line Shown for the rest of this menu and on later visits. When VillageEvil is
 * present, information, prayer and accusation change. Accusing then starts battle 97, whose result
 * picks the next card and sets the location's arrival card to 138.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 134 - "Village Schulz"
/// </summary>
public sealed class VillageSchulz : Card
{
    public const int CardNumber = 134;

    private const int Picture = 246;
    private const int SchulzPicture = 247;
    private const int VillageEvil = 61;
    private const int AskedForHelp = 38;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        var menu = this.Menu(c, 0, true);

        menu.Enable(0, 3, 4);

        // Line 1: Ask for Help - shown if AskedForHelp event, else enabled
        menu[1] = c.EventAtHere(AskedForHelp) ? OptionState.Shown : OptionState.Enabled;

        c.SetCardItems(System.Array.Empty<int>());
        c.SetCardSaints([17, 37, 66, 67]);
        // The saint line's state depends on the four saints set just above.
        menu[2] = c.SaintsUsable();

        return menu.Run(
            new MenuLine(
                () => AskForInformation(c),
                OptionHint.Saying("Success is assured."),
                null
            ),
            new MenuLine(
                () =>
                {
                    AskForHelp(c);
                    // Also marks the line Shown in this menu, since Run reads the AskedForHelp
                    // event only at setup.
                    menu[1] = OptionState.Shown;
                },
                OptionHint.Saying("No risk."),
                null
            ),
            new MenuLine(
                () => Pray(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint
            ),
            new MenuLine(
                () => AccuseTheHamlet(c),
                OptionHint.Saying("You can always encounter the unknown"),
                null
            ),
            new MenuLine(
                () =>
                {
                    c.PassHours(0);
                    c.Next = 133;
                },
                OptionHint.Saying("Success is assured."),
                null
            )
        );
    }

    // --- Line 0: Ask for Information -----------------------------------------

    private static void AskForInformation(CardContext c)
    {
        c.PassHours(1);

        // Under VillageEvil only a text follows, and the picture is not restored.
        if (c.EventAtHere(VillageEvil))
        {
            c.Screen.Text(0x01, TextFrame.OnPicture);
        }
        else
        {
            // A value of exactly 50 fails this > 50 test but passes the >= 50 test in AskForHelp.
            if (c.LocationQuery(c.Here, 0) > 50)
            {
                ShowPicture(c, SchulzPicture);
                c.Screen.Text(0x02, TextFrame.OnPicture);
            }
            else
            {
                // The robber knight task needs no quest 3 with value 9 here, no event of type 7
                // subtype 9 here, and Random(100) below 10. The method returns early because the
                // task sets its own next card.
                if (!c.Events.QuestWithValue(3, 9, c.Here)
                    && !c.EventTypeAtHere(7, 9)
                    && c.Random(100) < 10)
                {
                    TheRobberKnightTask(c);
                    return;
                }

                c.Variables.Location = c.Here;
                ShowPicture(c, SchulzPicture);
                c.Screen.Text(0x03, TextFrame.OnPicture);
            }

            ShowPicture(c, Picture);
        }

        c.Next = CardNumber;
    }

    // --- Village Robber Knight (shared) -------------------------------------

    private static void TheRobberKnightTask(CardContext c)
    {
        // The reward is location query 2 times 5. The same Here + 2000 value is passed to
        // RandomName and as the quest's third argument.
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(c.LocationQuery(c.Here, 2) * 5);
        c.RandomName(c.Here + 2000);
        var here = c.State.Locations[c.Here];
        c.Variables.Location = c.NearestLocationOfType(here.X, here.Y, 2);
        c.StartQuest3(9, c.Variables.Location, c.Here + 2000, 15, 1);
        c.PassHours(1);
        // SavedCard points at this card and SavedCard2 holds the quest location before control
        // moves to card 144.
        c.State.SavedCard = CardNumber;
        c.State.SavedCard2 = c.Variables.Location;
        c.Next = 144;
    }

    // --- Line 1: Ask for Help ------------------------------------------------

    private static void AskForHelp(CardContext c)
    {
        // At 50 or more, the Schulz joins only when the party has fewer than 5 members, using the
        // name RandomName placed in Named[0]. A full party gets text 0x06.
        if (c.LocationQuery(c.Here, 0) >= 50)
        {
            if (c.PartySize < 5)
            {
                ShowPicture(c, SchulzPicture);
                c.Screen.Text(0x04, TextFrame.OnPicture);
                ShowPicture(c, Picture);
                c.RandomName(c.Here + 2000); // runs random name
                c.AddMember(c.Variables.Named[0], "Schulz", "F01", 2160, 9);
            }
            else
            {
                c.Screen.Text(0x06, TextFrame.OnPicture);
            }
        }
        else
        {
            // Below 50, the purse gains 1 when Random(1000) is at most the party's fame.
            if (c.Random(1000) <= c.State.Party.Fame)
            {
                c.Screen.Text(0x06, TextFrame.OnPicture);
                c.State.Party.Purse = c.State.Party.Purse.Add(1);
            }
            else
            {
                c.Screen.Text(0x05, TextFrame.OnPicture);
            }
        }

        // The event is recorded whatever the outcome, and then the party leaves to card 133.
        c.EventHere(AskedForHelp, 48);
        c.PassHours(1);
        c.Next = 133;
    }

    // --- Line 2: Pray --------------------------------------------------------

    private static void Pray(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // With -1, c.Next is still this card from Run, so the menu runs again.
        if (result == -1) return;

        // Chosen[0] lets the texts name the member who prayed.
        c.Variables.Chosen[0] = c.MenuMember;
        if (result == 0)
        {
            ShowPicture(c, 16); // F016
            c.Screen.Text(0x07, TextFrame.OnPicture);
        }
        else if (c.EventAtHere(VillageEvil))
        {
            ShowPicture(c, 113); // F113
            c.Screen.Text(0x08, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 289); // F289
            c.Screen.Text(0x09, TextFrame.OnPicture);
        }

        ShowPicture(c, Picture);
        c.PassHours(0);
        c.Next = CardNumber;
    }

    // --- Line 3: Accuse the Hamlet -------------------------------------------

    private static void AccuseTheHamlet(CardContext c)
    {
        if (c.EventAtHere(VillageEvil))
        {
            ShowPicture(c, 160); // F160
            c.Screen.Text(0x0A, TextFrame.OnPicture);

            // Example with lore 12: t3 = 4, t2 = Random(4) + 5, t4 = Random(3) + 6.
            int lore = c.PartyLoreLevel();
            int t3 = lore / 4 + 1;
            int t2 = c.Random(4) + lore / 3 + 1;
            int t4 = c.Random(3) + lore / 4 + 3;

            int battleResult = c.RunBattle(97, c.Here, [11, t4, t2, 4, t3, 1, -1, 0, 0]);

            // Result 0 goes to card 142 with SavedCard set to 138. Results 1 and 2 drop away and
            // go to card 12. Results 3 and 4 wait until hour 0 and go to card 143.
            switch (battleResult)
            {
                case 0:
                    ShowPicture(c, 286); // F286
                    c.Screen.Text(0x0D, TextFrame.OnPicture);
                    c.PassHours(1);
                    c.State.SavedCard = 138;
                    c.Next = 142;
                    break;
                case 1:
                case 2:
                    c.DropAway();
                    ShowPicture(c, 286); // F286
                    c.Screen.Text(0x0B, TextFrame.OnPicture);
                    c.PassHours(1);
                    c.Next = 12;
                    break;
                case 3:
                case 4:
                    ShowPicture(c, 144); // F144
                    c.Screen.Text(0x0C, TextFrame.OnPicture);
                    c.WaitUntilHour(0);
                    c.Next = 143;
                    break;
            }
            // Because this is set after any battle result, later arrivals at this location open
            // card 138.
            c.State.Locations[c.Here].ArrivalCard = 138;
        }
        else
        {
            ShowPicture(c, 27); // F027
            c.Screen.Text(0x0E, TextFrame.OnPicture);
            // Without VillageEvil, the accusation costs 2 points of skill 9 for target -1 and six
            // hours, and then leads to card 12.
            c.AddSkill(-1, 9, -2);
            c.PassHours(6);
            c.Next = 12;
        }
    }
}
