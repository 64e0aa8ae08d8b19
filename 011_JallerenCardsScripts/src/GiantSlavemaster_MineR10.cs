/*
 * Runs a confrontation that offers combat, a talk line, or leaving. The talk line shows text 8,
 * sets OptionsBlock to 1 and returns to this card; when OptionsBlock is already nonzero, the same
 * line starts the fight instead. Fight runs battle 108 and maps its result to texts and Next 46,
 * recording a lost-mine event on every non-win outcome it handles.
 */
namespace Jalleren.Cards.Scripts;

public sealed class GiantSlavemaster_MineR10 : Card
{
    const int Picture = 201;
    const int KoboldsPicture     = 213;
    const int SlavemasterPicture = 202;

    const int MineQuestTag = 12;

    public override int Number => 238;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;

        // OptionsBlock is reset to 0 on every entry, before the menu reads it.
        c.OptionsBlock = 0;
        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();

        CardMenu m = Menu(c, 0);
        m.Enable(0, 1, 2);

        return m.Run(
            new MenuLine(() => { c.Screen.Text (1, TextFrame.OnPicture); Fight(c); }, OptionHint.Saying("Enter Combat", -2), null),
            new MenuLine(() =>
            {
                ShowPicture(c, SlavemasterPicture);
                if (c.OptionsBlock is 0) { c.Screen.Text (8, TextFrame.OnPicture); ShowPicture(c, Picture); c.OptionsBlock = 1; c.Next = 238; }
                else { c.Screen.Text (9, TextFrame.OnPicture); Fight(c); }
            }, null, null),
            new MenuLine(() => { c.BattleMode = BattleMode.Retreat; c.Next = -2; }, null, null));
    }

    void Fight(CardContext c)
    {
        // The third entry of the setup array is c.Random(5) + 3. A result with no case below
        // leaves Next unchanged.
        switch (c.BattleResult = c.RunBattle(108, c.MineDetail(), [3, 1, c.Random(5) + 3, 0, 2, 1, -1, 0, 0]))
        {
            case (int)Core.Battles.BattleResult.Won:
                c.Screen.Text (2, TextFrame.OnPicture);
                ShowPicture(c, KoboldsPicture); c.Screen.Text (3, TextFrame.OnPicture);
                ShowPicture(c, Picture);        c.Screen.Text (4, TextFrame.OnPicture);
                ShowPicture(c, SlavemasterPicture); c.Screen.Text (5, TextFrame.OnPicture);
                c.Next = 46;
                break;

            // These three outcomes call DropAway, whereas AllDown calls LoseItems(-2) instead;
            // both paths then end in TheMineIsLost.
            case (int)Core.Battles.BattleResult.Lost or (int)Core.Battles.BattleResult.Fled or (int)Core.Battles.BattleResult.Surrendered:
                c.DropAway();
                ShowPicture(c, SlavemasterPicture); c.Screen.Text (6, TextFrame.OnPicture);
                TheMineIsLost(c);
                break;

            case (int)Core.Battles.BattleResult.AllDown:
                ShowPicture(c, SlavemasterPicture); c.Screen.Text (7, TextFrame.OnPicture);
                c.LoseItems(-2);
                TheMineIsLost(c);
                break;
        }
    }

    static void TheMineIsLost(CardContext c)
    {
        // Uses MineQuestTag as both the event kind and the tag, the same call KoboldsHumanLeader
        // makes on a loss.
        c.Events.Create(-2, c.Here, 0, 28, MineQuestTag, 0, 0, 99, 0, MineQuestTag);
        c.Next = 46;
    }
}
