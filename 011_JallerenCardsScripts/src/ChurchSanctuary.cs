/*
 * Runs the church sanctuary card: it draws the scene, builds a five-entry menu and returns
 * whatever the chosen entry leaves in c.Next. The two waiting entries toggle each other, so only
 * the one that fits the current time of day is offered. Leaving and the captain's word both branch
 * on the local standing, which is read once before the menu runs and passed into both actions.
 * Sneaking out rolls against a skill-based chance that is computed both for the menu hint and
 * again at the moment of the attempt.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 129 — CHURCH SANCTUARY.
/// </summary>
public sealed class ChurchSanctuary : Card
{
    public const int CardNumber = 129;

    private const int Picture = 271;
    private const int GuardsPicture = 160;
    private const int SneakingOutPicture = 132;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Setting Next to this card first means any entry that does not set Next leaves the party
        // here.
        c.Next = CardNumber;
        CardMenu menu = Menu(c, 0);
        menu.Enable(2, 3, 4);              // resolve to leave; talk; sneak out
        // Entries 0 and 1 are mutually exclusive: by day only "wait until nightfall" shows, by
        // night only "wait until day".
        menu[0] = c.IsDaylight ? OptionState.Enabled : OptionState.Hidden;  // wait until nightfall
        menu[1] = c.IsDaylight ? OptionState.Hidden : OptionState.Enabled;  // wait until day

        c.RandomName(c.City.Ordinal + 342, 0, 0);
        // The standing is taken before any entry runs, so an entry that changes reputation does
        // not change what GiveUp or AskTheCaptain see on this visit.
        int standing = c.ReputationHere;
        c.SetCardSaints();
        c.SetCardItems();

        return menu.Run(
        // 1 Wait until nightfall.
        [
            new MenuLine(() =>
            {
                // After waiting, the two wait entries swap visibility. This keeps the menu
                // consistent without re-reading IsDaylight.
                c.WaitUntilHour(19);
                menu[0] = OptionState.Hidden;
                menu[1] = OptionState.Enabled;
            },
                OptionHint.Saying("Success is assured.")),
            // 2 Wait until day.
            new MenuLine(() =>
            {
                c.WaitUntilHour(6);
                menu[1] = OptionState.Hidden;
                menu[0] = OptionState.Enabled;
            },
                OptionHint.Saying("Success is assured.")),
            // 3 Resolve to Leave.
            new MenuLine(() => GiveUp(c, standing),
                OptionHint.Saying("Success is assured.")),
            // 4 Try the Captain's Word.
            new MenuLine(() => AskTheCaptain(c, standing),
                OptionHint.Saying("Success is assured.")),
            // 5 Sneak Out by Night.
            new MenuLine(() => SneakOut(c),
                () => ChanceToSneakOut(c)),
        ]);
    }

    // ----- Actions --------------------------------------------------------------

    /// <summary>
    /// Resolve to Leave. A fair standing lets the party go (reply 13); a low
    /// one ends in a battle.
    /// </summary>
    private static void GiveUp(CardContext c, int standing)
    {
        // Standing above -10 or between -75 and -10 both lead to the same peaceful exit to card
        // 13. Only -75 or lower falls through to the battle.
        if (standing > -10)
        {
            ShowPicture(c, GuardsPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            c.Next = 13;
            return;
        }

        if (standing > -75)
        {
            ShowPicture(c, GuardsPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            c.Next = 13;
            return;
        }

        int level = c.Random(3) + 1;
        int beauty = c.Random(5) + 4;
        // Enemy weapons grow with party lore. For example, lore 8 and a roll of 2 give 2 + 2 + 1 =
        // 5.
        int weapons = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        int result = c.RunBattle(24, c.Here + 111, new int[] { 3, weapons, beauty, 0, level, 1, -1, 3, 0 });
        // The reputation penalty applies whatever the battle result is.
        c.AdjustReputation(c.Here, -1, -5);
        int max = 2000 / c.LocationQuery(c.Here, 2);

        // Outcomes 0 and 1 create an event and go to card 19. Outcome 2 reports the party away
        // without setting Next, so the card stays. Outcomes 3 and 4 cost three hours and exit to
        // card 13.
        switch (result)
        {
            case 0:
            case 1:
                c.Events.Create(-2, c.Here, 30, 18, 1, 99, 0, max, 0, 0);
                c.PassHours(1);
                c.Next = 19;
                break;

            case 2:
                c.ReportAway();
                c.PassHours(1);
                break;

            case 3:
            case 4:
                c.PassHours(3);
                c.Next = 13;
                break;
        }

        // This line is reached only after the battle, so standing here is always -75 or lower.
        c.EventHere(17, standing <= -75 ? 240 : 120);
    }

    /// <summary>Try the Captain's word: the reply depends on the standing.</summary>
    private static void AskTheCaptain(CardContext c, int standing)
    {
        if (standing > -10)
        {
            c.Screen.Text(1, TextFrame.BlankPage);
        }
        else if (standing > -75)
        {
            c.Screen.Text(2, TextFrame.BlankPage);
        }
        else
        {
            c.Screen.Text(3, TextFrame.BlankPage);
        }

        // Zero to two hours pass, depending on Random(3). The card then returns to its own
        // picture, and Next is left unchanged.
        c.PassHours(c.Random(3));
        ShowPicture(c, Picture);
    }

    private static OptionHint ChanceToSneakOut(CardContext c)
    {
        // The chance is clamped to 10–99: a skill sum of 5 shows 10, and a sum of 140 shows 99.
        int chance = Math.Clamp(c.PartyMinSkillSum(15, 16), 10, 99);
        // The hint also records the best member in Chosen[0], presumably for the reply texts that
        // name him.
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance, (byte)c.BestMember);
    }

    private static void SneakOut(CardContext c)
    {
        // The chance is recomputed rather than cached, so it reflects the party as it is when the
        // entry runs.
        int chance = ChanceToSneakOut(c).Chance;
        // A roll above the chance fails. With chance 40, a roll of 41 is caught and a roll of 40
        // gets out.
        if (c.Random(100) > chance)
        {
            ShowPicture(c, GuardsPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(1);
            ShowPicture(c, Picture);
        }
        else
        {
            ShowPicture(c, SneakingOutPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.PassHours(2);
            // On success the exit card depends on the time after the two hours have passed, not
            // before.
            c.Next = c.IsDaylight ? 9 : 10;
        }
    }
}
