/*
 * Shared helpers for the banking-house cards: converting bank notes, depositing Florins, and
 * handing out commissions that send the party either to a delivery card or to a far-commission
 * card. GiveACommission records the return path in SavedCard and SavedCard2 before setting Next,
 * so the follow-up card knows where to go back. CommissionPending and CommissionDone let a house
 * card check, by owner and current location, whether quest 3, quest 10 or a busy event is still
 * open or already resolved. All helpers act directly on the party and card variables in the given
 * CardContext.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using System.Globalization;

namespace Jalleren.Cards.Scripts;

internal static class BankingHouses
{
    /// <summary>
    /// Card numbers used as Next targets, and the quest and event kinds that the checks below match
    /// against.
    /// </summary>
    public const int DeliveryCard = 144;
    public const int ErrandRewardCard = 145;
    public const int FarCommissionCard = 337;
    public const int FarCommissionRewardCard = 338;
    public const int DeliveryQuest = 3;
    public const int FarQuest = 10;
    public const int BusyKind = 7;

    /// <summary>
    /// Moves all Florins held as bank notes into the purse, then charges six units per Florin in
    /// Money.From's third amount, keeping that charge in Money[1].
    /// </summary>
    public static void RedeemLetters(CardContext c)
    {
        var party = c.State.Party;
        var florins = party.BankNotes.Florins;
        party.Purse = party.Purse.Add(florins);
        // Shift binds more loosely than addition, so this is ((f << 1) + f) << 1 = 6f; with 5
        // Florins of notes the charge is 30.
        c.Variables.Money[1] = Money.From(0, 0, (florins << 1) + florins << 1);
        // The notes are cleared only after their value has been read into the purse and the
        // charge.
        party.BankNotes = party.BankNotes with { Florins = 0 };
        party.Purse = party.Purse.Subtract(c.Variables.Money[1]);
    }

    /// <summary>
    /// Returns false when nothing can be deposited, so the caller can branch on whether a deposit
    /// happened.
    /// </summary>
    public static bool DepositFlorins(CardContext c)
    {
        var party = c.State.Party;
        // The prompt defaults to the whole purse; the typed number is clamped to 0..500, so typing
        // 700 with 300 in the purse gives 500 here and 300 after the cap below.
        var amount = Math.Clamp(CardContext.ParseNumber(c.AskText("Deposit how many Florins?", party.Purse.Florins.ToString(CultureInfo.InvariantCulture), FarQuest)), 0, 500);
        if (party.Purse.Florins < amount)
        {
            amount = party.Purse.Florins;
        }

        if (amount == 0)
        {
            return false;
        }

        party.Purse = party.Purse.Subtract(amount);
        party.BankNotes = party.BankNotes with
        {
            Florins = (short)(party.BankNotes.Florins + amount),
        };
        // Money[0] holds the new bank balance, not the amount just deposited.
        c.Variables.Money[0] = Money.From(party.BankNotes.Florins);
        return true;
    }

    /// <summary>
    /// Either starts a quest-3 delivery to the nearest location of type 2 or a quest-10 commission;
    /// the delivery reward is twice LocationQuery(Here, 2) against once for the far commission.
    /// </summary>
    public static void GiveACommission(CardContext c, int owner, int houseCard, int deliveryPercent, int picture, int text, TextFrame frame)
    {
        if (c.Random(100) < deliveryPercent)
        {
            c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2) * 2, 0, 0);
            c.Screen.ShowPicture(PictureNames.Of(picture));
            c.Screen.Text(text, frame);
            var target = NearestCastle(c);
            c.Variables.Location = target;
            // The quest value is the city ordinal plus the owner, so different owners in one city
            // get different values.
            c.StartQuest3(owner, target, c.City.Ordinal + owner, 12, 2, 0);
            c.PassHours(1);
            // Delivery keeps the house card in SavedCard and the target in SavedCard2; the far
            // branch below stores them the other way round, with the quest's card in SavedCard.
            c.SavedCard = houseCard;
            c.State.SavedCard2 = target;
            c.Next = DeliveryCard;
            return;
        }

        c.PassHours(1);
        c.Variables.Money[0] = Money.From(c.LocationQuery(c.Here, 2), 0, 0);
        c.Screen.ShowPicture(PictureNames.Of(picture));
        c.Screen.Text(text, frame);
        c.SavedCard = c.StartQuest10(owner);
        c.State.SavedCard2 = houseCard;
        c.Next = FarCommissionCard;
    }

    /// <summary>
    /// Searches from the current location's X/Y for the nearest location of type 2.
    /// </summary>
    public static int NearestCastle(CardContext c)
    {
        var city = c.State.Locations[c.Here];
        return c.NearestLocationOfType(city.X, city.Y, 2);
    }

    /// <summary>
    /// Creates a BusyKind event for this owner at the current location, which CommissionPending
    /// then treats as a pending commission.
    /// </summary>
    public static void BusyForThreeDays(CardContext c, int owner) =>
        c.Events.Create(-2, c.Here, 95, BusyKind, owner, 0, 0, 72, 0, 0);

    /// <summary>
    /// True while a far quest or delivery quest for this owner at this location is open, or the
    /// owner's busy event is present here.
    /// </summary>
    public static bool CommissionPending(CardContext c, int owner) =>
        c.Events.QuestWithValue(FarQuest, owner, c.Here) ||
        c.Events.QuestWithValue(DeliveryQuest, owner, c.Here) ||
        c.EventTypeAtHere(BusyKind, owner);

    public static bool CommissionDone(CardContext c, int owner) =>
        c.Events.ResolvedQuestAt(FarQuest, owner, c.Here) ||
        c.Events.ResolvedQuestAt(DeliveryQuest, owner, c.Here);
}
