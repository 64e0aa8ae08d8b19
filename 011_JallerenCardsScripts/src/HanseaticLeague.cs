/*
 * Runs a visit to this League office. Run first checks the local standing and HanseStanding and
 * may send the party away before any menu is shown. Otherwise it builds a ten-line menu for
 * seeking a commission in two ways, reporting one in two ways, chatting with the clerks and
 * leaving. standing is read once at entry and captured by the delegates, while HanseStanding and
 * Fame are read each time they run. Most handlers set c.Next, and Number means a return to this
 * card.
 */
using Jalleren.Core.Economy;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Hanseatic League office: seeking and reporting commissions, and
/// chatting with the clerks, who may name the nearest other city.
/// </summary>
public sealed class HanseaticLeague : Card
{
    /// <summary>
    /// Key of this house in the BankingHouses calls, and the offset in the RandomName seed.
    /// </summary>
    private const int House = 7;
    private const int PursePicture = 194;
    /// <summary>
    /// Event kind created at this location once the clerks have been chatted up; while it exists,
    /// no further standing can be gained by chatting.
    /// </summary>
    private const int ClerksTalk = 46;

    public override int Number => 71;

    public override int Run(CardContext c)
    {
        var v = c.Memory;
        Show(c, 356);
        c.Next = Number;

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 7, 8, 9);

        c.Variables.Chosen[0] = c.Leader;
        c.RandomName(c.City.Ordinal + House);
        var standing = c.LocationQuery(c.Here, 0);
        // A pending commission hides both seek lines, and a finished one also enables both report
        // lines.
        if (BankingHouses.CommissionPending(c, House))
        {
            menu[0] = OptionState.Hidden;
            menu[1] = OptionState.Hidden;
        }
        if (BankingHouses.CommissionDone(c, House))
        {
            menu[0] = OptionState.Hidden;
            menu[1] = OptionState.Hidden;
            menu[2] = OptionState.Enabled;
            menu[3] = OptionState.Enabled;
        }
        // Order matters here. A party at -75 or worse coming from card 1 goes to card 21; any
        // other such party is sent to card 1 after text 2, so it is never sent to card 1 twice in
        // a row.
        if (standing <= -75 && c.PreviousCard == 1)
        {
            c.Next = 21;
            return c.Next;
        }
        if (standing <= -75)
        {
            ShowPicture(c, 277);
            c.Screen.Text(2);
            c.Next = 1;
            return c.Next;
        }
        // This combined check only applies above -75 local standing. For example, standing -30
        // with HanseStanding -20 reaches -50 and ends at card 21.
        if (c.State.HanseStanding + standing <= -50)
        {
            ShowPicture(c, 347);
            c.Screen.Text(3);
            c.Next = 21;
            return c.Next;
        }
        // A HanseStanding of zero or less rises by one on each visit that gets this far.
        if (c.State.HanseStanding <= 0)
            c.State.HanseStanding++;
        var waits = false;
        menu.EachRound = () =>
        {
            // Fame counts in tenths: Fame 50, HanseStanding 3 and standing 10 give 5 + 3 + 10 =
            // 18. That is at most 20, so the party waits: Block becomes 1 and an hour passes after
            // the options.
            waits = c.State.Party.Fame / 10 + c.State.HanseStanding + standing <= 20;
            menu.Block = waits ? 1 : 0;
        };
        menu.AfterOptions = () => { if (waits) c.PassHours(1); };
        // Chance for the report line that can change favour: twice the leader's attribute 5 plus
        // both standings, clamped to 0..99.
        System.Func<OptionHint> standingHint = () => new OptionHint(System.Math.Clamp(
            (c.Attribute(c.Leader, 5) << 1) + c.State.HanseStanding + standing, 0, 99), "", c.Leader);

