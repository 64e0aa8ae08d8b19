/*
 * Runs the daytime church. Before showing seven options, it sets up Money[0] as a tenth of the
 * purse and Money[1] as the whole purse: attend mass, confess, ask for the next mass, give a
 * tenth, enter the nave toward the sanctuary, and two street exits. Mass and the next-mass
 * question map the time band and location rating HereQuery(2) either to worship or to an hour in
 * name slot 3. Confession and alms cost hours and raise attribute 6. ChurchForTheHour then sends
 * the party to the night church card once daylight has ended. The alms option also spreads the
 * gain across present members and, for large gifts, raises skill 9 for everyone.
 */
using System;
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

public sealed class CityChurchByDay : Card
{
    public const int CardNumber = 52;
    private const string MsgName = "$CityC00";

    // Picture IDs: 28 = church exterior; 290 = altar; 155 = nave.
    private const int Picture = 28;
    private const int AltarPicture = 290;
    private const int NavePicture = 155;
    private const int MainStreet = 6;
    private const int SideStreet = 9;
    private const int ChurchAtNight = 53;
    private const int PoliticsCalls = 111;
    private const int Sanctuary = 129;

    private const int Politics = 2;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.Screen.Show(MsgName, PictureNames.Of(Picture));

        // This count decides how many menu entries Enable turns on. The state array must have the
        // same length, because the loop below copies every element into the menu.
        var membersEnabled = 7;

        var state = new OptionState[]
        {
            OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled,
        };

        c.StandingSeen = c.Reputation(c.Here);

        var copper = c.State.Party.Purse;
        var total = copper.TotalPfennigs;

        // With fewer than 10 pfennigs, a tenth rounds down to 0. For example, 9 / 10 = 0, so
        // giving a tenth is only Shown.
        if (total < 10)
            state[3] = OptionState.Shown;

        // Money[0] holds the tenth that GiveATenth will take, so the menu text can quote it before
        // the choice is made.
        c.Variables.Money[0] = Money.FromPfennigs((short)(total / 10));
        c.Variables.Money[1] = c.State.Party.Purse;

        if (!c.Hostile() && c.StandingSeen > -10)
            state[4] = OptionState.Shown;

        // Empty lists mean this card offers no item or saint choices.
        c.SetCardItems([]);
        c.SetCardSaints([]);

        var menu = Menu(c);
        menu.Enable([..Enumerable.Range(0, membersEnabled)]);

        for (var i = 0; i < state.Length; i++)
            menu[i] = state[i];

        c.Next = Number;

