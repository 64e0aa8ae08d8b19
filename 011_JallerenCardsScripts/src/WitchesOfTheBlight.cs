
/*
 * Runs the witches encounter, branching on dragon-quest fact 4. Value 0 leaves at once, 1 fights
 * at once and leaves, 2 opens menu block 3 with its own picture, and any other value opens the
 * Sabbat block 4. Facts 1 and 4 are then updated on every path. The block flows through menu.Block
 * into Run, Fight and ParleyInLatin, where it picks the battle setup. Outcomes end at 12, at 143
 * after a heavy battle loss or the fifth option, or back on this card after a failed prayer.
 */
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Quest encounter with witches and possible Sabbat exposure.
/// </summary>
public sealed class WitchesOfTheBlight : Card
{
    public const int CardNumber = 156;
    private const int Picture = 286;
    private const int SabbatPicture = 144;
    private const int DragonQuest = 4;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;
        c.NameToSlot(6, c.DragonDetail(), 1);
        c.State.CurrentLocation = -1;

        int picture = Picture;
        // Block is still null only in case 0, and that case sets Next to 12, so the menu never
        // runs with it.
        int? block = null;
        switch (c.Events.FactValueAnywhere(DragonQuest, 4))
        {
            case 0:
                c.Screen.Text(0, TextFrame.OnPicture);
                c.Next = 12;
                break;
            case 1:
                ShowPicture(c, 182);
                c.Screen.Text(1, TextFrame.OnPicture);
                ShowPicture(c, picture);
                block = 0;
                Fight(c, 0);
                // Next is set after Fight, so this branch returns 12 whatever Fight chose, 143
                // included.
                c.Next = 12;
                break;
            case 2:
                ShowPicture(c, 237);
                c.Screen.Text(2, TextFrame.OnPicture);
                picture = 242;
                ShowPicture(c, picture);
                block = 3;
                break;
            default:
                picture = SabbatPicture;
                ShowPicture(c, picture);
                block = 4;
                break;
        }

        int direction = c.Random(2);
        c.Events.Update(-1, -1, 28, 1, direction, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);
        // Fact 4 is set to 1 on every path, and fact 1 gets a random value.
        c.Events.Update(-1, -1, 28, 4, 1, DragonQuest, Jalleren.Core.Events.EventUpdate.Set);

