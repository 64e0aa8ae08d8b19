/*
 * Runs card 317, the blighted wood. Run rebuilds the menu on each entry: leave for card 12, search
 * the wood, call one of four saints, or repeat the opening text from the six trailing lines. The
 * shared c.OptionsBlock flag links the steps. Run clears it, and either a first search or an
 * answered saint call sets it, so the next search starts the wolf fight instead of a find roll.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 317: the blighted wood of the witch cult.
/// </summary>
public sealed class BlightedWitchRitualSite : Card
{
    private const int BlightedWoodPicture = 139;
    private const int DreamPicture = 90;

    public override int Number => 317;

    public override int Run(CardContext c)
    {
        Show(c, BlightedWoodPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        c.SetCardItems();
        c.SetCardSaints(3, 15, 43, 68);
        // SaintsUsable decides whether saints can be called at all; CallASaint sets this slot to
        // Shown after any call that is not cancelled.
        menu[2] = c.SaintsUsable();
        // Cleared on every entry, so each visit gets one find roll before the wolves appear.
        c.OptionsBlock = 0;
        Func<OptionHint> saying = OptionHint.Saying("Success is assured.");
        // One MenuLine instance fills menu slots 4 to 9.
        var stay = new MenuLine(_ => ShowTheWoodAgain(c), saying);
        return menu.Run(
            new MenuLine(_ => c.Next = 12, saying),
            new MenuLine(chance => Investigate(c, chance), () => SearchChance(c)),
            new MenuLine(_ => CallASaint(c, menu), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            new MenuLine(_ => { }, OptionHint.Saying("Select a person and a saint.")),
            stay, stay, stay, stay, stay, stay);
    }

    private static OptionHint SearchChance(CardContext c)
    {
        // Adds the party's best attribute 3 to its best skill 18, so 35 + 20 gives a chance of 55.
        int chances = c.PartyMaxAttribute(3)
            + c.PartyMaxSkill(18);
        return OptionHint.ChanceOf(chances);
    }

    private void Investigate(CardContext c, int chance)
    {
        c.PassHours(1);
        // This is set by an earlier search or by an answered saint call during this visit.
        if (c.OptionsBlock != 0)
        {
            c.Screen.Text(1);
            FightTheWolves(c);
            return;
        }
        c.OptionsBlock = 1;
        // The comparison is strict: with chance 55, a roll of 54 gives text 4 and a roll of 55
        // gives text 5.
        c.Screen.Text(c.Random(100) < chance
            ? 4
            : 5);
    }

    /// <summary>Three to seven wolves.</summary>
    private static void FightTheWolves(CardContext c)
    {
        int number = c.Random(5) + 3;
        int outcome = c.RunBattle(69, -1,
            [42, 1, number, -1, 0, 0, -1, 0, 0]);
        // An outcome outside 0 to 4 matches no case and leaves c.Next as it was.
        switch (outcome)
        {
            case 0:
            case 1:
                c.Screen.Text(2);
                c.PassHours(1);
                c.Next = 12;
                return;
            case 2:
            case 3:
            case 4:
                c.RejoinAway();
                c.LoseItems(-2);
                c.Screen.Text(3);
                c.Next = 12;
                return;
        }
    }

    private void CallASaint(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns before menu[2] is touched, so the saint line stays as it was.
        if (saint == -1) return;
        if (saint == 0)
        {
            ShowPicture(c, BlightedWoodPicture);
            c.Screen.Text(10);
            ShowPicture(c, BlightedWoodPicture);
        }
        else
        {
            switch (c.MenuSlot)
            {
                case 0:
                    c.Screen.Text(6);
                    break;
                case 1:
                    c.PracticeSkill(c.Leader, 9, 1, 10);
                    c.Screen.Text(7);
                    break;
                case 2:
                    c.PracticeSkill(c.Leader, 9, 1, 10);
                    c.Screen.Text(8);
                    break;
                case 3:
                    ShowPicture(c, DreamPicture);
                    c.Screen.Text(9);
                    ShowPicture(c, BlightedWoodPicture);
                    break;
            }
            // Only an answered call costs an hour and sets OptionsBlock, which makes the next
            // search start the wolf fight.
            c.PassHours(1);
            c.OptionsBlock = 1;
        }
        menu[2] = OptionState.Shown;
    }

    /// <summary>Shows the card's opening text again and passes no time.</summary>
    private static void ShowTheWoodAgain(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 98;
    }
}
