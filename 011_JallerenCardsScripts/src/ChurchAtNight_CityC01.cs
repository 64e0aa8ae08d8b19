/*
 * Runs the night visit to the church. It shows the exterior, records the party's standing here,
 * and offers four options: attend mass, ask about the next mass, enter the chapel toward the
 * sanctuary card, or pass time and move to card 19. Both mass options turn the current time band
 * and the location rating from HereQuery(2) into either a worship result or an hour that is put
 * into name slot 3 for the altar boy's text. c.Next is set to this card before the menu runs, and
 * each action overwrites it with the card that follows.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class ChurchAtNight_CityC01 : Card
{
    public const int CardNumber = 53;

    // Picture IDs: 60 = night exterior; 272 = night mass; 233 = altar boy; 155 = chapel nave.
    private const int Picture = 60;
    private const int MassPicture = 272;
    private const int AltarBoyPicture = 233;
    private const int ChapelPicture = 155;
    private const int ChurchByDay = 52;
    private const int Church = 19;
    private const int Sanctuary = 129;
    private const int NoMassHour = 6;
    private const int StaleHintWord = -1;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // StandingSeen is kept on the context, and the chapel option's state below is derived from
        // it.
        c.StandingSeen = c.Reputation(c.Here);

        // The chapel option is Shown when the party is not hostile and standing is above -10, and
        // Enabled otherwise. For example, standing -10 gives Enabled, while -9 with no hostility
        // gives Shown.
        var state = !c.Hostile() && c.StandingSeen > -10
            ? OptionState.Shown
            : OptionState.Enabled;

        var menu = Menu(c);
        menu.Enable([0, 1, 2, 3]);
        // Only the chapel entry is overridden. The other three options keep the state set by
        // Enable.
        menu[2] = state;

        c.Next = Number;

        return menu.Run(
        [
            new MenuLine(
                () => AttendMass(c),
                OptionHint.Saying("No risk.", -2)),

            new MenuLine(
                () => AskAboutMass(c),
                () => LeaderHint(c)),

            new MenuLine(
                () =>
                {
                    ShowPicture(c, ChapelPicture);
                    c.Screen.Text(4, TextFrame.OnPicture);
                    c.Next = Sanctuary;
                },
                OptionHint.Saying("Success is assured.", -2)),

            new MenuLine(
                () =>
                {
                    c.PassHours(0);
                    c.Next = Church;
                },
                () => LeaderHint(c)),
        ]);
    }

    private static OptionHint LeaderHint(CardContext c)
    {
        // The hint also stores the leader in Chosen[0], so whatever follows this option refers to
        // the leader.
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.Say("Success is assured.", c.Leader);
    }

    /// <summary>
    /// Waiting through mass can move the clock into daylight, and in that case the party continues
    /// on the day church card.
    /// </summary>
    private int ThisCardForTheHour(CardContext c) =>
        c.IsDaylight ? ChurchByDay : CardNumber;

    private void AttendMass(CardContext c)
    {
        var rating = c.HereQuery(2);
        var worship = false;
        var hour = NoMassHour;

        // Only bands 0–3, 6 and 7 are handled. In any other band, worship stays false and the hour
        // stays NoMassHour.
        switch (TimeOfDay.BandFromOne(c.State.Date.Hour))
        {
            case 0:
            case 1:
                worship = rating >= 7;
                break;

            case 2:
                worship = true;
                break;

            case 3:
                if (rating >= 5) worship = true;
                else hour = rating > 3 ? 18 : NoMassHour;

                break;

            case 6:
                worship = rating >= 4;
                break;

            case 7:
                worship = rating >= 6;
                break;
        }

        if (worship)
        {
            for (var i = 0; i < c.PartySize; i++)
                c.AddAttribute(i, 6, c.Skill(i, 8) / 60 + c.Skill(i, 11) / 40 + 1);

            // Waits until the end of the current three-hour band. Band 2 waits until hour (2+1)*3
            // = 9.
            c.WaitUntilHour((TimeOfDay.BandFromOne(c.State.Date.Hour) + 1) * 3);
            ShowPicture(c, MassPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = ThisCardForTheHour(c);
        }
        else
        {
            c.PassHours(0);
            // The hour chosen by the switch goes into slot 3 so that text 1 can name it.
            c.NameToSlot(3, hour, 0);
            ShowPicture(c, AltarBoyPicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = CardNumber;
        }
    }

    private void AskAboutMass(CardContext c)
    {
        var rating = c.HereQuery(2);
        // A behaviour flag picks 6 or -1 as the starting hour. That value is kept only when the
        // band matches none of the cases below.
        var hour = c.State.Behaviour.FixChurchAltarBoyStaleHour ? 6 : -1;

        switch (TimeOfDay.BandFromOne(c.State.Date.Hour))
        {
            case 0: hour = rating >= 7 ? 0 : 6; break;
            case 1: hour = rating >= 7 ? 0 : 6; break;
            case 2: hour = 6; break;
            // Band 3 gives hour 9 for rating 5 or more, 18 for rating exactly 4, and 6 for
            // anything lower.
            case 3: hour = rating >= 5 ? 9 : rating == 4 ? 18 : 6; break;
            case 6: hour = rating >= 4 ? 18 : 6; break;
            case 7: hour = rating >= 6 ? 21 : 6; break;
        }

        c.NameToSlot(3, hour, 0);
        ShowPicture(c, AltarBoyPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.Next = CardNumber;
    }
}