        return menu.Run(
        [
            new MenuLine(() => AttendMass(c), OptionHint.Saying("No risk.", -2)),
            new MenuLine(_ => Confess(c), () => LeaderAssured(c)),
            new MenuLine(() => AskForTheNextMass(c), OptionHint.Saying("No risk.", -2)),
            new MenuLine(_ => GiveATenth(c), () => LeaderAssured(c)),
            new MenuLine(
                () =>
                {
                    ShowPicture(c, NavePicture);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    c.Next = Sanctuary;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                () =>
                {
                    var street = c.IsDaylight;
                    c.Next = street ? MainStreet : MainStreet;
                },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(
                () =>
                {
                    var street = c.IsDaylight;
                    c.Next = street ? SideStreet : SideStreet;
                },
                OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static int ChurchForTheHour(CardContext c) =>
        c.IsDaylight ? CardNumber : ChurchAtNight;

    private static OptionHint LeaderAssured(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.Say("Success is assured.", c.Leader);
    }

    private static void AttendMass(CardContext c)
    {
        var rating = c.HereQuery(2);
        var worship = false;
        var hour = 6;

        switch (TimeOfDay.BandFromOne(c.State.Date.Hour))
        {
            case 2:
                worship = true;
                break;

            case 3:
            case 4:
            case 5:
                int minimum;

                // The band is read again to pick the rating needed: band 3 needs 5, band 4 needs
                // 6, and band 5 (the default) needs 7.
                switch (TimeOfDay.BandFromOne(c.State.Date.Hour))
                {
                    case 4:
                        minimum = 6;
                        break;
                    case 3:
                        minimum = 5;
                        break;
                    default:
                        minimum = 7;
                        break;
                }

                if (rating >= minimum) worship = true;
                else if (rating > 3) hour = 18;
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
                c.AddAttribute(i, 6, c.Skill(i, 8) / 8 + c.Skill(i, 11) / 35 + 1);

            // Waits until the end of the current three-hour band, so band 4 waits until hour 15.
            c.WaitUntilHour((TimeOfDay.BandFromOne(c.State.Date.Hour) + 1) * 3);
            ShowPicture(c, AltarPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            c.Next = ChurchForTheHour(c);
        }
        else
        {
            c.PassHours(0);
            // On no worship, the hour from the switch (6 or 18) is named in slot 3 for text 1.
            c.NameToSlot(3, hour, 0);
            ShowPicture(c, NavePicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.Next = CardNumber;
        }
    }

    private static void Confess(CardContext c)
    {
        var standing = c.StandingSeen;
        // The cost in hours depends on standing, using integer division that truncates toward
        // zero. Standing 30 gives 30/-10 + 11 = 8, and standing 0 gives 11. Standing -40 gives
        // -40/20 + 12 = 10, and standing -10 gives 0 + 12 = 12. Numbers[0] carries the result into
        // text 3.
        var hours = standing >= 0 ? (standing / -10) + 11 : standing / 20 + 12;
        c.Variables.Numbers[0] = hours;

        ShowPicture(c, AltarPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(hours);

        var faith = c.Skill(-1, 8);
        // Two independent rolls must both pass: one against skill 8 and one against 25. Only then
        // is skill 9 practised.
        if (c.Random(100) <= faith && c.Random(100) <= 25)
            c.PracticeSkill(-1, 9, 1, 10, -1);

        var confidence = c.Random(5);
        // The leader gains Random(5) + Skill(-1,8)/10 + 2. With skill 30 and a roll of 2, that is
        // 2 + 3 + 2 = 7.
        confidence += c.Skill(-1, 8) / 10 + 2;

        c.AddAttribute(c.Leader, 6, confidence);
        c.Next = ChurchForTheHour(c);
    }

    private static void AskForTheNextMass(CardContext c)
    {
        var rating = c.HereQuery(2);
        int hour;

        switch (TimeOfDay.BandFromOne(c.State.Date.Hour))
        {
            case 2: hour = 6; break;
            case 3: hour = rating >= 5 ? 9 : rating == 4 ? 18 : 6; break;
            case 4: hour = rating >= 6 ? 12 : rating >= 4 ? 18 : 6; break;
            // In band 5, a rating of 7 or more gives hour 15 and exactly 3 gives 6. Every other
            // rating, including those below 3, gives 18.
            case 5: hour = rating >= 7 ? 15 : rating == 3 ? 6 : 18; break;
            case 6: hour = rating >= 4 ? 18 : 6; break;
            case 7: hour = rating >= 6 ? 21 : 6; break;
            // Bands not listed, such as 0 and 1, name hour 0.
            default: hour = 0; break;
        }

        c.NameToSlot(3, hour, 0);

        // When the politics quest is active here with a nonzero first fact, the party is sent to
        // the politics card. SavedCard records this card so the party can come back to it.
        if (c.Events.QuestAt(Politics, c.Here) && c.Events.FactValue(Politics, 0, c.Here) != 0)
        {
            ShowPicture(c, NavePicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.State.SavedCard = CardNumber;
            c.Next = PoliticsCalls;
        }
        else
        {
            ShowPicture(c, NavePicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.Next = CardNumber;
        }
    }

    private static void GiveATenth(CardContext c)
    {
        var copper = c.State.Party.Purse;
        var total = copper.TotalPfennigs;
        // The tenth is taken from the purse's total in pfennigs, truncated. A purse of 1 259 gives
        // 125.
        var alms = (short)(total / 10);

        c.State.Party.Purse = copper.Subtract(0, 0, alms);

        // The share to spread is the alms divided by six per present member. For example, 120 alms
        // with 2 present gives 10.
        var share = alms / (c.PresentCount() * 6);
        // The member with the highest skill 8 is filled first. Their attribute 6 is raised toward
        // its maximum, with the gain clamped to 0–99.
        var leader = c.PartyMaxSkill(8);
        var leaderGain = c.AttributeMaximum(leader, 6) - c.Attribute(leader, 6);
        c.AddAttribute(leader, 6, Math.Clamp(leaderGain, 0, 99));

        var done = 1;
        // The first member's gain is subtracted, so only the leftover share, if positive, reaches
        // the others.
        share -= Math.Clamp(leaderGain, 0, 99);

        if (share > 0)
        {
            var left = share;
            var slot = leader;

            do
            {
                // done counts the members visited, including the first. The loop stops after
                // PresentCount members or once left reaches 0. Members who are not Able are
                // skipped, but they still count toward done.
                if (c.PresentCount() <= done++)
                    break;

                slot++;

                // The slot index wraps to 0 once it goes past PresentCount.
                if (c.PresentCount() < slot)
                    slot = 0;

                if (c.Status(slot) != CharacterStatus.Able)
                    continue;

                var gain = c.AttributeMaximum(slot, 6) - c.Attribute(slot, 6);
                // Each member is filled to their maximum, not just by the amount left. The clamped
                // gain is then taken off left.
                c.AddAttribute(slot, 6, Math.Clamp(gain, 0, 99));
                left -= Math.Clamp(gain, 0, 99);
            } while (left > 0);
        }

        // Only gifts above 600 add Skill(i,8)/30 to skill 9 for every non-empty slot among the
        // first five. A gift of exactly 600 gets text 7 below but no skill bonus.
        if (alms > 600)
        {
            for (var i = 0; i < 5; i++)
                if (c.Status(i) != CharacterStatus.Empty)
                    c.AddSkill(i, 9, c.Skill(i, 8) / 30);
        }

        ShowPicture(c, NavePicture);
        // The text depends on the gift: below 120 gives text 5, 120–599 gives text 6, and 600 or
        // more gives text 7.
        c.Screen.Text(alms < 120 ? 5 : alms < 600 ? 6 : 7, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(1);
        c.Next = ChurchForTheHour(c);
    }
}
