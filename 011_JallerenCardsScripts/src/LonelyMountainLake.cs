/*
 * Runs a lake location card. Run uses the location number to decide whether a quest guardian is
 * present, stores that choice in State.SavedCard, and builds a menu whose handlers read it back.
 * Watching and praying show text that depends on the guardian and then return to this card.
 * Searching the shore finishes the quest when a guardian is set and starts the matching battle.
 * Each battle helper turns RunBattle's outcome code into party status changes, elapsed hours and
 * text. SavedCard has to be written in Run before any handler runs, because the handlers only read
 * it.
 */
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card number 249. Run sets Next to this number first, so a handler that leaves Next alone keeps
/// the player on this card.
/// </summary>
public sealed class LonelyMountainLake : Card
{
    private const int LakePicture = 163;
    private const int CampPicture = 61;
    private const int BeastPicture = 199;

    /// <summary>
    /// Guardian codes that Run writes to State.SavedCard and every handler compares against. Run
    /// resets the value to NoGuardian whenever no quest is active here.
    /// </summary>
    private const int NoGuardian = 0;
    private const int Vulcans = 1;
    private const int Spider = 2;
    private const int Bears = 3;

    public override int Number => 249;

    public override int Run(CardContext c)
    {
        c.Screen.Show("$McGuf01", PictureNames.Of(LakePicture));
        c.Next = Number;

        var menu = Menu(c, 0, true);
        // Only options 0, 1, 2 and 9 are enabled here. Slots 3 to 8 still get MenuLine entries in
        // the Run call below.
        menu.Set(OptionState.Enabled, [0, 1, 2, 9]);
        if (c.Events.QuestAt(10, c.Here))
        {
            c.Events.Find(8, -1, c.Here, -1, 10);
            c.NameToSlot(0, c.EventDetail(c.LastEvent));
            // The guardian depends only on the location number, so it is the same on every visit.
            // Here 40 gives 140 % 100 = 40, which lies in 35..56 and picks Vulcans. Here 90 gives
            // 90 and picks Bears.
            int challenge = c.Here + 100;
            challenge %= 100;
            c.State.SavedCard = challenge <= 34 ? NoGuardian :
                challenge <= 56 ? Vulcans :
                challenge <= 78 ? Spider : Bears;
        }
        else
        {
            c.State.SavedCard = NoGuardian;
        }
        c.SetCardSaints([17, 53, 68, 69]);
        // Slot 2 is overwritten with whatever SaintsUsable returns, so the Enabled state set above
        // holds only if that call agrees.
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        // Entries are positional. 0 watches, 1 searches, 2 prays, and 9 only sets Next to 12.
        // Slots 4 to 8 do nothing.
        return menu.Run(new MenuLine(_ => WatchTheLake(c), Unknown),
                        new MenuLine(_ => SearchTheShore(c), Unknown),
                        new MenuLine(_ => PrayForGuidance(c),
                            () => OptionHint.Say("Select a person and a saint.", -2)),
                        new MenuLine(_ => { c.PassHours(0); c.Next = 12; },
                            () => OptionHint.Say("Success is assured.", -2)),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => { }),
                        new MenuLine(_ => c.Next = 12, () => OptionHint.Say("No risk.", -2)));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    private static void WatchTheLake(CardContext c)
    {
        // Watching costs three hours whatever the guardian is.
        c.PassHours(3);
        switch (c.State.SavedCard)
        {
            case Vulcans:
                // Only the party's highest value of skill 7 matters. At 10 or more text 20 is
                // shown, otherwise text 6. BestMember is read right after the call and stored for
                // the text.
                int climb = c.PartyMaxSkill(7);
                c.Variables.Chosen[0] = c.BestMember;
                ShowPicture(c, LakePicture);
                c.Screen.Text(climb >= 10 ? 20 : 6);
                break;
            case Spider:
                ShowPicture(c, 0);
                c.Screen.Text(7);
                break;
            case Bears:
                ShowPicture(c, 0xc6);
                c.Screen.Text(8);
                break;
            default:
                // With no guardian, one of two scenes is picked depending on whether Random(2)
                // returns 1.
                if (c.Random(2) == 1)
                {
                    ShowPicture(c, 0x81);
                    c.Screen.Text(1);
                }
                else
                {
                    ShowPicture(c, 100);
                    c.Screen.Text(5);
                }
                break;
        }
        // Every branch restores the lake picture and sets Next back to 249, so the menu reappears
        // after watching.
        ShowPicture(c, LakePicture);
        c.Next = 249;
    }

