/*
 * Runs the alchemist's card. It fills four offer slots from the place's query 33, giving each a
 * picture item, a formula name and a price, then runs a menu whose first line buys the formula in
 * the chosen slot for the chosen member. FormulaOnOffer recomputes the slot-to-formula mapping on
 * every call, so the listed formula and the bought one agree as long as query 33 keeps its value
 * between listing and purchase. Other lines spend an hour and return to the previous or saved
 * card, or show a text and move on to card 98.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// An alchemist offering formulae. He lists four formulae each visit, chosen by
/// the place's query 33.
/// </summary>
public sealed class AlchemistFormulaSeller : Card
{
    private const int AlchemistPicture = 74;
    /// <summary>
    /// Only slots 0 to 3 of CardItems, Texts and Money are filled, one per listed formula.
    /// </summary>
    private const int ListedFormulas = 4;
    private const int FormulaGroups = 22;
    private const int CityEntryAfterTalk = 98;

    public override int Number => 83;

    // Picture 74 (the alchemist)
    public override int Run(CardContext c)
    {
        Show(c, AlchemistPicture);
        // Each line that moves on overwrites this, but a refused purchase does not, so Next stays
        // on this card.
        c.Next = Number;
        var menu = Menu(c, 0, true); menu.Enable(0, 3, 4);

        // The four formulae on offer, which the script derives from query 33:
        //   FORMULA[n] = (%33 + n * 3 + 100) % 22
        for (var n = 0; n < ListedFormulas; n++)
            c.CardItems[n] = FormulaOnOffer(c, n) / 3 + 95;

        // Names use the same slot mapping as the pictures above. With query 33 at 5, slot 2 is
        // formula (5 + 6 + 100) % 22 = 1, pictured by item 1 / 3 + 95 = 95 and named by entry 1 of
        // the formula list.
        for (var n = 0; n < ListedFormulas; n++)
            c.Variables.Texts[n] = FormulaName(c, FormulaOnOffer(c, n));
        for (var n = 0; n < ListedFormulas; n++)
            c.Variables.Money[n] = FormulaPrice(c, FormulaOnOffer(c, n));

        c.PopupListsAll = true;
        var decision = menu.Run(
            new MenuLine(_ => BuyFormula(c), OptionHint.Saying("Success is assured."),
                () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(_ => { },           OptionHint.Saying("screwed up.")),
            new MenuLine(_ => { },           OptionHint.Saying("screwed up.")),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                c.Next = c.PreviousCard;
            }, () => new OptionHint(-1, "Success is assured.", c.Leader)),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                c.Next = c.SavedCard;
            }, () => new OptionHint(-1, "Success is assured.", c.Leader)),
            new MenuLine(_ => TalkAndGo(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => TalkAndGo(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => TalkAndGo(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => TalkAndGo(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => TalkAndGo(c), OptionHint.Saying("Success is assured.")));
        c.PopupListsAll = false;
        return decision;
    }

    // Formula group (%33+n*3+100) % 22.
    private static int FormulaOnOffer(CardContext c, int slot) =>
        unchecked((ushort)((ushort)c.HereQuery(33) + slot * 3 + 100) % FormulaGroups);

    private static string FormulaName(CardContext c, int formula)
    {
        var formulae = c.World.Items.Formulae;
        // An index past the end of the world's formula list yields an empty name rather than an
        // exception.
        return formula < formulae.Count ? formulae[formula].FullName : "";
    }

    /// <summary>
    /// The price is (group%3 + 1) * 10, divided by the place's query 2.
    /// </summary>
    private static Money FormulaPrice(CardContext c, int formula) =>
        Money.From(unchecked((ushort)((formula % 3 + 1) * 10)) / (ushort)c.HereQuery(2), 0, 0);

    // Buying the chosen formula for the chosen party member.
    private static void BuyFormula(CardContext c)
    {
        var member = c.MenuMember;
        var chosen = FormulaOnOffer(c, c.MenuSlot);
        var price = FormulaPrice(c, chosen);
        // The price goes into Money[0] before the checks, so it is set even when the purchase is
        // refused.
        c.Variables.Money[0] = price;
        var purse = c.State.Party.Purse;
        // Nothing changes until both the purse check and the known-formula check pass; text 1
        // answers a short purse, text 2 a formula the member already knows.
        if (purse.CompareTo(price) < 0) { c.Screen.Text(1, TextFrame.OnPicture); return; }

        KnownBits known = c.State.Party.Slot(member).Formulas;
        if (known.Contains(chosen)) { c.Screen.Text(2, TextFrame.OnPicture); return; }

        known.Add(chosen);
        c.State.Party.Purse = purse.Subtract(price);
        c.Next = c.PreviousCard;
    }

    // The last five options: a word with the alchemist, then on to the city.
    private static void TalkAndGo(CardContext c)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CityEntryAfterTalk;
    }
}
