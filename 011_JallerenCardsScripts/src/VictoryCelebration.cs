/*
 * Runs the victory scene. On entry it rolls a reward from the place's query 2, shows the outcome
 * texts, settles the conflict, passes an hour, sets the conditions, and adds the reward to the
 * party purse before the menu opens. Each of the six gift options adds items and then calls
 * Thanks, which shows a text, passes three hours and picks the next card by daylight. Options 6 to
 * 9 are not enabled.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Port of the original's Card 96: the victory celebration at the end of a conflict — the
/// town pays the party and offers gifts (horses, a weapon, arms and armour, or potions).
/// Ten options, six enabled; choosing a gift thanks the party and moves on (daylight moves
/// to card 18, night to card 25).
/// </summary>
public sealed class VictoryCelebration : Card
{
    private const int OnTheStreets = 18;
    private const int AtTheInnByNight = 25;

    public override int Number => 96;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c, 3);
        menu.Enable(0, 1, 2, 3, 4, 5);

        c.RandomName(c.City.Ordinal + 12, c.LocationQuery(c.Here, 33) % 5 == 0 ? 1 : 0);
        // Reward example: a query 2 of 10 and a roll of 3 give 10 + 3 + 5 = 18.
        c.Variables.Money[0] = Money.From(c.HereQuery(2) + c.Random(5) + 5);
        c.Screen.Text(0, TextFrame.BlankPage);
        c.ConflictOutcome(-1, -1, -1);
        c.PassHours(1);
        // Every condition is cleared before Conditions[0] may be set, so only that flag can be
        // true afterwards.
        Array.Clear(c.Variables.Conditions);
        if (c.HereQuery(24) != 0)
        {
            c.Variables.Conditions[0] = true;
        }

        c.Screen.Text(c.HereQuery(41) == 2 ? 0 : 1, TextFrame.BlankPage);
        // The reward is added only after the texts are shown; Money[0] holds it in between.
        c.State.Party.Purse = c.State.Party.Purse.Add(c.Variables.Money[0]);
        c.Screen.Text(2, TextFrame.OnPicture);

        return menu.Run([
            GiftLine(c, TakeHorses, "Success is assured."),
            GiftLine(c, TakeAFineWeapon, "Success is assured."),
            GiftLine(c, TakeArmourForAll, "Success is assured."),
            GiftLine(c, TakeAKnightsArmour, "Success is assured."),
            GiftLine(c, TakeAWeapon, "Success is assured."),
            GiftLine(c, TakePotions, "Success is assured."),
            GiftLine(c, _ => { }, "screwed up."),
            GiftLine(c, _ => { }, "screwed up."),
            GiftLine(c, _ => { }, "screwed up."),
            GiftLine(c, _ => { }, "screwed up."),
        ]);
    }

    private static MenuLine GiftLine(CardContext c, Action<CardContext> action, string text) =>
        new(_ => action(c), OptionHint.Saying(text, -2), popup: null);

    private static void Thanks(CardContext c, int text)
    {
        c.Screen.Text(text, TextFrame.OnPicture);
        c.PassHours(3);
        c.Next = c.IsDaylight ? OnTheStreets : AtTheInnByNight;
    }

    private static void TakeHorses(CardContext c)
    {
        // One quality is rolled for the whole party, so every member's horse matches, e.g. 10 + 4
        // + 22 = 36.
        int quality = c.HereQuery(2) + c.Random(6) + 22;
        for (int i = 0; i < c.PartySize; i++)
        {
            c.AddItemWithQuality(i, 69, quality);
        }

        Thanks(c, 5);
    }

    private static void TakeAFineWeapon(CardContext c)
    {
        // The place bonus is doubled before the roll is added: a query 2 of 10 and a roll of 5
        // give 5 + 27 * 2 = 59.
        int quality = c.Random(10) + (c.HereQuery(2) + 17) * 2;
        c.AddItemWithQuality(c.Leader, 68, quality);
        Thanks(c, 4);
    }

    private static void TakeArmourForAll(CardContext c)
    {
        // There is no roll here, so both armour items for each member share the same quality.
        int quality = c.HereQuery(2) + 23;
        for (int i = 0; i < c.PartySize; i++)
        {
            c.AddItemWithQuality(i, 43, quality);
            c.AddItemWithQuality(i, 51, quality);
        }

        Thanks(c, 5);
    }

    private static void TakeAKnightsArmour(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        // Each of the two pieces gets its own roll, so their qualities can differ.
        c.AddItemWithQuality(c.Leader, 44, c.HereQuery(2) + c.Random(5) + 34);
        c.AddItemWithQuality(c.Leader, 53, c.HereQuery(2) + c.Random(5) + 34);
        Thanks(c, 4);
    }

    private static void TakeAWeapon(CardContext c)
    {
        int quality = c.HereQuery(2) + c.Random(4) + 22;
        c.Variables.Chosen[0] = c.Leader;
        c.AddItemWithQuality(c.Leader, 32, quality);
        Thanks(c, 4);
    }

    private static void TakePotions(CardContext c)
    {
        // Covers nine item numbers, 72 to 80 inclusive; each gets c.Random(4) copies for the
        // leader, and none when the roll is 0.
        for (int item = 72; item <= 80; item++)
        {
            for (int n = c.Random(4); n > 0; n--)
            {
                c.AddItem(c.Leader, item);
            }
        }

        Thanks(c, 4);
    }
}