        // The first seek line halves both standings with integer division, adds full Fame and
        // clamps to 10..50. So standing 7, HanseStanding 5 and Fame 4 give 3 + 2 + 4 = 9, which is
        // raised to 10. The second seek line adds standing and Fame only. The line that can change
        // favour shows standingHint; the other report line is assured.
        return menu.Run(
            new MenuLine(
                chance => SeekACommission(c, menu, chance, waitFirst: true),
                () => new OptionHint(System.Math.Clamp(standing / 2
                    + c.State.HanseStanding / 2 + c.State.Party.Fame, 10, 50), "", c.Leader),
                null),
            new MenuLine(
                chance => SeekACommission(c, menu, chance, waitFirst: false),
                () => new OptionHint(System.Math.Clamp(standing + c.State.Party.Fame, 10, 50), "", c.Leader),
                null),
            new MenuLine(_ => ReportTheCommission(c, favourChanges: true), standingHint, null),
            new MenuLine(
                _ => ReportTheCommission(c, favourChanges: false),
                OptionHint.Saying("Success is assured."),
                null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null),
            new MenuLine(
                _ => c.PassHours(0),
                OptionHint.Saying("Success is assured."),
                null),
            // Chatting up the clerks.
            new MenuLine(
                chance => ChatWithTheClerks(c, chance),
                () => new OptionHint(System.Math.Clamp(
                    c.Attribute(c.Leader, 5) << 1, 0, 99), "", c.Leader),
                null),
            new MenuLine(
                _ => c.Next = c.IsDaylight ? 9 : 10,
                OptionHint.Saying("Success is assured."),
                null),
            new MenuLine(
                _ => c.Next = c.IsDaylight ? 21 : 22,
                OptionHint.Saying("Success is assured."),
                null));
    }

    private void SeekACommission(CardContext c, CardMenu menu, int chance, bool waitFirst)
    {
        // Both seek lines drop to Shown after any attempt, so neither can be tried again in this
        // menu run.
        menu[0] = OptionState.Shown;
        menu[1] = OptionState.Shown;
        if (c.Succeeds(chance))
            BankingHouses.GiveACommission(c, House, Number, 30,
                PursePicture, 6, TextFrame.OnPicture);
        else
        {
            // Only the first seek line costs an hour on failure, and that hour passes before the
            // refusal text and the three busy days.
            if (waitFirst)
                c.PassHours(1);
            c.Screen.Text(5);
            BankingHouses.BusyForThreeDays(c, House);
            EscortedOutAtNight(c);
        }
    }

    /// <summary>Claiming a finished commission.</summary>
    private void ReportTheCommission(CardContext c, bool favourChanges)
    {
        var v = c.Memory;
        var filed = c.LocationQuery(c.Here, 2);
        if (c.Events.ResolvedQuestAt(3, House, c.Here))
        {
            if (favourChanges)
                c.State.HanseStanding += 5;
            var reward = c.EventDetail(c.LastEvent);
            if (reward == 0)
            {
                c.State.Party.Purse = c.State.Party.Purse.Add(filed * 2);
                c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2) * 2);
                ShowPicture(c, PursePicture);
                c.Screen.Text(8);
                c.Variables.Location = BankingHouses.NearestCastle(c);
                c.SavedCard = Number;
                c.Next = 145;
                c.State.SavedCard2 = House;
                // The cash path also calls EndTerms(7) before marking the house busy and handing
                // off to card 145 with both saved cards set.
                c.EndTerms(7);
                BankingHouses.BusyForThreeDays(c, House);
            }
            else
            {
                c.Variables.Named[1] = c.World.ItemName(reward);
                ShowPicture(c, PursePicture);
                c.Screen.Text(8);
            }
        }
        else if (c.Events.ResolvedQuestAt(10, House, c.Here))
        {
            if (favourChanges)
                c.State.HanseStanding += 5;
            c.State.Party.Purse = c.State.Party.Purse.Add(filed);
            c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2));
            ShowPicture(c, PursePicture);
            c.Screen.Text(8);
            BankingHouses.BusyForThreeDays(c, House);
            // Type 10 stores the found event as SavedCard and this card as SavedCard2 before card
            // 338. Here filed is paid once, against twice on the type 3 cash path.
            c.SavedCard = c.Events.Find(36, -1, c.Here, House, 10);
            c.State.SavedCard2 = Number;
            c.Next = 338;
        }
        else
        {
            c.State.HanseStanding -= favourChanges ? 3 : 1;
            ShowPicture(c, 40);
            ShowPicture(c, 159);
            c.Screen.Text(9);
            c.Next = c.IsDaylight ? 21 : 22;
        }
    }

    /// <summary>Chatting with the clerks about the nearest other city.</summary>
    private void ChatWithTheClerks(CardContext c, int chance)
    {
        var here = c.State.Locations[c.Here];
        // Named[2] gets the nearest city's name whether or not the chat succeeds.
        c.Variables.Named[2] = c.LocationName(c.NearestCityPassingOverOneHere(here.X, here.Y));
        // The roll is skipped while a ClerksTalk event exists here, so the gain of one point,
        // capped at 99, happens only once until that event is gone.
        if (!c.EventAtHere(ClerksTalk) && c.Succeeds(chance))
        {
            c.State.HanseStanding = System.Math.Min(c.State.HanseStanding + 1, 99);
            c.PassHours(1);
            c.Screen.Text(7);
            c.Events.Create(-2, c.Here, 10, ClerksTalk, 0, 0, 0, 240);
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(7);
        }
        // The hour spent chatting passes before the daylight check. A chat late in the day can
        // therefore end at night, adding text 10 and going to card 22.
        if (!c.IsDaylight)
            c.Screen.Text(10);
        c.Next = c.IsDaylight ? Number : 22;
    }

    /// <summary>Being escorted out past the night watch.</summary>
    private void EscortedOutAtNight(CardContext c)
    {
        // At night the party sees picture 78 and text 10 and goes to card 22; by day it stays on
        // this card.
        if (!c.IsDaylight)
        {
            ShowPicture(c, 78);
            c.Screen.Text(10);
        }
        c.Next = c.IsDaylight ? Number : 22;
    }

    /// <summary>
    /// Leaving shows text 0, passes no hours and goes to card 4; four menu lines use it.
    /// </summary>
    private static void Leave(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 4;
    }
}
