/*
 * Runs card 325, where all ten menu slots are enabled, no saints are set, and slots 4 to 9 share
 * the closing line that moves to card 98. Attacking, and a failed preaching roll, both lead into
 * FightTheRiders. Its results 0 and 1 return through SabbatFieldFacts.BackToTheField, while taking
 * a ride skips that helper and sets card 322 itself.
 */
using Jalleren.Cards.Scripts;

namespace Jalleren.Cards.Scripts;

public sealed class SabbatBroomstickRiders : Card
{
    private const int Picture = 149;
    private const int AngryCrowdPicture = 160;

    public override int Number => 325;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        c.SetCardItems();
        c.SetCardSaints();

        var assured = OptionHint.Saying("Success is assured.");
        var close = new MenuLine(_ =>
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = 98;
        }, assured);

        return menu.Run(
            new MenuLine(_ => AttackTheRiders(c), assured),
            new MenuLine(_ => SabbatFieldFacts.BackToTheField(c, 1, 1), assured),
            new MenuLine(_ => TakeARide(c), assured),
            new MenuLine(chance => Preach(c, chance), () => PreachingChance(c)),
            close, close, close, close, close, close);
    }

    private static void AttackTheRiders(CardContext c)
    {
        c.PracticeSkill(-2, 9, 1, 10);
        c.AddAttribute(-2, 6, 10);
        FightTheRiders(c);
    }

    private static void FightTheRiders(CardContext c)
    {
        // Results 0 and 1 show text 1, then BackToTheField adds 2 Suspicion and 1 sight and shows
        // its own text 2. Results 2 to 4 end at card 334 after DropAway, and any other value
        // leaves c.Next unchanged.
        int result = c.RunBattle(75, -1, 41, 3, 2, 13, 2, 6, -1, 0, 0);
        switch (result)
        {
            case 0 or 1:
                c.Screen.Text(1, TextFrame.OnPicture);
                SabbatFieldFacts.BackToTheField(c, 2, 1);
                break;
            case 2 or 3 or 4:
                c.DropAway();
                c.Next = 334;
                break;
        }
    }

    private static void TakeARide(CardContext c)
    {
        c.Screen.Text(3, TextFrame.OnPicture);
        // The ride is the one choice here that lowers SightsVisited, and it notes FlyingOintment
        // for 72 hours instead of showing text 2.
        SabbatFieldFacts.Add(c, SabbatFieldFacts.SightsVisited, -1);
        c.AddSkill(c.BestMember, 9, -1);
        c.AddAttribute(-2, 6, -5);
        SabbatFieldFacts.Note(c, SabbatFieldFacts.FlyingOintment, 72);
        c.Next = 322;
    }

    /// <summary>
    /// Worked case: skill 10 of 40 plus a best attribute 5 of 31 gives 40 + 15 = 55, since 31 / 2
    /// truncates.
    /// </summary>
    private static OptionHint PreachingChance(CardContext c) =>
        OptionHint.ChanceOf(
            c.Skill(c.BestMember, 10) +
            c.PartyMaxAttribute(5) / 2,
            c.BestMember);

    private static void Preach(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PracticeSkill(-2, 10, 1, 10);
            c.PartyMaxSkill(9);
            c.AddSkill(c.BestMember, 9, 1);
            c.AddAttribute(-2, 6, 5);
            SabbatFieldFacts.BackToTheField(c, 1, 1);
        }
        else
        {
            ShowPicture(c, AngryCrowdPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            ShowPicture(c, Picture);
            FightTheRiders(c);
        }
    }
}
