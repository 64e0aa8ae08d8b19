/*
 * Runs the chapel card. It works out a tithe of one tenth of the purse, shows or hides lines by
 * money and quest state, and wraps each action so the leader is chosen before it runs. Mass,
 * confession and the priest each give a different outcome when the VillageEvil event is present
 * here. The tithe action deducts the amount worked out when the menu was built.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 139 - "Village Chapel"
/// </summary>
public sealed class VillageChapel : Card
{
    public const int CardNumber = 139;

    private const int Picture = 27;
    private const int ChapelPicture = 290;
    private const int PriestPicture = 298;
    private const int VillageEvil = 61;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Variables.Chosen[0] = c.Leader;
        c.Variables.Location = c.Here;
        c.Next = CardNumber;

        long purse = c.State.Party.Purse.TotalPfennigs;

        var menu = this.Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 5);

        // Below 10 pfennigs the tenth would be 0, so the tithe line is only Shown.
        if (purse < 10)
            menu[3] = OptionState.Shown; // can't afford tithe

        // Split into the three Money components by 240 and 12. For example, a purse of 2650 gives
        // a tithe of 265, which becomes 1, 2, 1, and a rest of 2385, which becomes 9, 18, 9.
        long tithe = purse / 10, rest = purse - tithe;
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From((int)(tithe / 240), (int)(tithe % 240 / 12), (int)(tithe % 12));
        c.Variables.Money[1] = Jalleren.Core.Economy.Money.From((int)(rest / 240), (int)(rest % 240 / 12), (int)(rest % 12));

        if (c.Events.QuestAt(10, c.Here))
            menu[4] = OptionState.Enabled; // Adjust Sinful Life
        else
            menu[4] = OptionState.Hidden;

        c.SetCardSaints(System.Array.Empty<int>());
        c.SetCardItems(System.Array.Empty<int>());

        // Resets Chosen[0] to the leader before every action, so texts name the leader even after
        // an earlier action changed it.
        MenuLine Line(System.Action act, System.Func<OptionHint> hint)
            => new(() => { c.Variables.Chosen[0] = c.Leader; act(); }, hint, null);

        return menu.Run(
            Line(() => AttendMass(c), OptionHint.Saying("No risk.")),
            Line(() => Confess(c), () => OptionHint.Say("Success is assured.", c.Leader)),
            Line(() => TalkToThePriest(c), OptionHint.Saying("No risk.")),
            Line(() => GiveATithe(c), OptionHint.Saying("Success is assured.")),
            Line(() => c.Next = 42, OptionHint.Saying("Success is assured.")),
            Line(() => c.Next = 133, OptionHint.Saying("Success is assured."))
        );
    }

    // --- Attend Mass ---------------------------------------------------------

    private static void AttendMass(CardContext c)
    {
        // Attribute 6 moves only in band 1. Under VillageEvil it rises by skill 11/40 + skill 8/60
        // + 1, so 80 and 60 give 4; otherwise it falls by 1. The party then waits until hour 9.
        if (Jalleren.Core.Time.TimeOfDay.Band((int)c.State.Date.Hour) == 1)
        {
            if (c.EventAtHere(VillageEvil))
            {
                int skill = c.Skill(-1, 11) / 40 + c.Skill(-1, 8) / 60 + 1;
                c.AddAttribute(-2, 6, skill);
            }
            else
            {
                c.AddAttribute(-2, 6, -1);
            }

            c.WaitUntilHour(9);
            ShowPicture(c, ChapelPicture);

            // Under VillageEvil, text 0x04 shows when Random(2) is nonzero; otherwise, and always
            // without the event, text 0x02 shows.
            if (c.EventAtHere(VillageEvil) && c.Random(2) != 0)
            {
                c.Screen.Text(0x04, TextFrame.OnPicture);
            }
            else
            {
                c.Screen.Text(0x02, TextFrame.OnPicture);
            }
        }
        else
        {
            ShowPicture(c, 295);
            c.Screen.Text(0x01, TextFrame.OnPicture);
        }

        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    // --- Confess Sins --------------------------------------------------------

    private static void Confess(CardContext c)
    {
        ShowPicture(c, ChapelPicture);

        // Under VillageEvil confession only takes an hour. Otherwise the leader gains Random(50)
        // on attribute 6 and Random(8) hours pass.
        if (c.EventAtHere(VillageEvil))
        {
            c.PassHours(1);
            c.Variables.Chosen[0] = c.Leader;
            c.Screen.Text(0x08, TextFrame.OnPicture);
        }
        else
        {
            c.AddAttribute(c.Leader, 6, c.Random(50));
            c.PassHours(c.Random(8));
            c.Variables.Chosen[0] = c.Leader;
            c.Screen.Text(0x03, TextFrame.OnPicture);
        }

        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    // --- Talk to Priest ------------------------------------------------------

    private static void TalkToThePriest(CardContext c)
    {
        // Checks VillageEvil first, then quest 4 here, then falls back to the default talk; an
        // hour passes in every case.
        if (c.EventAtHere(VillageEvil))
        {
            ShowPicture(c, PriestPicture);
            c.Screen.Text(0x0B, TextFrame.OnPicture);
        }
        else if (c.Events.QuestAt(4, c.Here))
        {
            ShowPicture(c, 297);
            c.Screen.Text(0x0A, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, 299);
            c.Screen.Text(0x09, TextFrame.OnPicture);
        }
        c.PassHours(1);

        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    // --- Give a Tithe --------------------------------------------------------

    private static void GiveATithe(CardContext c)
    {
        // The tenth is recomputed from the current purse. Attribute 6 gains tithe/240 clamped to
        // 1–10, so 265 gives 1 and 3000 gives 10.
        long purse = c.State.Party.Purse.TotalPfennigs / 10;

        c.AddAttribute(c.Leader, 6, (int)System.Math.Clamp(purse / 240, 1, 10));

        if (purse < 240)
        {
            c.Screen.Text(0x05, TextFrame.OnPicture);
        }
        else
        {
            ShowPicture(c, PriestPicture);
            // Text 0x06 is used below 1440 and 0x07 from 1440 up; amounts below 240 already took
            // text 0x05.
            c.Screen.Text(purse < 1440 ? 0x06 : 0x07, TextFrame.OnPicture);
            ShowPicture(c, Picture);
        }

        // Deducts Money[0] as set in Run, not the value recomputed above.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.PassHours(1);
        c.Next = CardNumber;
    }
}
