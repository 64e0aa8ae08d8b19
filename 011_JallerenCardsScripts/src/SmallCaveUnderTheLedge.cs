/*
 * Runs a cave location card. Whenever a quest is active here, it picks a guardian from the
 * location number, keeps it in State.SavedCard, and lets the menu handlers act on it. Entering a
 * guarded cave finishes the quest and starts the Tatzelwurm or bandit battle; entering an
 * unguarded one only reports. Watching and praying show text chosen by the guardian and return to
 * this card. The battle helpers turn RunBattle's outcome codes into skill practice, status changes
 * and waiting, and each ends with Next set to 12.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class SmallCaveUnderTheLedge : Card
{
    private const int CavePicture = 0x14b;

    /// <summary>
    /// Guardian codes written to State.SavedCard. Run assigns only Unguarded, Tatzelwurm or
    /// Bandits.
    /// </summary>
    private const int Unguarded = 0;
    private const int Tatzelwurm = 1;
    private const int BanditsSeen = 2;
    private const int Bandits = 3;

    public override int Number => 250;

    public override int Run(CardContext c)
    {
        Show(c, CavePicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, [0, 1, 2, 9]);
        if (c.Events.QuestAt(10, c.Here))
        {
            c.Events.Find(8, -1, c.Here, -1, 10);
            c.NameToSlot(0, c.EventDetail(c.LastEvent));
            // Here 37 gives 137 % 100 = 37, which is above 25 and at most 50, so Tatzelwurm. Any
            // result of 51 or more lands on Bandits.
            int challenge = c.Here + 100;
            challenge %= 100;
            c.State.SavedCard = challenge <= 25 ? Unguarded :
                challenge <= 50 ? Tatzelwurm : Bandits;
        }
        else
        {
            c.State.SavedCard = Unguarded;
        }
        c.SetCardSaints([17, 53, 68, 69]);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // Slot 9 only sets Next to 12. Slots 3 to 8 do nothing and are not enabled above.
        return menu.Run(new MenuLine(_ => EnterTheCave(c), Unknown),
                        new MenuLine(_ => WatchTheCave(c), Unknown),
                        new MenuLine(_ => PrayForGuidance(c),
                            () => OptionHint.Say("Select a person and a saint.", -2)),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => c.Next = 12, () => OptionHint.Say("Success is assured.", -2)));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    private static void EnterTheCave(CardContext c)
    {
        int guardian = c.State.SavedCard;
        // Entering an unguarded cave does not finish the quest. Text 4 is shown when a quest is
        // still active here, text 1 otherwise.
        if (guardian == Unguarded)
        {
            if (!c.Events.QuestAt(10, c.Here))
            {
                c.PassHours(1);
                c.Screen.Text(1);
            }
            else
            {
                c.PassHours(1);
                c.Screen.Text(4);
            }
            c.Next = 12;
            return;
        }
        if (guardian == Tatzelwurm)
        {
            // The value PartyMaxAttribute(3) returns is not used. BestMember is read right after
            // it for the text.
            c.PartyMaxAttribute(3);
            c.Variables.Chosen[0] = c.BestMember;
            c.PassHours(1);
            c.FinishQuest10(c.Here);
            c.Screen.Text(2);
            FightTheTatzelwurm(c);
            return;
        }
        // Any guardian other than the two tested above reaches the bandit fight, which here means
        // Bandits.
        c.PassHours(1);
        c.FinishQuest10(c.Here);
        c.Screen.Text(3);
        FightTheBandits(c);
    }

    private static void WatchTheCave(CardContext c)
    {
        c.PassHours(3);
        // Bandits give text 13 and every other guardian text 12. Next then returns to this card.
        c.Screen.Text(c.State.SavedCard == Bandits ? 13 : 12);
        c.Next = 250;
    }

    private static void PrayForGuidance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // A result of -1 returns early and leaves Next at 250 from Run.
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }
        // Any result except 1 gives text 9. On success, any guardian gives text 10. With no
        // guardian, text 11 or 14 follows depending on whether the quest is still active here.
        if (result != 1)
        {
            c.Screen.Text(9);
        }
        else if (c.State.SavedCard != Unguarded)
        {
            c.Screen.Text(10);
        }
        else
        {
            c.Screen.Text(c.Events.QuestAt(10, c.Here) ? 11 : 14);
        }
        c.Next = 250;
    }

    private static void FightTheBandits(CardContext c)
    {
        int size = c.Random(5) + 3;
        int outcome = c.RunBattle(103, -2, [7, 2, size, 31, 3, 1, -1, 0, 0]);
        // Outcomes outside 0..4 match no case but still reach Next = 12.
        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                c.Screen.Text(8);
                // Passes -2 as the member argument, unlike the loop below, which passes each
                // member's index.
                c.PracticeSkill(-2, 9, 7, 10);
                break;
            case 1:
            case 2:
                ShowPicture(c, 0x11e);
                c.Screen.Text(5);
                c.PassHours(c.HoursUntil(5));
                break;
            case 3:
            case 4:
                // Each Away member is set Dead, loses items and practices skill 9. Chosen[0] keeps
                // the last such index.
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) == CharacterStatus.Away)
                    {
                        c.SetStatus(i, CharacterStatus.Dead);
                        c.LoseItems(i);
                        c.Variables.Chosen[0] = i;
                        c.PracticeSkill(i, 9, 0, 5);
                    }
                }
                ShowPicture(c, 0xb1);
                c.Screen.Text(7);
                break;
        }
        c.Next = 12;
    }

    private static void FightTheTatzelwurm(CardContext c)
    {
        int size = c.Random(5) + 3;
        int outcome = c.RunBattle(102, -2, [59, 2, size, -1, 0, 0, -1, 0, 0]);
        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                c.Screen.Text(8);
                c.PracticeSkill(-2, 9, 7, 10);
                break;
            case 1:
            case 2:
            case 3:
            case 4:
                // OneOfTheAwayLeaves is compared with -1. Only when it returns -1 are text 6 and
                // the practice call skipped. Text 5 and the wait of HoursUntil(5) always follow
                // for outcomes 1 to 4.
                c.Variables.Chosen[0] = c.OneOfTheAwayLeaves();
                if (c.Variables.Chosen[0] != -1)
                {
                    c.Screen.Text(6);
                    c.PracticeSkill(-2, 9, 0, 10);
                }
                c.Screen.Text(5);
                c.PassHours(c.HoursUntil(5));
                break;
        }
        c.Next = 12;
    }
}
