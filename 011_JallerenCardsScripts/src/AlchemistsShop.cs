/*
 * Runs the alchemist's shop card as a looping menu. Run works out the shop's quality, the stone
 * price and a formula for this visit, then hands ten option handlers to the menu, which re-checks
 * each round whether the party must leave. Most derived numbers come from HereQuery(33) and the
 * party seed, so they repeat for the same place and values. The five action handlers (options 0–4)
 * roll against the chance from Persuasion. A failed roll sends the party to the streets and
 * records the ThrownOut event, which the round check then turns into an immediate exit while
 * EventAtHere reports it.
 */
using Jalleren.Cards;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;
using System;
using System.Numerics;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Renowned alchemist's shop, where you can learn formulas,
/// shop, and ask to assist him.
/// </summary>
public sealed class AlchemistsShop : Card
{
    private const int ShopPicture = 74;
    private const int WorkshopPicture = 75;
    /// <summary>
    /// Card that every exit leads to.
    /// </summary>
    private const int Streets = 26;
    /// <summary>
    /// Card reached by the knowledge option; coming back from it bypasses the admission check in
    /// Run.
    /// </summary>
    private const int AlchemicalKnowledge = 83;
    /// <summary>
    /// Event ids: ThrownOut is set by any failed roll and ends later rounds; ExchangeAsked marks
    /// that an exchange was already offered at this place.
    /// </summary>
    private const int ThrownOut = 68;
    private const int ExchangeAsked = 98;

    public override int Number => 89;

