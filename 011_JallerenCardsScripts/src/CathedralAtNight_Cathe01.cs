/*
 * Runs the night-time cathedral card. Run builds a six-option menu from reputation, the party's
 * relic items and whether the bishop's task was resolved here, then hands control to the chosen
 * action. Before the menu runs, Run stores the current standing in c.StandingSeen, and RewardHint
 * reads it back, so the hint reflects standing on entry. The menu is kept in _menu so DonateARelic
 * can reset the relic option after an item is taken. Most actions end by setting c.Next to this
 * card, or to day card 50 once daylight has come.
 */
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>The cathedral after dark.</summary>
public sealed class CathedralAtNight_Cathe01 : Card
{
    public const int CardNumber = 51;

    private const int Picture = 17;
    private const int MassPicture = 272;
    private const int PriestPicture = 155;
    private const int NoRelicTalkPicture = 299;
    private const int PrelatePicture = 271;
    private const int BigCathedralTalkPicture = 269;
    private const int BishopPicture = 243;
    private const int CathedralByDay = 50;
    private const int Church = 19;
    private const int Sanctuary = 129;
    private const uint RelicFlag = 0x1000;
    private const int BishopsTask = 10;
    private const int BishopsTaskOwner = 3;
    private const int RelicOption = 2;

    /// <summary>
    /// Set in Run before the menu starts; DonateARelic dereferences it with the null-forgiving
    /// operator, so it is reached only through that menu.
    /// </summary>
    private CardMenu? _menu;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        OptionState[] options = new OptionState[6];
        for (int i = 0; i < options.Length; i++) options[i] = OptionState.Enabled;
        options[RelicOption] = OptionState.Enabled;
        options[3] = OptionState.Enabled;
        options[5] = OptionState.Hidden;

        int standing = c.Reputation(c.Here);
        c.StandingSeen = standing;

        // With no relic-flagged item anywhere in the party (-2), option 2 is set to Shown instead
        // of Enabled.
        if (c.CountItemsWithFlags(-2, RelicFlag) == 0)
            options[RelicOption] = OptionState.Shown;
        // Option 3 changes from Enabled to Shown only when the place is not hostile and standing
        // is above -10.
        if (!c.Hostile() && standing > -10)
            options[3] = OptionState.Shown;

        // Option 5 leaves Hidden only once quest 10 of owner 3 is resolved at this location.
        if (c.Events.ResolvedQuestAt(BishopsTask, BishopsTaskOwner, c.Here))
            options[5] = OptionState.Enabled;

