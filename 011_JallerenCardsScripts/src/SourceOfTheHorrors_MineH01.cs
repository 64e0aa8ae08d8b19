/*
 * Offers four ways to seal a horror chosen by MineDetail() % 3, plus leaving. Run shapes the menu
 * from earlier failure facts and the horror, then each handler rolls or acts. Sealed ends at card
 * 46. Failed records a fact that marks its line Shown on later runs and sets a retreat battle with
 * Next -6. A failed horror-0 potion instead records fact 10, which raises its next chance from 20
 * to 40, and repeats this card.
 */
namespace Jalleren.Cards.Scripts;

public sealed class SourceOfTheHorrors_MineH01 : Card
{
    const int Picture = 0;

    const int MineQuestTag = 12;

    const int Firewall       = 116;
    const int Transformation = 110;

    public override int Number => 233;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;

        CardMenu m = Menu(c, 0);
        m.Enable(0, 1, 3, 4);

        // Facts 8 and 9 are the ones Failed writes for a failed burial or a failed barricade.
        if (c.Events.Fact(MineQuestTag, 8, c.Here))  m[0] = OptionState.Shown;
        if (c.Events.Fact(MineQuestTag, 9, c.Here))  m[1] = OptionState.Shown;

        c.SetCardSaints();
        c.SetCardItems();

        // Each horror changes one line: 0 adds the Firewall item 116, 1 hides the potion line, and
        // 2 hides the barricade line and adds item 110.
        int horror = c.MineDetail() % 3;
        if (horror == 0) c.SetCardItems(Firewall);
        if (horror == 1) m[3] = OptionState.Hidden;
        if (horror == 2) { m[1] = OptionState.Hidden; c.SetCardItems(Transformation); }

        c.SetCardSaints(15, 43, 111);

        // The Enabled check keeps horror 1's Hidden state from being overwritten. The saint and
        // item lists must be set before these usability calls.
        if (m[3] == OptionState.Enabled) m[3] = c.ItemsUsable();
        m[2] = c.SaintsUsable();

        // C#'s % keeps the sign, so a negative MineDetail gives a negative horror, and the block
        // then falls back to c.OptionsBlock.
        m.EachRound = () => m.Block = horror is >= 0 and <= 2 ? horror : c.OptionsBlock;

        // Burial uses the party's average of attribute 1, unclamped, as its chance.
        return m.Run(
            new MenuLine(chance => Bury(c, chance), () => OptionHint.ChanceOf(c.PartyAverageAttribute(1)), null),
            new MenuLine(chance => BuildABarricade(c, chance), () => OptionHint.ChanceOf(BarricadeChance(c), c.Variables.Chosen[0]), null),
            new MenuLine(() => Pray(c), OptionHint.Saying ("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(() => PourThePotion(c, horror), OptionHint.Saying ("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(() => { c.BattleMode = BattleMode.Retreat; c.Next = -2; }, null, null));
    }

    static void Sealed(CardContext c)        { c.Screen.Text (4, TextFrame.BlankPage); c.BattleResult = 0; c.Next = 46; }
    static void Failed(CardContext c, int f) { c.Screen.Text (5, TextFrame.BlankPage); c.Events.Create(-2, c.Here, 90, 28, f, 99, 0, 168, 0, MineQuestTag); c.BattleMode = BattleMode.Retreat; c.Next = -6; }

    static void Bury(CardContext c, int chance)
    {
        if (c.Random(100) <= chance) { c.Screen.Text (3, TextFrame.BlankPage); Sealed(c); }
        else                         Failed(c, 8);
    }

    /// <summary>
    /// Returns PartyMaxSkill(14). While computing the hint it also sets Chosen[0] to the best
    /// member, so the hint is shown for that member.
    /// </summary>
    static int BarricadeChance(CardContext c)
    {
        int r = c.PartyMaxSkill(14);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return r;
    }

    static void BuildABarricade(CardContext c, int chance)
    {
        if (c.Random(100) <= chance) { c.Screen.Text (6, TextFrame.BlankPage); Sealed(c); }
        else                         Failed(c, 9);
    }

    static void Pray(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // MenuSlot 1 shows text 7 and any other slot shows text 8; every prayer ends in Sealed.
        c.Screen.Text (c.MenuSlot == 1 ? 7 : 8, TextFrame.BlankPage);
        Sealed(c);
    }

    static OptionHint PotionHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // Recomputes MineDetail() % 3 rather than using Run's horror. Only horror 0 has a roll, at
        // 20, or at 40 once fact 10 exists.
        if (c.MineDetail() % 3 == 0)
            return OptionHint.ChanceOf(c.Events.Fact(MineQuestTag, 10, c.Here) ? 40 : 20, c.MenuMember);
        return OptionHint.Say("Success is assured.", c.MenuMember);
    }

    static void PourThePotion(CardContext c, int horror)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The potion is taken before the outcome, so a failed pour still uses it up.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);

        if (horror is 0)
        {
            if (c.Random(100) <= (c.Events.Fact(MineQuestTag, 10, c.Here) ? 40 : 20))
            {
                c.Screen.Text(9, TextFrame.BlankPage);
                Sealed(c);
            }
            else
            {
                c.Screen.Text(10, TextFrame.BlankPage);
                c.Events.Create(-2, c.Here, 90, 28, 10, 99, 0, 720, 0, MineQuestTag);
                c.Next = 233;
            }
        }
        else
        {
            c.Screen.Text(11, TextFrame.BlankPage);
            Sealed(c);
        }
    }
}
