using System;

using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Fugger's Bank: redeeming and buying letters of credit, and asking for and
/// reporting commissions.
/// </summary>
public sealed class FuggerBank : Card
{
    /// <summary>
    /// Key of this house in the BankingHouses calls, and the offset added to the city ordinal to
    /// seed RandomName.
    /// </summary>
    private const int House = 8;
    private const int WelcomePicture = 356;
    private const int GuardedPicture = 353;
    private const int PursePicture = 194;
    private const int ChestPicture = 195;

    public override int Number => 67;

    public override int Run(CardContext c)
    {
        var v = c.Memory;
        var standing = c.LocationQuery(c.Here, 0);
        // The welcome picture needs both the local standing and FuggerStanding to be non-negative.
        // The chosen picture is passed to the handlers so they can restore it after showing the
        // purse or chest.
        var picture = standing >= 0 && c.State.FuggerStanding >= 0 ? WelcomePicture : GuardedPicture;
        Show(c, picture);
        // The default destination is this card again, so the visit repeats unless a handler or the
        // round check sends the party elsewhere.
        c.Next = Number;

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 6, 7);

        c.Variables.Chosen[0] = c.Leader;
        c.RandomName(c.City.Ordinal + House);
        if (c.State.Party.BankNotes.Florins > 0)
            c.Variables.Money[0] = Money.From((int)c.State.Party.BankNotes.Florins);
        else
            menu[0] = OptionState.Hidden;
        // A negative FuggerStanding recovers by one point per run of this card, and zero rises to
        // one.
        if (c.State.FuggerStanding <= 0)
            c.State.FuggerStanding++;
        // No commission can be asked while one is pending, while HereQuery(0) is negative or while
        // FuggerStanding is negative.
        if (BankingHouses.CommissionPending(c, House) || c.HereQuery(0) < 0 || c.State.FuggerStanding < 0)
            menu[2] = OptionState.Hidden;
        if (BankingHouses.CommissionDone(c, House))
        {
            menu[2] = OptionState.Hidden;
            menu[3] = OptionState.Enabled;
        }
        // With one florin or less in the purse, the buy line is set to Shown instead of the
        // Enabled state it got above.
        if (c.State.Party.Purse.Florins <= 1)
            menu[1] = OptionState.Shown;
        menu.EachRound = () =>
        {
            // standing was captured at entry, but FuggerStanding is read live, so a loss during
            // this visit can reach the limit. For example, standing -60 and FuggerStanding -40 sum
            // to -100 and send the party to card 21.
            if (standing + c.State.FuggerStanding <= -100)
            {
                ShowPicture(c, 10);
                c.Screen.Text(5);
                c.Next = 21;
                return;
            }
            menu.Block = standing >= 0 && c.State.FuggerStanding >= 0
                ? 0 : 2;
        };
        menu.OnChoice = () => c.Variables.Chosen[0] = c.Leader;