        _menu = Menu(c, 0);
        _menu.Enable(0, 1, 2, 3, 4, 5);
        _menu[RelicOption] = options[RelicOption];
        _menu[3] = options[3];
        _menu[5] = options[5];
        // Set before the menu runs so that any choice that does not assign c.Next comes back to
        // this card.
        c.Next = Number;
        return _menu.Run(
            new MenuLine(() => AttendMass(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => TalkToAPriest(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => DonateARelic(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { c.PassHours(0); c.Next = Sanctuary; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => { c.PassHours(0); c.Next = Church; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() => AskForTheReward(c), () => RewardHint(c)));
    }

    /// <summary>
    /// By daylight the party goes to card 50; otherwise it stays on 51.
    /// </summary>
    private int ThisCardForTheHour(CardContext c) =>
        c.IsDaylight ? CathedralByDay : CardNumber;

    private void AttendMass(CardContext c)
    {
        bool conducted = false;
        int holiness = c.HereQuery(2);
        int slot = 6;
        // Only band 7 can start the mass, and only at holiness 7 or more. Bands 0, 1, 3 and 6 only
        // pick the name slot for the refusal text. In band 3, slot still holds 6, so holiness 6
        // gives slot 1 and holiness 5 gives slot 18.
        switch (TimeOfDay.BandFromOne((int)c.State.Date.Hour))
        {
            case 0:
            case 1:
                if (holiness >= 8) slot = 1;
                break;
            case 3:
                if (holiness >= slot) slot = 1;
                else if (holiness > 4) slot = 18;
                break;
            case 6:
                if (holiness >= 5) slot = 1;
                break;
            case 7:
                if (holiness >= 7) conducted = true;
                else slot = 6;
                break;
            default:
                slot = 6;
                break;
        }

        if (conducted)
        {
            // Each member gains attribute 6 by skill 11 / 40 + skill 8 / 60 + 1, so skills 80 and
            // 60 give 2 + 1 + 1 = 4.
            for (int m = 0; m < c.PartySize; m++)
                c.AddAttribute(m, 6, c.Skill(m, 11) / 40 + c.Skill(m, 8) / 60 + 1);
            // Waits until hour (band + 1) * 3, so band 7 waits until hour 24.
            c.WaitUntilHour((TimeOfDay.BandFromOne((int)c.State.Date.Hour) + 1) * 3);
            ShowPicture(c, MassPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = ThisCardForTheHour(c);
            return;
        }

        // On the refusal path the chosen slot is named into text slot 3, and the card reloads as
        // 51 whatever the daylight.
        c.PassHours(0);
        c.NameToSlot(3, slot, 0);
        ShowPicture(c, PriestPicture);
        c.Screen.Text(1, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    private void TalkToAPriest(CardContext c)
    {
        // Query 0x25 is kept in Numbers[0] and, when nonzero, named into slot 0. Its value 0, 1 or
        // other picks the picture and text. A nonzero query 0x26 switches the texts from 3 to 5
        // over to 6 to 8.
        int relic = c.HereQuery(0x25);
        c.Variables.Numbers[0] = relic;
        if (relic != 0)
            c.NameToSlot(0, relic, 0);

        int also = c.HereQuery(0x26);
        if (also == 0)
        {
            if (relic == 0)
                { ShowPicture(c, NoRelicTalkPicture); c.Screen.Text(3, TextFrame.OnPicture); }
            else if (relic == 1)
                { ShowPicture(c, PrelatePicture); c.Screen.Text(4, TextFrame.OnPicture); }
            else
                { ShowPicture(c, BigCathedralTalkPicture); c.Screen.Text(5, TextFrame.OnPicture); }
        }
        else
        {
            c.NameToSlot(1, also, 1);
            if (relic == 0)
                { ShowPicture(c, NoRelicTalkPicture); c.Screen.Text(6, TextFrame.OnPicture); }
            else if (relic == 1)
                { ShowPicture(c, PrelatePicture); c.Screen.Text(7, TextFrame.OnPicture); }
            else
                { ShowPicture(c, PrelatePicture); c.Screen.Text(8, TextFrame.OnPicture); }
        }

        c.PassHours(1);
        ShowPicture(c, Picture);
        c.Next = ThisCardForTheHour(c);
    }

    private void DonateARelic(CardContext c)
    {
        // Donating raises standing here and grants attribute 6 to the party. It names the first
        // relic before it is taken, then resets option 2: Enabled while relics remain, Shown after
        // the last one.
        c.AdjustReputation(c.Here, 30, 30);
        c.AddAttribute(-2, 6, 99);
        c.Variables.Chosen[0] = c.Leader;
        c.NameToSlot(0, c.FirstItemWithFlags(-2, RelicFlag), 0);
        c.TakeItemWithFlags(-2, RelicFlag);
        _menu![RelicOption] = OptionState.Shown;
        if (c.CountItemsWithFlags(-2, RelicFlag) != 0)
            _menu[RelicOption] = OptionState.Enabled;

        ShowPicture(c, PrelatePicture);
        // The text index used here is BishopsTask, that is 10.
        c.Screen.Text(BishopsTask, TextFrame.OnPicture);
        c.PassHours(3);
        ShowPicture(c, Picture);
        c.Next = ThisCardForTheHour(c);
    }

    /// <summary>
    /// Standing at or below -10, as recorded on menu entry, shows a zero chance; anything higher
    /// shows the assured text.
    /// </summary>
    private static OptionHint RewardHint(CardContext c) =>
        c.StandingSeen <= -10 ? OptionHint.ChanceOf(0, -2)
        : OptionHint.Say("Success is assured.", -2);

    /// <summary>
    /// Shows the bishop picture and text 11 and passes no hours; no item, quest or standing changes
    /// here.
    /// </summary>
    private void AskForTheReward(CardContext c)
    {
        ShowPicture(c, BishopPicture);
        c.Screen.Text(11, TextFrame.OnPicture);
        c.PassHours(0);
        ShowPicture(c, Picture);
        c.Next = ThisCardForTheHour(c);
    }
}
