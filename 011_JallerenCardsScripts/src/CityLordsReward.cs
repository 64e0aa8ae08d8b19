/*
 * Runs the city lord's reward card. It names the messenger, sets a money amount from the place and
 * side strength, and shows two greeting texts. It then fixes the offered formula from the place's
 * query 0x21 and offers five rewards in a menu whose popups list every entry. Each reward gives
 * something to a chosen member or the leader, passes time and sets the next card, most often the
 * day or night square.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card <c>0xB6</c> — the city lord's man brings the party its
/// reward. He offers a formula, knowledge of a saint, the lord's
/// horse, a set of armour, or letters that raise the party's
/// reputation at the nearest city.
/// </summary>
public sealed class CityLordsReward : Card
{
    public override int Number => 0xB6;

    private const int Picture = 0;
    private const int Horse = 0x43;
    private const int Breastplate = 0x2C;
    private const int LimbPlate = 0x35;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        c.RandomName( c.City.Ordinal + 22, 2, 0 );

        // The integer sum uses the first unit of Money.From: query 2 of 3 and side strength 40
        // give 3 + 10 + 5 = 18.
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(c.HereQuery( 2 ) + c.SideStrength( -1 ) / 4 + 5, 0, 0 );
        c.ConflictOutcome(1, 1, 1);

        c.Screen.Text(0, TextFrame.BlankPage );
        c.Screen.Text(1, TextFrame.BlankPage );

        c.SetCardItems( FormulaOfTheCity( c ) );
        c.SetCardSaints( 0 );

        // Switched on only for this menu and switched off again once the menu returns.
        c.PopupListsAll = true;
        CardMenu menu = Menu(c, 2);
        menu.ItemBox = () => c.MemberPopupHint("Success is assured.");
        menu.SaintBox = () => c.SaintPopupHint();
        menu.Enable(0, 1, 2, 3, 4);
        int act = menu.Run(
            new MenuLine(() => LearnTheFormula(c), OptionHint.Saying("Select a person and a potion.", -2)),
            new MenuLine(() => LearnAboutTheSaint(c), OptionHint.Saying("Select a person and a saint.", -2)),
            new MenuLine(() => TakeTheHorse(c), () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => TakeTheArmour(c), () => OptionHint.Say("Success is assured.", c.Leader)),
            new MenuLine(() => TakeTheLetters(c), OptionHint.Saying("Success is assured.", -2)),

            new MenuLine(() => c.PassHours(0), OptionHint.Saying("screwed up.", -2)),
            new MenuLine(() => c.PassHours(0), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(() => c.PassHours(0), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(() => c.PassHours(0), () => OptionHint.ChanceOf(100, -2)),
            new MenuLine(() => c.PassHours(0), () => OptionHint.ChanceOf(100, -2)));
        c.PopupListsAll = false;
        return act;
    }

    /// <summary>
    /// The formula offered here, chosen by the place's query 0x21.
    /// </summary>
    private static int FormulaOfTheCity(CardContext c)
    {
        // A negative query leaves a negative remainder, which falls to the default 116; a query of
        // 8 leaves remainder 2 and picks formula 100.
        int slot = (c.HereQuery(0x21) % 6) switch
        {
            0 => 102, 1 => 103, 2 => 100, 3 => 109, 4 => 115, _ => 116,
        };
        c.NameToSlot(2, slot, 1);
        return slot;
    }

    /// <summary>
    /// Callers pass time first, so the square is picked by the hour after the reward.
    /// </summary>
    private static int ToTheSquare(CardContext c) => c.IsDaylight ? 0x12 : 0x19;

    private static void LearnTheFormula(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The group is read from the card's saint list at the popup's entry slot.
        LearnFormulaGroup(c, c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        c.Screen.Text(3);
        c.PassHours(1);
        c.Next = ToTheSquare(c);
    }

    // A member learns the three formulae of one group.
    private static void LearnFormulaGroup(CardContext c, int member, int group)
    {
        // Five members each own 22 groups of three formulae: member 1 with group 4 gives slot 26,
        // master slot 1 and formulae 12 to 14. The unsigned cast makes any negative slot fail the
        // bound, so such input returns unchanged.
        int slot = member * 22 + group;
        if ((uint)slot >= 110) return;
        Character master = c.State.Party.Slot(slot / 22);
        int i = slot % 22 * 3;
        master.Formulas.UnionWith([i, i + 1, i + 2]);
    }

    private static void LearnAboutTheSaint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];
        // A negative entry teaches nothing, but the text, time and move still happen.
        if (saint >= 0) c.LearnSaint(c.MenuMember, saint);
        c.Screen.Text(4);
        c.PassHours(2);
        c.Next = ToTheSquare(c);
    }

    private static void TakeTheHorse(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;   // the horse goes to the leader
        c.AddItem(c.Leader, Horse);
        c.PassHours(1);
        c.Screen.Text(5);
        // Unlike the other rewards, the horse leads to card 6 by day or 8 by night.
        c.Next = c.IsDaylight ? 6 : 8;
    }

    private static void TakeTheArmour(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;   // the leader takes the armour
        // Each piece rolls its own quality, so the two can differ.
        c.AddItemWithQuality(c.Leader, Breastplate, c.Random(5) + c.HereQuery(2) + 34 );
        c.AddItemWithQuality(c.Leader, LimbPlate, c.Random(5) + c.HereQuery(2) + 34 );
        c.PassHours(1);
        c.Screen.Text(6);
        c.Next = ToTheSquare(c);
    }

    // Letters to the nearest city's lord: reputation there.
    private static void TakeTheLetters(CardContext c)
    {
        Jalleren.Core.World.Location? f = c.State.Here;
        // With no current location the nearest city is looked up from (0, 0).
        c.AdjustReputation(c.NearestCity(f?.X ?? 0, f?.Y ?? 0), +10, +33);
        c.PassHours(1);
        c.Screen.Text(7);
        c.Next = ToTheSquare(c);
    }
}
