/*
 * Offers combat, a talk line, or leaving. The talk line shows text 5, marks itself Shown and
 * returns to card 239. Fight runs battle 109: a win plays three pictures with texts, and every
 * handled non-win outcome calls DropAway and LoseItems(-2) and records the lost-mine event. Both
 * paths then move on to card 46.
 */
namespace Jalleren.Cards.Scripts;

public sealed class KoboldsHumanLeader_MineR11 : Card
{
    const int Picture = 202;

    const int MineQuestTag = 12;

    public override int Number => 239;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        CardMenu m = Menu(c, 0);
        m.Enable(0, 1, 2);

        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();

        return m.Run(
            new MenuLine(() => Fight(c), OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() => { m[1] = OptionState.Shown; c.Screen.Text(5, TextFrame.OnPicture); c.Next = 239; }, null, null),
            new MenuLine(() => { c.BattleMode = BattleMode.Retreat; c.Next = -2; }, null, null));
    }

    void Fight(CardContext c)
    {
        // Uses the same setup array as the slavemaster's fight. Here, however, AllDown shares the
        // loss branch, so all four non-win outcomes get the same handling.
        switch (c.BattleResult = c.RunBattle(109, c.MineDetail(), [3, 1, c.Random(5) + 3, 0, 2, 1, -1, 0, 0]))
        {
            case (int)Core.Battles.BattleResult.Won:
                ShowPicture(c, 203); c.Screen.Text(1, TextFrame.OnPicture);
                ShowPicture(c, 201); c.Screen.Text(2, TextFrame.OnPicture);
                ShowPicture(c, Picture); c.Screen.Text(3, TextFrame.OnPicture);
                c.Next = 46;
                break;

            case (int)Core.Battles.BattleResult.Lost or (int)Core.Battles.BattleResult.Fled or (int)Core.Battles.BattleResult.Surrendered or (int)Core.Battles.BattleResult.AllDown:
                c.DropAway();
                ShowPicture(c, 212); c.Screen.Text(4, TextFrame.OnPicture);
                c.LoseItems(-2);
                c.Events.Create(-2, c.Here, 0, 28, MineQuestTag, 0, 0, 99, 0, MineQuestTag);
                c.Next = 46;
                break;
        }
    }
}
