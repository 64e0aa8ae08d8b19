/*
 * Runs the mine-road village card. It names a random character and returns straight to card 67
 * when arriving from there. Otherwise it offers a menu to leave, hear the story, enter the mine or
 * barter. When mine quest 12 is waiting here, the story is told on arrival and option 2 becomes
 * Enabled. Entering the mine fills c.BattleSetup and sets c.Next to -2.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// The village by the mine road: enter the works or pay for the mine
/// supplies, card 45.
/// </summary>
public sealed class MineVillage : Card
{
    public const int CardNumber = 45;

    private const int Picture = 209;
    private const int SecondPicture = 208;
    private const int MineQuest = 12;
    private const int MineBattleEvent = 100;
    private const int QuestHandOver = 67;
    private const int OverlandMap = 12;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.RandomName(c.Here + 8, 0, 0);

        // Arriving from the hand-over card shows text 0 and returns to 67 without building the
        // menu.
        if (c.State.PreviousCard == QuestHandOver)
        {
            c.Screen.Text(0, TextFrame.OnPicture);
            return c.State.PreviousCard;
        }

        bool questWaiting = c.Events.QuestAt(MineQuest, c.Here);
        OptionState storyOption = OptionState.Hidden;
        if (questWaiting)
        {
            TellTheStory(c);
            storyOption = OptionState.Enabled;
        }

        CardMenu menu = Menu(c, 5);
        // Only options 0, 2 and 3 are enabled, and option 2 is then set to Hidden unless the quest
        // is waiting.
        menu.Enable(0, 2, 3);
        menu[2] = storyOption;

        // Set before the menu runs so that choices that do not assign c.Next come back to this
        // card.
        c.Next = Number;
        return menu.Run(
            new MenuLine(() => c.Next = OverlandMap,
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
            {
                TellTheStory(c);
                c.Next = CardNumber;
            }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
            {
                EnterTheMine(c);
            }, OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(() => c.Barter(-1, 1024L, "Mine Giftshop"),
                OptionHint.Saying("Success is assured.", -2)));
    }

    private static void TellTheStory(CardContext c)
    {
        c.Screen.Text(3, TextFrame.OnPicture);
        ShowPicture(c, SecondPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        ShowPicture(c, Picture);
    }

    private static void EnterTheMine(CardContext c)
    {
        c.BattleSetup.Mode = 0;
        // The event 100 is recorded here before the enemy is chosen.
        c.EventHere(MineBattleEvent, 1);

        int sort = c.MineSort();
        // Mine sorts 0 and 2 give enemies 11 and 13. Any other sort uses MineDetail() % 3, where 0
        // gives 14, 2 gives 15, and 1 or a negative remainder gives 16.
        switch (sort)
        {
            case 0: c.BattleSetup.Enemy = 11; break;
            case 2: c.BattleSetup.Enemy = 13; break;
            default:
                switch (c.MineDetail() % 3)
                {
                    case 0: c.BattleSetup.Enemy = 14; break;
                    case 2: c.BattleSetup.Enemy = 15; break;
                    default: c.BattleSetup.Enemy = 16; break;
                }
                break;
        }
        // The seed is the party seed plus the location index, truncated to 16 bits by the short
        // cast.
        c.BattleSetup.Seed = (short)(c.State.Party.Seed + c.Here);
        c.Next = -2;
    }
}
