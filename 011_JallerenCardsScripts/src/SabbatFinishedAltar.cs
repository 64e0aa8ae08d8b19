/*
 * Runs the finished-altar card: sabotage on a party-average Streetwise roll, go on to card 330, or
 * pray to Benedict or Michael. Sabotage notes fact 15, which enables a demon challenge on card
 * 330. A prayer with a result other than 0 notes fact 14, which changes that card's opening
 * entries. Most branches add to fact 7 and move to 330; losing the guard fight moves to 334.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>The finished altar: sabotage it, or pray it clean.</summary>
public sealed class SabbatFinishedAltar : Card
{
    private const int Picture = 148;
    private const int AltarPicture = 146;

    public override int Number => 329;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 1, true);
        menu.Enable(0, 1, 2);
        c.SetCardItems(System.Array.Empty<int>());
        // Once fact 15 or 14 is known, the sabotage or prayer entry is set to Shown instead of
        // Enabled.
        if (SabbatFieldFacts.Known(c, 15))
            menu[0] = OptionState.Shown;
        if (SabbatFieldFacts.Known(c, 14))
            menu[2] = OptionState.Shown;
        c.SetCardSaints(new[] { (int)Saint.Benedict, (int)Saint.Michael });
        // Only a still-enabled prayer entry is narrowed by saint availability, so a Shown one
        // stays Shown.
        if (menu[2] == OptionState.Enabled)
            menu[2] = c.SaintsUsable();
        c.Screen.Text(0);

        Card.ShowPicture(c, AltarPicture);
        System.Func<OptionHint> sayNothingMore = OptionHint.Saying("Success is assured.", -2);
        var textEnd = new MenuLine(_ => { c.Screen.Text(0); c.PassHours(0); c.Next = 98; }, sayNothingMore);
        return menu.Run(new[]
        {
            new MenuLine(chance => SabotageTheAltar(c, chance), () => SabotageChance(c)),
            new MenuLine(_ => { c.Next = 330; }, sayNothingMore),
            new MenuLine(_ => PrayToPurifyTheAltar(c), OptionHint.Saying("Select a person and a saint.", -2),
                c.SaintPopupChanceHint),
            textEnd, textEnd, textEnd, textEnd, textEnd, textEnd, textEnd,
        });
    }

    private static OptionHint SabotageChance(CardContext c) =>
        OptionHint.ChanceOf(c.PartyAverageSkill(Skill.Streetwise), -2);

    /// <summary>
    /// A roll at or below the chance notes fact 15 and moves to 330 without a fight; otherwise text
    /// 5 plays and the guards are fought.
    /// </summary>
    private static void SabotageTheAltar(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(4);
            SabbatFieldFacts.Add(c, 7, 1);
            c.PracticeSkill(-2, Skill.Streetwise, 1, 10);
            SabbatFieldFacts.Note(c, 15, 72);
            c.Next = 330;
            return;
        }
        Card.ShowPicture(c, Picture);
        c.Screen.Text(5);
        Card.ShowPicture(c, AltarPicture);
        FightTheGuards(c);
    }

    private static void FightTheGuards(CardContext c)
    {
        int result = c.RunBattle(77, -1, new[] {
            (int)Monster.Guard, 4, 2,
            (int)Monster.MaleCleric, 3, 6,
            -1, 0, 0,
        });
        // Results 0 and 1 add 2 to fact 7 and go to 330; 2 to 4 drop the party away to 334; other
        // results leave Next on this card.
        switch (result)
        {
            case 0:
            case 1:
                c.Screen.Text(6);
                SabbatFieldFacts.Add(c, 7, 2);
                c.Next = 330;
                break;
            case 2:
            case 3:
            case 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private static void PrayToPurifyTheAltar(CardContext c)
    {
        // -1 changes nothing. Result 0 adds 3 to fact 7; any other result notes fact 14 and adds
        // 2; both then go to 330.
        int line = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (line == -1)
            return;
        if (line == 0)
        {
            c.Screen.Text(3);
            SabbatFieldFacts.Add(c, 7, 3);
        }
        else
        {
            c.Screen.Text(2);
            SabbatFieldFacts.Note(c, 14, 48);
            SabbatFieldFacts.Add(c, 7, 2);
        }
        c.Next = 330;
    }
}
