/*
 * Runs card 290. Run decides once, before the menu starts, whether the dweller is the witch, and
 * stores it in _witch, which every handler then reads. Each menu line calls a handler that shows
 * pictures and text, practises or changes skills, and either sets c.Next or leaves for the map. A
 * failed watch, a failed climb, a storm or a successful burn against the witch all end in
 * FightTheWitch, whose battle result picks what follows. AtDusk and KnockOnTheDoor change option
 * states and menu.Block, and set c.Next back to this card so it comes up again with different
 * choices.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;
/// <summary>
/// Card 290: a lonely hut. The party may knock, watch the hut, climb in at
/// the window, pray for insight, storm it or burn it; if a witch lives here,
/// most of these lead to a fight with her.
/// </summary>
public sealed class HutOfTheBlondeWoman : Card
{
    private const int HutPicture = 287;
    private const int WolvesPicture = 139;
    private const int WomanPicture = 356;
    private const int WidowPicture = 218;

    /// <summary>Whether the hut's dweller is the witch.</summary>
    private bool _witch;

    public override int Number => 290;

    public override int Run(CardContext c)
    {
        Show(c, HutPicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 3, 4, 9);
        c.Variables.Chosen[0] = c.Leader;

        // Both conditions must hold: quest 1 or fact (1,1) must exist, and the map coordinates
        // must add up to an odd number. At (3,4) the sum is 7, so the witch is possible there; at
        // (2,4) the sum is 6, so the dweller is never the witch. An odd negative sum gives -1
        // under %, which still counts as odd.
        _witch = (c.Events.QuestExists(1) || c.Events.FactAnywhere(1, 1))
            && (c.State.MapPosition.Y + c.State.MapPosition.X) % 2 != 0;
        c.SetCardItems(101, 102, 103);
        c.SetCardSaints(37, 66, 67, 93);
        menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        // Puts the leader back in spot 0 on each choice. PotionHint and PrayForInsight then
        // overwrite it with the menu member.
        menu.OnChoice = () => c.Variables.Chosen[0] = c.Leader;

        return menu.Run(
            new MenuLine(_ => KnockOnTheDoor(c, menu), Unknown),
            new MenuLine(chance => WatchTheHut(c, menu, chance), () => StealthHint(c)),
            new MenuLine(chance => ClimbInAtTheWindow(c, menu, chance), () => StealthHint(c)),
            new MenuLine(_ => PrayForInsight(c), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => StormTheHut(c), Unknown),
            new MenuLine(chance => BurnTheHut(c, chance), () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c)),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => { }),
            new MenuLine(_ => c.LeaveForTheMap(), () => OptionHint.Say("Success is assured.")));
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>The chance of staying unseen: from the party's skills 18 and 15.</summary>
    private static OptionHint StealthHint(CardContext c) => OptionHint.ChanceOf(
        Math.Clamp(c.PartyAverageSkill(18) / 2 + c.PartyAverageSkill(15) / 2, 1, 99));

    /// <summary>
    /// The chance of the burning potion: the chosen member's quality with it,
    /// raised by the potion slot.
    /// </summary>
    private static OptionHint PotionHint(CardContext c)
    {
        int member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        int quality = c.ItemQuality(member, c.CardItems[c.MenuEntrySlot]);
        // The potion slot scales the quality. With quality 30, slot 0 gives 30, slot 1 gives 60
        // and slot 2 gives 75. With quality 50, slot 2 gives 125, clamped to 99. Slot 0 is passed
        // through unclamped.
        int chance = c.MenuSlot switch
        {
            0 => quality,
            1 => Math.Clamp(quality * 2, 1, 99),
            _ => Math.Clamp(quality * 5 / 2, 1, 99),
        };
        return OptionHint.ChanceOf(chance, member);
    }


    /// <summary>The options once the watch is over.</summary>
    private static void AtDusk(CardContext c, CardMenu menu)
    {
        // Hides the watch option so it cannot be taken again. The saint and item options follow
        // what the party can use right now.
        menu[1] = OptionState.Hidden;
        menu.Set(OptionState.Enabled, 0, 2, 4, 9);
        menu[3] = c.SaintsUsable();
        menu[5] = c.ItemsUsable();
        menu.Set(OptionState.Hidden, 6, 7, 8);
    }

    /// <summary>Knocking at the door: the woman appears.</summary>
    private static void KnockOnTheDoor(CardContext c, CardMenu menu)
    {
        // Reads Block before it is set to 1 below. Knocking while Block is still 0 keeps the knock
        // option enabled; knocking once Block is nonzero hides it.
        menu[0] = menu.Block != 0 ? OptionState.Hidden : OptionState.Enabled;

        menu.Set(OptionState.Hidden, 1, 2, 3, 6, 7, 8);
        menu[4] = OptionState.Enabled;
        menu[5] = c.ItemsUsable();

        menu[9] = OptionState.Enabled;
        Card.ShowPicture(c, WomanPicture);
        menu.Block = 1;
        c.Next = 290;
    }

    /// <summary>Watching the hut until shortly before the evening.</summary>
    private void WatchTheHut(CardContext c, CardMenu menu, int chance)
    {
        c.PassHours(c.HoursUntil(18) - 1); // one hour short of 18:00
        int picture;
        // Success needs a roll no higher than the stealth chance from StealthHint.
        if (c.Random(100) <= chance)
        {
            // Practises skills 15 and 18, the two StealthHint averages, with 1 on success here and
            // 0 on failure below.
            c.PracticeSkill(-2, 15, 1, 5, 0);
            c.PracticeSkill(-2, 18, 1, 5, 0);
            AtDusk(c, menu);
            picture = 88;
        }
        else
        {
            c.PracticeSkill(-2, 15, 0, 5, 0);
            c.PracticeSkill(-2, 18, 0, 5, 0);
            if (_witch)
            {
                Card.ShowPicture(c, WolvesPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                FightTheWitch(c);
                // Returns before the picture, Block and c.Next are set, so the next card stays
                // whatever FightTheWitch chose.
                return;
            }

            AtDusk(c, menu);
            picture = WidowPicture;
        }

        Card.ShowPicture(c, picture);
        menu.Block = 2;
        c.Next = Number;
    }

    /// <summary>Climbing in at the window.</summary>
    private void ClimbInAtTheWindow(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-2, 15, 1, 5, 0);
            c.PracticeSkill(-2, 18, 1, 5, 0);
            // A successful climb into the witch's hut goes straight to card 291 with no fight.
            if (_witch)
            {
                Card.ShowPicture(c, WomanPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
                c.Next = 291;
                return;
            }

            Card.ShowPicture(c, WomanPicture);
            c.Screen.Text(9, TextFrame.OnPicture);
            Card.ShowPicture(c, WidowPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            // Intruding on the non-witch dweller costs 1 in skill 9 and 20 in attribute 6, then
            // goes to card 12. StormTheHut applies the same loss but leaves for the map.
            c.AddSkill(-2, 9, -1);
            c.AddAttribute(-2, 6, -20);
            c.Next = 12;
            return;
        }

        c.PracticeSkill(-2, 15, 0, 5, 0);
        c.PracticeSkill(-2, 18, 0, 5, 0);
        if (_witch)
        {
            Card.ShowPicture(c, WolvesPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            FightTheWitch(c);
            return;
        }

        AtDusk(c, menu);
        Card.ShowPicture(c, WidowPicture);
        menu.Block = 2;
        c.Next = Number;
    }

    /// <summary>Praying for insight with the chosen member's saint.</summary>
    private void PrayForInsight(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int chance = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // -1 returns with no text. 1 shows the revelation, whose picture and text depend on
        // _witch. Any other value shows text 5. c.Next is not set, so it stays at this card as set
        // in Run.
        if (chance == -1) return;

        if (chance == 1)
        {
            Card.ShowPicture(c, _witch ? 138 : WidowPicture);
            c.Screen.Text(_witch ? 4 : 10, TextFrame.OnPicture);
        }
        else
        {
            Card.ShowPicture(c, 16);
            c.Screen.Text(5, TextFrame.OnPicture);
        }
    }

    /// <summary>Storming the hut.</summary>
    private void StormTheHut(CardContext c)
    {
        if (_witch)
        {
            Card.ShowPicture(c, WolvesPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            FightTheWitch(c);
            return;
        }

        Card.ShowPicture(c, WomanPicture);
        c.Screen.Text(9, TextFrame.OnPicture);
        Card.ShowPicture(c, WidowPicture);
        c.Screen.Text(11, TextFrame.OnPicture);
        c.AddSkill(-2, 9, -1);
        c.AddAttribute(-2, 6, -20);
        c.LeaveForTheMap();
    }

    /// <summary>Burning the hut with the chosen member's potion.</summary>
    private void BurnTheHut(CardContext c, int chance)
    {
        // The potion is removed before the roll, so it is used up whether or not the burning
        // works.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            if (_witch)
            {
                Card.ShowPicture(c, WolvesPicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                FightTheWitch(c);
                return;
            }

            Card.ShowPicture(c, 19);
            c.Screen.Text(12, TextFrame.OnPicture);
            // Burning a non-witch hut costs more than intruding: 4 in skill 9 and 50 in attribute
            // 6.
            c.AddSkill(-2, 9, -4);
            c.AddAttribute(-2, 6, -50);
            c.LeaveForTheMap();
            return;
        }

        // A failed burn leaves the card open again with text 7, and the witch is not roused.
        Card.ShowPicture(c, 286);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.Next = Number;
    }

    /// <summary>
    /// The fight with the witch, scaled by the party's lore level, and its
    /// outcomes.
    /// </summary>
    private static void FightTheWitch(CardContext c)
    {
        int level = c.PartyLoreLevel();
        int rounds = c.Random(5) + 3;
        // Two entries grow with the lore level. At level 12 they are 12/5+1 = 3 and 12/4+1 = 4.
        var setting = new[] { 39, level / 5 + 1, 1,
            42, level / 4 + 1, rounds, -1, 0, 0 };
        switch (c.RunBattle(52, -1, setting))
        {
            // Result 0 leads to card 291. Results 1 and 2 wait until 5:00 and leave for the map.
            // Results 3 and 4 cost the party its items and may cost a member.
            case 0:
                c.Next = 291;
                break;
            case 1:
            case 2:
                Card.ShowPicture(c, 286);
                c.Screen.Text(c.DropAway() != 0 ? 15 : 13, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;
            case 3:
            case 4:
                c.LoseItems(-2);
                int ready = 0;
                // Counts living members whose vital armor type is not 73, 74 or 75. Spot 0 ends at
                // the last such index, so the member lost is the one with the highest index. With
                // no match, spot 0 keeps its earlier value, but that branch does not use it.
                for (int i = 0; i < 5; i++)
                {
                    sbyte armor = (sbyte)c.State.Party.Slot(i).VitalArmor.Type;
                    if (c.Status(i) != CharacterStatus.Dead && armor != 75 && armor != 74 && armor != 73)
                    {
                        ready++;
                        c.Variables.Chosen[0] = i;
                    }
                }

                int survivor = c.Variables.Chosen[0];
                if (ready == 0)
                {
                    c.PassHours(4);
                    Card.ShowPicture(c, 286);
                    c.Screen.Text(17, TextFrame.OnPicture);
                }
                else if (ready == 1)
                {
                    c.SetStatus(survivor, CharacterStatus.Dead);
                    c.DeleteMember(survivor);
                    Card.ShowPicture(c, WolvesPicture);
                    c.Screen.Text(14, TextFrame.OnPicture);
                    c.PassHours();
                }
                else
                {
                    c.SetStatus(survivor, CharacterStatus.Dead);
                    c.DeleteMember(survivor);
                    Card.ShowPicture(c, 286);
                    c.Screen.Text(16, TextFrame.OnPicture);
                    c.PassHours(4);
                }
                c.LeaveForTheMap();
                break;
        }

        // Runs after every outcome, including after card 291 is chosen or the party leaves for the
        // map. A result outside 0 to 4 changes nothing but this hour.
        c.PassHours(1);
    }

}