    private static void SearchTheShore(CardContext c)
    {
        // Searching costs one hour up front. The branch with no guardian and no active quest adds
        // a second hour.
        c.PassHours(1);
        switch (c.State.SavedCard)
        {
            case Vulcans:
                // Each guarded case closes the quest before the fight, so the quest is finished
                // whatever the battle outcome.
                c.FinishQuest10(c.Here);
                ShowPicture(c, 0xe8);
                c.Screen.Text(11);
                FightTheVulcans(c);
                break;
            case Spider:
                c.FinishQuest10(c.Here);
                ShowPicture(c, 0xe8);
                c.Screen.Text(12);
                FightTheSpider(c);
                break;
            case Bears:
                c.FinishQuest10(c.Here);
                ShowPicture(c, BeastPicture);
                c.Screen.Text(13);
                FightTheBears(c);
                break;
            default:
                // With no guardian but an active quest, the quest is finished here without a
                // fight.
                if (c.Events.QuestAt(10, c.Here))
                {
                    c.FinishQuest10(c.Here);
                    ShowPicture(c, 0x14b);
                    c.Screen.Text(17);
                }
                else
                {
                    c.PassHours(1);
                    ShowPicture(c, 0x14b);
                    c.Screen.Text(4);
                }
                ShowPicture(c, LakePicture);
                break;
        }
        // Set after the switch too, so Next ends at 12 even when a battle helper returns early on
        // an unlisted outcome.
        c.Next = 12;
    }

    private static void PrayForGuidance(CardContext c)
    {
        // MenuEntrySlot indexes the saint list set in Run, and MenuMember is the chosen person.
        int saint = c.CardSaints[c.MenuEntrySlot];
        c.Variables.Chosen[0] = c.MenuMember;
        int result = c.InvokeSaint(c.MenuMember, saint);
        // A result of -1 shows nothing and leaves Next at 249, the value Run set.
        if (result == -1)
        {
            return;
        }
        int guardian = c.State.SavedCard;
        // Branch order matters. Any result other than 1 gives text 2. A Vulcan guardian gives text
        // 10 unless MenuSlot is 3; in that case it also fails the Spider/Bears test and ends at
        // text 3.
        if (result != 1)
        {
            ShowPicture(c, 100);
            c.Screen.Text(2);
        }
        else if (guardian == Vulcans && c.MenuSlot != 3)
        {
            ShowPicture(c, 0xe8);
            c.Screen.Text(10);
        }
        else if (guardian == Spider || guardian == Bears)
        {
            ShowPicture(c, LakePicture);
            c.Screen.Text(9);
        }
        else
        {
            ShowPicture(c, 0x9b);
            c.Screen.Text(3);
        }
        ShowPicture(c, LakePicture);
        c.Next = 249;
    }