        CardMenu menu = Menu(c, block, true);
        menu.Enable(0, 2, 4, 5);
        // Option 3 is hidden only in block 4; in block 3 it stays Enabled.
        menu[3] = menu.Block == 4 ? OptionState.Hidden : OptionState.Enabled;
        c.SetCardItems();
        c.SetCardSaints(9, 23, 29, 43);
        menu[1] = c.SaintsUsable();
        // The menu runs only in blocks 3 and 4. Option 3 costs two hours, 3 plus a random amount
        // of skill 9, all items and attribute 6, while option 4 goes to 143 for a smaller skill 9
        // loss.
        return c.Next != CardNumber
            ? c.Next
            : menu.Run(
                new MenuLine(
                    chance => Run(c, menu.Block, chance),
                    () => RunningChance(c)),
                new MenuLine(
                    () => Pray(c, picture),
                    OptionHint.Saying("Select a person and a saint."),
                    c.SaintPopupHint),
                new MenuLine(
                    () => Fight(c, menu.Block),
                    OptionHint.Saying("Enter Combat")),
                new MenuLine(
                    () => { c.PassHours(2); ShowPicture(c, 177); c.Screen.Text(13, TextFrame.OnPicture); c.AddSkill(-2, 9, -(c.Random(3) + 3)); c.LoseItems(-2); c.SetAttribute(-2, 6, 0); c.State.CurrentLocation = -1; c.Next = 12; },
                    OptionHint.Saying("Success is assured.")),
                new MenuLine(
                    () => { ShowPicture(c, SabbatPicture); c.Screen.Text(14, TextFrame.OnPicture); c.AddSkill(-2, 9, -c.Random(3)); c.Next = 143; },
                    OptionHint.Saying("Success is assured.")),
                new MenuLine(
                    chance => ParleyInLatin(c, chance, menu.Block),
                    () => LatinChance(c)));
    }

    static void Fight(CardContext c, int block)
    {
        int count;
        // Block 3 and block 4 each have their own battle setup, and every other block, including 0
        // from Run's case 1, uses the third.
        if (block == 3)
        {
            int lesser = c.Random(3) + 2;
            // The witch count grows with party lore: level 8 adds 8 / 4 = 2 on top of the random
            // draw plus 1.
            int witch = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
            count = c.RunBattle(112, -1, 53, witch, lesser, -1, 0, 0, -1, 0, 0);
        }
        else if (block == 4)
        {
            int broomsticks = c.Random(3) + 1;
            int sabbatLimit = c.Random(5) + 4;
            int witch = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
            count = c.RunBattle(113, -1, 39, witch, sabbatLimit, 41, broomsticks, 1, -1, 0, 0);
        }
        else
        {
            int broomsticks = c.Random(3) + 1;
            int sabbatGoats = c.Random(3) + 2;
            int witch = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
            count = c.RunBattle(111, -1, 39, witch, sabbatGoats, 45, broomsticks, 1, -1, 0, 0);
        }

        // Result 0 wins and leaves through 12, with picture 287 and text 5 only in block 3.
        // Results 1 or 2 drop away and leave, 3 or 4 wait until hour 0 and go to 143, and other
        // results leave Next unchanged.
        switch (count)
        {
            case 0:
                c.PassHours(0);
                if (block == 3)
                {
                    ShowPicture(c, 287);
                    c.Screen.Text(5, TextFrame.OnPicture);
                }
                else
                {
                    c.Screen.Text(17, TextFrame.OnPicture);
                }

                c.Next = 12;
                break;
            case 1:
            case 2:
                c.DropAway();
                ShowPicture(c, Picture);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 12;
                break;
            case 3:
            case 4:
                ShowPicture(c, SabbatPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
                c.WaitUntilHour(0);
                c.Next = 143;
                break;
        }
    }

    static OptionHint RunningChance(CardContext c)
    {
        // The chance comes from the party minimum mounted agility, so the lowest value sets it.
        int chance = c.PartyMinMountedAgility();
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(chance, c.BestMember);
    }

    static void Run(CardContext c, int block, int chance)
    {
        // The test uses <=, so a roll equal to chance succeeds; failure becomes a Fight in the
        // current block.
        if (c.Random(100) <= chance)
        {
            c.PassHours(2);
            ShowPicture(c, Picture);
            c.Screen.Text(8, TextFrame.OnPicture);
            // Skill 17 is practised only when PartyGet(5) is nonzero.
            if (c.PartyGet(5) != 0)
            {
                c.PracticeSkill(-2, 17, 1, 10);
            }
        }
        else
        {
            ShowPicture(c, SabbatPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            Fight(c, block);
        }
    }

    static void Pray(CardContext c, int picture)
    {
        // A result of -1 returns at once with Next unchanged.
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (success == -1)
        {
            return;
        }

        if (success != 0)
        {
            ShowPicture(c, 232);
            // Saint 43 gets text 10, and every other saint gets text 11.
            c.Screen.Text(c.CardSaints[c.MenuEntrySlot] == 43 ? 10 : 11, TextFrame.OnPicture);
            c.State.CurrentLocation = -1;
            c.Next = 12;
            return;
        }

        // Failure returns to this card and redraws the picture Run chose for the block.
        ShowPicture(c, SabbatPicture);
        c.Screen.Text(12, TextFrame.OnPicture);
        ShowPicture(c, picture);
        c.Next = CardNumber;
    }

    static OptionHint LatinChance(CardContext c)
    {
        // Skill 50 plus attribute 31 gives 81 / 2 = 40 percent. Evaluating the hint also writes
        // the leader into Chosen[0].
        int chance = (c.Skill(-1, 11) + c.Attribute(-1, 5)) / 2;
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.ChanceOf(chance, c.Leader);
    }

    static void ParleyInLatin(CardContext c, int chance, int block)
    {
        int roll = c.Random(100);
        if (roll <= chance)
        {
            c.PassHours(1);
            ShowPicture(c, SabbatPicture);
            c.Screen.Text(15, TextFrame.OnPicture);
            c.PracticeSkill(-1, 11, 1, 10);
            c.State.CurrentLocation = -1;
            c.Next = 12;
            return;
        }

        // On failure the text depends on the leader's skill 11 compared with the same roll. With
        // chance 40 and roll 55, skill 60 gives text 18 and skill 50 gives text 16, and both then
        // fight in the current block.
        int latin = c.Skill(c.Leader, 11);
        ShowPicture(c, SabbatPicture);
        c.Screen.Text(latin >= roll ? 18 : 16, TextFrame.OnPicture);
        Fight(c, block);
    }
}