        // Lines are indexed 0 to 9 in this order, matching the menu[...] indices set above. The
        // buy chance is twice the leader's attribute 5 plus both standings, clamped to 0..99:
        // attribute 20, standing 10 and FuggerStanding 5 give 55. The commission chance re-reads
        // the local standing, adds HereQuery(12) and PartyGet(4), and is clamped to 10..50.
        return menu.Run(
            new MenuLine(
                _ => RedeemLetters(c, menu, picture),
                () => new OptionHint(100, "Success is assured.", c.Leader),
                null),
            new MenuLine(
                _ => BuyALetter(c, menu, picture),
                () => new OptionHint(System.Math.Clamp((c.Attribute(c.Leader, 5) << 1)
                    + standing + c.State.FuggerStanding, 0, 99), "", c.Leader),
                null),
            new MenuLine(
                chance => AskForACommission(c, menu, picture, chance),
                () => new OptionHint(System.Math.Clamp(
                    c.LocationQuery(c.Here, 0)
                    + (c.HereQuery(12) + c.PartyGet(4)), 10, 50), "", c.Leader),
                null),
            new MenuLine(
                _ => ReportTheCommission(c, menu, picture),
                OptionHint.Saying("Success is assured."),
                null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null),
            new MenuLine(
                _ => c.Next = c.IsDaylight ? 21 : 22,
                OptionHint.Saying("Success is assured."),
                null),
            new MenuLine(
                _ => c.Next = c.IsDaylight ? 9 : 10,
                OptionHint.Saying("Success is assured."),
                null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null),
            new MenuLine(_ => Leave(c), OptionHint.Saying("Success is assured."), null));
    }

    /// <summary>Selling a letter of credit back across the counter.</summary>
    private void RedeemLetters(CardContext c, CardMenu menu, int picture)
    {
        BankingHouses.RedeemLetters(c);
        menu[0] = OptionState.Hidden;
        ShowPicture(c, PursePicture);
        c.Screen.Text(6);
        // Restores the card picture after the purse picture.
        ShowPicture(c, picture);
        c.Next = Number;
    }

    /// <summary>Buying a letter of credit.</summary>
    private void BuyALetter(CardContext c, CardMenu menu, int picture)
    {
        ShowPicture(c, PursePicture);
        c.Screen.Text(3);
        ShowPicture(c, picture);
        if (BankingHouses.DepositFlorins(c))
            menu[0] = OptionState.Enabled;
        c.Next = Number;
    }

    /// <summary>Asking for the commission the house wants done.</summary>
    private void AskForACommission(CardContext c, CardMenu menu, int picture, int chance)
    {
        // The ask line drops to Shown whatever the outcome of the roll.
        menu[2] = OptionState.Shown;
        // On success, GiveACommission takes over and this method does not set c.Next. On failure,
        // the house is marked busy for three days and the card repeats.
        if (c.Succeeds(chance))
            BankingHouses.GiveACommission(c, House, Number, 50, 225, 1, TextFrame.OnPicture);
        else
        {
            ShowPicture(c, GuardedPicture);
            c.Screen.Text(10);
            ShowPicture(c, picture);
            BankingHouses.BusyForThreeDays(c, House);
            c.Next = Number;
        }
    }

    /// <summary>Claiming a finished commission.</summary>
    private void ReportTheCommission(CardContext c, CardMenu menu, int picture)
    {
        var v = c.Memory;
        // filed is the location's stored amount. A type 3 quest with a cash reward pays it twice
        // and a type 10 quest pays it once, so filed 40 pays 80 or 40.
        var filed = c.LocationQuery(c.Here, 2);
        if (c.Events.ResolvedQuestAt(3, House, c.Here))
        {
            c.State.FuggerStanding += 5;
            var reward = c.EventDetail(c.LastEvent);
            // Zero means a cash reward; any other detail is an item whose name goes into Named[1].
            if (reward == 0)
            {
                c.State.Party.Purse = c.State.Party.Purse.Add(filed * 2);
                c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2) * 2);
                ShowPicture(c, ChestPicture);
                c.Screen.Text(7);
                // On the cash path, Location becomes the nearest castle, and SavedCard and
                // SavedCard2 hold this card and the house number before the move to card 145.
                c.Variables.Location = BankingHouses.NearestCastle(c);
                c.SavedCard = Number;
                c.Next = 145;
                c.State.SavedCard2 = House;
                BankingHouses.BusyForThreeDays(c, House);
            }
            else
            {
                c.Variables.Named[1] = c.World.ItemName(reward);
                ShowPicture(c, ChestPicture);
                c.Screen.Text(8);
                ShowPicture(c, picture);
            }
        }
        else if (c.Events.ResolvedQuestAt(10, House, c.Here))
        {
            c.State.FuggerStanding += 5;
            c.State.Party.Purse = c.State.Party.Purse.Add(filed);
            c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2));
            ShowPicture(c, ChestPicture);
            c.Screen.Text(7);
            BankingHouses.BusyForThreeDays(c, House);
            // The type 10 path stores the found event in SavedCard and this card in SavedCard2,
            // the reverse of the type 3 path, before going to card 338.
            c.SavedCard = c.Events.Find(36, -1, c.Here, House, 10);
            c.State.SavedCard2 = Number;
            c.Next = 338;
        }
        else
        {
            // Reporting with no resolved quest costs three points of FuggerStanding.
            c.State.FuggerStanding -= 3;
            ShowPicture(c, 50);
            c.Screen.Text(9);
            c.Next = c.IsDaylight ? 21 : 22;
        }
        // The report line is hidden on every path through this method.
        menu[3] = OptionState.Hidden;
    }

    /// <summary>
    /// Four menu lines use this: text 0, no hours passed, then card 4.
    /// </summary>
    private static void Leave(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 4;
    }
}