    private static void FightTheVulcans(CardContext c)
    {
        // Random(5) + 3 is passed to RunBattle as the third element of the array.
        int size = c.Random(5) + 3;
        int outcome = c.RunBattle(105, -2, [49, 2, size, -1, 0, 0, -1, 0, 0]);
        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, CampPicture);
                c.Screen.Text(19);
                break;
            // Outcomes 1 and 2: every member whose status is Away becomes Dead and loses items,
            // and Chosen[0] ends as the last such index. Time then advances by HoursUntil(18).
            case 1:
            case 2:
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) == CharacterStatus.Away)
                    {
                        c.SetStatus(i, CharacterStatus.Dead);
                        c.LoseItems(i);
                        c.Variables.Chosen[0] = i;
                    }
                }
                ShowPicture(c, CampPicture);
                c.Screen.Text(18);
                c.PassHours(c.HoursUntil(18));
                ShowPicture(c, BeastPicture);
                c.Screen.Text(14);
                break;
            // Outcomes 3 and 4: every member who is not Able is reset to Able and then removed
            // with DeleteMember.
            case 3:
            case 4:
                ShowPicture(c, BeastPicture);
                c.Screen.Text(14);
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) != CharacterStatus.Able)
                    {
                        c.SetStatus(i, CharacterStatus.Able);
                        c.DeleteMember(i);
                    }
                }
                c.PassHours(0);
                break;
            // Any other outcome returns before Next is set here. SearchTheShore sets Next to 12
            // afterwards.
            default:
                return;
        }
        c.Next = 12;
    }

    private static void FightTheSpider(CardContext c)
    {
        int size = c.Random(3) + 1;
        int outcome = c.RunBattle(58, -2, [57, 2, size, -1, 0, 0, -1, 0, 0]);
        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, CampPicture);
                c.Screen.Text(19);
                break;
            case 1:
            case 2:
                // killed counts every Away member. The first one found is set Able, deleted and
                // recorded in Chosen[0]; any later ones are set Dead. Example: if members 1 and 3
                // are Away, killed becomes 2, member 1 is deleted and member 3 becomes Dead.
                int killed = 0;
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) == CharacterStatus.Away)
                    {
                        if (killed++ == 0)
                        {
                            c.SetStatus(i, CharacterStatus.Able);
                            c.DeleteMember(i);
                            c.Variables.Chosen[0] = i;
                        }
                        else
                        {
                            c.SetStatus(i, CharacterStatus.Dead);
                        }
                    }
                }
                // Text 21 follows when any member was Away, text 18 otherwise. Both paths wait
                // HoursUntil(5).
                if (killed != 0)
                {
                    ShowPicture(c, 0);
                    c.Screen.Text(15);
                    c.PassHours(c.HoursUntil(5));
                    ShowPicture(c, CampPicture);
                    c.Screen.Text(21);
                }
                else
                {
                    c.PassHours(c.HoursUntil(5));
                    ShowPicture(c, CampPicture);
                    c.Screen.Text(18);
                }
                c.PassHours(0);
                break;
            case 3:
            case 4:
                bool someoneDied = false;
                // Only one member, at a random index, is checked. If that member is not Able, they
                // are set Able and deleted, and the later text switches from 18 to 21.
                int who = c.Random(c.PartySize);
                if (c.Status(who) != CharacterStatus.Able)
                {
                    c.SetStatus(who, CharacterStatus.Able);
                    c.DeleteMember(who);
                    c.Variables.Chosen[0] = who;
                    someoneDied = true;
                }
                ShowPicture(c, BeastPicture);
                c.Screen.Text(15);
                c.PassHours(c.HoursUntil(5));
                ShowPicture(c, CampPicture);
                c.Screen.Text(someoneDied ? 21 : 18);
                break;
            default:
                return;
        }
        c.Next = 12;
    }

    private static void FightTheBears(CardContext c)
    {
        int size = c.Random(5) + 3;
        int outcome = c.RunBattle(58, -2, [58, 2, size, -1, 0, 0, -1, 0, 0]);
        // Bears treat outcomes 1 to 4 alike. Any other nonzero outcome changes nothing but still
        // sets Next to 12.
        if (outcome == 0)
        {
            c.PassHours(1);
            ShowPicture(c, CampPicture);
            c.Screen.Text(19);
        }
        else if (outcome >= 1 && outcome <= 4)
        {
            int scattered = 0;
            for (int i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) == CharacterStatus.Away)
                {
                    c.SetStatus(i, CharacterStatus.Dead);
                    // Each Away member is set Dead, and attribute 1 is reduced by Random of health
                    // + 1 capped at 50. Health 30 gives Random(31); health 80 gives Random(50).
                    int health = c.Attribute(i, 1);
                    c.AddAttribute(i, 1, -c.Random(System.Math.Min(health + 1, 50)));
                    scattered++;
                }
            }
            ShowPicture(c, BeastPicture);
            c.Screen.Text(scattered != 0 ? 16 : 18);
            c.PassHours(c.HoursUntil(5));
        }
        c.Next = 12;
    }
}