    public override int Run(CardContext c)
    {
        ShowTheShop(c);
        // Stay on this card unless a handler or the round check sets Next elsewhere.
        c.Next = Number;

        var menu = Menu(c, 0, true);
        // Only options 0–4 and 9 are passed to Enable; 9 is the exit to the streets.
        menu.Enable(0, 1, 2, 3, 4, 9);

        int quality = ShopQuality(c, withCapitalBonus: true);
        c.PartyMaxSkill(7);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        c.RandomName(c.HereQuery(33) + 73, 0, 0);
        c.Variables.Texts[3] = quality >= 25 ? "Potions" : "Alchemical Components";
        // Below 25 the shop deals only in components and the knowledge option is hidden; e.g.
        // quality 29 offers potions and keeps option 2.
        if (quality < 25) menu[2] = OptionState.Hidden;

        c.Variables.Money[0] = Money.From(0, StonePrice(c, quality), 0);
        // Too poor for a stone: option 0 is set to Shown instead of Enabled.
        if (c.State.Party.Purse < c.Variables.Money[0]) menu[0] = OptionState.Shown;

        int seed = (((ushort)(c.State.Party.Seed + c.Here)) % 30);
        // Admission check: (Seed + Here) as ushort, mod 30, gives 0–29 and must be below the
        // party's best skill 7 clamped to 10–99. E.g. 12 against a best of 5 (clamped to 10)
        // fails, so SavedCard2 is 0 and the first round shows text 2 and leaves. A best skill of
        // 30 or more always passes.
        c.State.SavedCard2 = seed < ((ushort)Math.Clamp(c.PartyMaxSkill(7), 10, 99)) ? 1 : 0;
        // Returning from the knowledge card always admits the party.
        if (c.PreviousCard == AlchemicalKnowledge) c.State.SavedCard2 = 1;
        c.Reputation(c.Here);

        c.SetCardItems();
        c.SetCardSaints();
        int formula = c.Random(21);
        // The random formula is named in Texts[1] and stored as item 0; an index outside the
        // formula list gets an empty name.
        c.Variables.Texts[1] = FormulaName(c, formula);
        c.CardItems[0] = formula;
        // An exchange already asked here keeps option 3 as Shown.
        if (c.EventAtHere(ExchangeAsked)) menu[3] = OptionState.Shown;

        // rounds lives outside the lambda so that it counts across rounds.
        int rounds = 0;
        menu.EachRound = () =>
        {
            // Checks run in order: thrown out, refused admission, then night.
            if (c.EventAtHere(ThrownOut)) { LeaveWith(c, 6); return; }
            if (c.State.SavedCard2 == 0) { LeaveWith(c, 2); return; }
            if (!c.IsDaylight) { LeaveWith(c, 3); return; }
            // Block is 0 only on the first round and 1 on each later one, because rounds++ yields
            // the old value.
            menu.Block = rounds++ != 0 ? 1 : 0;
        };

        // Options 0–5 share this hint, whose chance is Persuasion, shown for the leader.
        Func<OptionHint> sway = () => new(Persuasion(c), "", c.Leader);
        // Line order matches option numbers: 0 stone, 1 buy, 2 knowledge, 3 exchange, 4 task, 5
        // does nothing, 6–8 pass zero hours, 9 goes to the streets with -1 as the hint's chance.
        return menu.Run(
            new MenuLine(chance => ImproveTheStone(c, menu, chance), sway),
            new MenuLine(chance => BuyFromHim(c, chance), sway),
            new MenuLine(chance => AskAboutKnowledge(c, chance), sway),
            new MenuLine(chance => OfferAnExchange(c, menu, chance), sway),
            new MenuLine(chance => AskForATask(c, menu, chance), sway),
            new MenuLine(_ => { }, sway),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => c.Next = Streets,
                () => new(-1, "Success is assured.", c.Leader)));
    }

    private static void ShowTheShop(CardContext c)
        => c.Screen.Show("$Alche00", PictureNames.Of(ShopPicture));

    private static void LeaveWith(CardContext c, int text)
    {
        c.Screen.Text(text);
        c.Next = Streets;
    }

    private static string FormulaName(CardContext c, int formula)
        => formula >= 0 && formula < c.World.Items.Formulae.Count
            ? c.World.Items.Formulae[formula].FullName
            : "";

    private static int ShopQuality(CardContext c, bool withCapitalBonus)
    {
        // Quality is 3 × HereQuery(2) plus (HereQuery(33) + 4) mod 41. The ushort cast wraps
        // negative sums before the modulo, which keeps that term at 0–40. E.g. HereQuery(2)=5 and
        // HereQuery(33)=10 give 15 + 14 = 29.
        int q = 3 * c.HereQuery(2) + ((ushort)(c.HereQuery(33) + 4)) % 41;
        // The capital bonus adds 10–20 when HereQuery(27) is nonzero; for HereQuery(33)=10 it is
        // 19 mod 11 + 10 = 18, so 29 becomes 47.
        if (withCapitalBonus && c.HereQuery(27) != 0)
            q += ((ushort)(c.HereQuery(33) + 9)) % 11 + 10;
        return q;
    }

    /// <summary>
    /// How many stones he could forge today
    /// </summary>
    private static int StoneOnOffer(CardContext c)
        => ((ushort)(c.HereQuery(33) + 4)) % 25 + 1;

    private static int StonePrice(CardContext c, int quality)
    {
        // Price grows with quality and with stones on offer. E.g. quality 29 with 15 stones gives
        // 15 × 20 / 12 = 25.
        int basePrice = (quality / 2 + 1) * (StoneOnOffer(c) + 5) / 12;
        int lid = ((ushort)(c.State.Party.Seed + c.Here)) % 20 + 50;
        // Clamped to at least 1 and to a per-place cap of 50–69; the cap is 57 when Seed + Here is
        // 7.
        return Math.Clamp(basePrice, 1, lid);
    }

    private static int Persuasion(CardContext c)
    {
        int appeal = c.Attribute(-1, 5);
        int local = c.HereQuery(0);
        int day = (ushort)c.HereQuery(33);
        int ability = c.Skill(-1, 10);
        int best = c.PartyMaxSkill(7);
        // Sums the member's attribute 5, a tenth of HereQuery(0), a third of skill 10, half the
        // party's best skill 7 and the day value mod 31, then subtracts 15 and clamps to 0–99.
        // E.g. 20 + 3 + 10 + 20 + 10 − 15 = 48.
        return Math.Clamp(appeal + (local / 10 + (ability / 3 + best / 2 + ((ushort)day) % 31)) - 15, 0, 99);
    }

    /// <summary>
    /// Shared failure outcome: text 6, the ThrownOut event (passed 60), and exit to the streets.
    /// </summary>
    private static void ShowUsTheDoor(CardContext c)
    {
        c.Screen.Text(6);
        c.EventHere(ThrownOut, 60);
        c.Next = Streets;
    }

    private void ImproveTheStone(CardContext c, CardMenu menu, int chance)
    {
        c.HereQuery(33);
        c.Variables.Numbers[0] = StoneOnOffer(c);
        // Set to Shown before the roll, so the option is spent whether or not the roll succeeds.
        menu[0] = OptionState.Shown;
        if (c.Random(100) <= chance)
        {
            int stones = StoneOnOffer(c);
            // Stones are granted, and the price taken from the purse, only when the party's value
            // 6 is below today's count; otherwise text 5 is shown and nothing is charged.
            if (c.PartyGet(6) < stones)
            {
                // Sets the stone count outright rather than adding to it.
                c.State.Party.PhilosophersStone = stones;
                c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
                c.Screen.Text(7);
            }
            else c.Screen.Text(5);
            c.Next = Number;
        }
        else ShowUsTheDoor(c);
    }

    private void BuyFromHim(CardContext c, int chance)
    {
        // Uses quality without the capital bonus, so this flag can differ from the potions label
        // Run chose.
        int quality = ShopQuality(c, withCapitalBonus: false);
        if (c.Random(100) <= chance)
        {
            c.OpenShop(-1, "Alchemist", quality > 24 ? 2048 : 1024, 0);
            ShowPicture(c, ShopPicture);
        }
        else ShowUsTheDoor(c);
    }

    private static void AskAboutKnowledge(CardContext c, int chance)
    {
        // SavedCard tells the knowledge card where to return; Run admits the party when
        // PreviousCard is that card.
        if (c.Random(100) <= chance) { c.SavedCard = Streets; c.Next = AlchemicalKnowledge; }
        else ShowUsTheDoor(c);
    }

    private void OfferAnExchange(CardContext c, CardMenu menu, int chance)
    {
        // Recorded before the roll, so a failed attempt still counts as asked and later visits
        // show option 3 as Shown.
        c.EventHere(ExchangeAsked, 60);
        menu[3] = OptionState.Shown;
        if (c.Random(100) > chance) { ShowUsTheDoor(c); return; }
        // A day value divisible by 5 always leads to a formula being taught.
        if (c.HereQuery(33) % 5 != 0)
        {
            int bestAlchemy = c.PartyMaxSkill(7);
            // Otherwise the alchemist refuses (text 12) when HereQuery(33) mod 50 plus 30 reaches
            // the party's best skill 7. E.g. 12 gives 42, which is refused for a best of 40 and
            // taught for a best of 45.
            if ((c.HereQuery(33) % 50) + 30 >= bestAlchemy)
            {
                c.Screen.Text(12);
                c.Next = Number;
                return;
            }
        }
        TeachAFormula(c);
    }

    private void TeachAFormula(CardContext c)
    {
        var leader = c.State.Party.Slot(-1);
        // Starts at a random index reduced mod 66 and walks forward, wrapping 65 to 0, through
        // groups of three consecutive formula numbers until it finds a group the leader knows none
        // of.
        int first = c.Random(330) % 66;
        int pen = first;
        do
        {
            int school = (pen % 66) / 3;
            int base3 = school * 3;
            // The break leaves pen on that index; e.g. a start of 40 checks 39–41 and, if all
            // three are unknown, teaches 40.
            if (!leader.Formulas.Contains(base3) && !leader.Formulas.Contains(base3 + 1)
                && !leader.Formulas.Contains(base3 + 2))
                break;
            if (++pen >= 66) pen = 0;
        } while (first != pen);

        // If a full cycle finds no such group, pen is back at first and that formula is added
        // anyway.
        leader.Formulas.Add(pen % 66);
        // Chosen[2] and Texts[1] feed text 11, naming the leader and the formula.
        c.Variables.Chosen[2] = (sbyte)c.Leader;
        c.Variables.Texts[1] = FormulaName(c, pen % 66);
        c.Screen.Text(11);
        c.Next = Number;
    }

    private void AskForATask(CardContext c, CardMenu menu, int chance)
    {
        // The same outcome as ShowUsTheDoor, written inline.
        if (c.Random(100) > chance) { c.EventHere(ThrownOut, 60); c.Screen.Text(6); c.Next = Streets; return; }

        int quality = ShopQuality(c, withCapitalBonus: true);
        // E.g. quality 47 gives 11 + 12 = 23, used both in the event and as Money[1] for text 8.
        int difficulty = (quality / 4) + 12;
        c.Events.Create(-2, c.Here, quality, 40, 7, difficulty, 0, 168, 0, 0);
        c.Variables.Money[1] = Money.From(0, 0, difficulty);
        ShowPicture(c, WorkshopPicture);
        c.Screen.Text(8);
        // The workshop picture is shown only for text 8, then the shop picture is restored.
        ShowTheShop(c);
        // Option 4 is spent after one task.
        menu[4] = OptionState.Shown;
        c.Next = Number;
    }
}
