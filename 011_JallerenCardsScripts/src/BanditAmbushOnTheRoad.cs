/*
 * Runs the road-ambush card. A hidden roll on the best scout decides whether the party is caught
 * in an ambush or sees the road first, and that choice sets which of the ten menu options are
 * live. Each option's hint delegate computes the chance its action receives as p. Each action
 * either leaves for the map or sets c.Next back to this card, after reshaping the menu for the
 * next pass. All fights go through Fight, which sizes the bandit party from the party's lore
 * level.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class BanditAmbushOnTheRoad : Card
{
    private const int AmbushPicture = 33;
    private const int RoadPicture = 286;
    private const int BanditsPicture = 287;
    private const int CampPicture = 61;

    /// <summary>
    /// Backdrop of the current pass, assigned before each matching Show so PrayForPeacefulPassage
    /// can restore it after showing its failure picture.
    /// </summary>
    private int _cardPicture;

    public override int Number => 258;

    public override int Run(CardContext c)
    {
        c.PlayMusic(32);
        // Defaulting the next card to this one means a handler that neither leaves for the map nor
        // sets c.Next brings the card up again, as when InvokeSaint returns -1.
        c.Next = Number;
        CardMenu menu = Menu(c, 0);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5);
        c.PartyMaxAttributePlusSkill(3, 18);
        int scout = c.BestMember;
        c.Variables.Chosen[0] = scout;
        // Example: attribute 12, a roll of 4 and skill 10 give 12 + 4 + 5 = 21; the integer
        // division drops any odd half point of the skill.
        int awareness = c.Attribute(scout, 3) + c.Random(10) + c.Skill(scout, 18) / 2;
        // The ambush needs the percentile roll to exceed awareness and event 79 not to have
        // started; once that event has started, the road layout is always used.
        if (c.Random(100) > awareness && !c.Events.Started(79))
        {
            _cardPicture = AmbushPicture;
            Show(c, AmbushPicture);
            Ambushed(c, menu);
        }
        else
        {
            _cardPicture = RoadPicture;
            Show(c, RoadPicture);
            menu.Block = 0;
        }
        c.SetCardItems([101, 102]);
        int terrain = c.State.PartyTerrain;
        // Terrains 12 through 17 add saint 69 as a fourth choice; elsewhere only three saints are
        // offered.
        if (terrain is >= 12 and <= 17)
        {
            c.SetCardSaints([54, CampPicture, 131, 69]);
        }
        else
        {
            c.SetCardSaints([54, CampPicture, 131]);
        }
        // Option 2 is narrowed only while still enabled, so the Hidden state that Ambushed set
        // survives; option 3 is enabled on both paths and is always recomputed.
        if (menu[2] == OptionState.Enabled)
        {
            menu[2] = c.ItemsUsable();
        }
        menu[3] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        // Line i of the list serves menu option i; the last two lines are empty, and this card
        // enables neither option 8 nor 9.
        return menu.Run
        (
            new MenuLine
            (
                _ =>
                {
                    // Option 0 shows the bandits and goes straight into a warned fight, with no
                    // roll.
                    ShowPicture(c, BanditsPicture);
                    c.Screen.Text(17, TextFrame.OnPicture);
                    Fight(c, true);
                },
                Unknown
            ),
            new MenuLine(p => TalkYourWayPast(c, p), () => TalkHint(c, menu)),
            new MenuLine
            (
                p => FlushThemOut(c, p),
                () => OptionHint.Say("Of course the potion will work!"),
                () => PotionHint(c)
            ),
            new MenuLine(_ => PrayForPeacefulPassage(c), () => OptionHint.Say("Select a person and a saint.")),
            new MenuLine(_ => Surrender(c), () => OptionHint.Say("Success is assured.")),
            new MenuLine
            (
                p => SneakAway(c, menu, p),
                () => OptionHint.ChanceOf
                    (Math.Clamp(c.PartyAverageEffectiveAgility() + c.PartyAverageSkill(18) / 2, 1, 99))
            ),
            new MenuLine(_ => Fight(c, true), () => OptionHint.Say("Enter Combat")),
            new MenuLine
            (
                p => ScoutThemOut(c, menu, p),
                () => OptionHint.ChanceOf
                    (Math.Clamp(c.PartyAverageEffectiveAgility() + c.PartyMaxSkill(18) / 2, 0, 99))
            ),
            new MenuLine(_ => { }),
            new MenuLine(_ => { })
        );
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>
    /// Ambush layout: leaves talk, prayer, surrender and fight (options 1, 3, 4, 6) and marks the
    /// menu with Block 1, where the road layout uses Block 0.
    /// </summary>
    private static void Ambushed(CardContext c, CardMenu menu)
    {
        menu.Set(OptionState.Hidden, 0, 2, 5, 7, 8, 9);
        menu.Set(OptionState.Enabled, 1, 3, 4, 6);
        menu.Block = 1;
    }

    private static OptionHint PotionHint(CardContext c)
    {
        int member = c.MenuMember;
        c.Variables.Chosen[0] = member;
        // Example: attribute 15 gives 30, shown as 29 for the potion in slot 0 and 37 for any
        // other slot, then clamped to 0–99.
        int chance = c.Attribute(member, 3) * 2;
        return OptionHint.ChanceOf
        (
            Math.Clamp
            (
                c.MenuSlot == 0 ? chance - 1 : chance + 7,
                0,
                99
            ),
            member
        );
    }

    private static OptionHint TalkHint(CardContext c, CardMenu menu)
    {
        int chance = c.PartyMaxAttribute(5) * 4;
        c.Variables.Chosen[0] = c.BestMember;
        chance += c.Skill(c.BestMember, 10);
        // Block 14 is set only by a successful ScoutThemOut, so scouting first doubles the talk
        // chance. Example: max attribute 15 gives 60, plus skill 20 makes 80; 80 / 5 = 16%, or 160
        // / 5 = 32% after scouting.
        if (menu.Block == 14)
        {
            chance *= 2;
        }
        return OptionHint.ChanceOf(Math.Clamp(chance / 5, 0, 99), c.Variables.Chosen[0]);
    }

    private static void TalkYourWayPast(CardContext c, int chance)
    {
        c.PartyMaxAttribute(5);
        c.Variables.Chosen[0] = c.BestMember;
        // A roll at or under the hinted chance lets the party pass and gives the chosen member
        // practice in skill 10; a failure falls into a warned fight.
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, RoadPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            c.PracticeSkill(c.Variables.Chosen[0], 10, 1);
            c.LeaveForTheMap();
            return;
        }
        ShowPicture(c, AmbushPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        Fight(c, true);
    }

    private static void FlushThemOut(CardContext c, int chance)
    {
        // The potion is taken before the roll, so it is spent whether or not the bandits are
        // flushed out; a failure leads to an unwarned fight.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 189);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.LeaveForTheMap();
            return;
        }
        ShowPicture(c, AmbushPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        Fight(c, false);
    }

    private void PrayForPeacefulPassage(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // On -1 nothing is shown, and c.Next stays as Run set it.
        if (result == -1)
        {
            return;
        }
        if (result == 1)
        {
            // The picture and text after a granted prayer depend on the slot: slots 0 and 1 share
            // one outcome, and any slot above 3 goes straight to the map.
            switch (c.MenuSlot)
            {
                case 0 or 1:
                    ShowPicture(c, 289);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    break;
                case 2:
                    ShowPicture(c, 189);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    break;
                case 3:
                    ShowPicture(c, CampPicture);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    break;
            }
            c.LeaveForTheMap();
            return;
        }
        // Any result other than -1 or 1 shows the failure picture, restores the backdrop from
        // _cardPicture and re-queues the card with its menu unchanged.
        ShowPicture(c, 16);
        c.Screen.Text(6, TextFrame.OnPicture);
        ShowPicture(c, _cardPicture);
        c.Next = 258;
    }

    /// <summary>
    /// Surrender has no roll: the party loses items and two hours, then leaves for the map.
    /// </summary>
    private static void Surrender(CardContext c)
    {
        c.LoseItems(-2);
        ShowPicture(c, BanditsPicture);
        c.Screen.Text(10, TextFrame.OnPicture);
        c.PassHours(2);
        c.LeaveForTheMap();
    }

    private void SneakAway(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // A success in daylight waits out the hours until 19 before the camp text; otherwise
            // no time passes here.
            if (c.IsDaylight)
            {
                c.PassHours(c.HoursUntil(19));
            }
            ShowPicture(c, CampPicture);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 7);
            c.LeaveForTheMap();
            return;
        }
        // A failure switches to the ambush backdrop with the same option layout and Block 1 that
        // Ambushed gives, then re-queues the card.
        _cardPicture = AmbushPicture;
        Show(c, AmbushPicture);
        c.PracticeSkill(-2, 18, 0);
        menu[1] = OptionState.Enabled;
        menu.Set(OptionState.Hidden, 0, 2);
        menu[3] = c.SaintsUsable();
        menu.Set(OptionState.Hidden, 5, 7, 8, 9);
        menu.Set(OptionState.Enabled, 4, 6);
        menu.Block = 1;
        c.Next = 258;
    }

    private static void ScoutThemOut(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, BanditsPicture);
            // A success sets Block 14 for TalkHint and reopens options 0–2 and 4–6; either way the
            // card runs again.
            menu.Block = 14;
            menu.Set(OptionState.Enabled, 0, 1, 2);
            menu[3] = c.SaintsUsable();
            menu.Set(OptionState.Hidden, 7, 8, 9);
            menu.Set(OptionState.Enabled, 4, 5, 6);
            c.PracticeSkill(-2, 18, 1);
        }
        else
        {
            c.PracticeSkill(-2, 18, 0);
        }

        c.Next = 258;
    }

    /// <summary>
    /// Runs the bandit battle, warned or not, and settles its outcome; every outcome ends on the
    /// map.
    /// </summary>
    private static void Fight(CardContext c, bool warned)
    {
        int Location() => c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);

        int partyLore = c.PartyLoreLevel();
        // Example: lore 6 and a roll of 2 give 2 + 2 + 1 = 5, raised to PresentCount() if that is
        // larger and capped at 7; Math.Clamp throws if PresentCount() exceeds 7.
        int partySize = Math.Clamp(c.Random(5) + partyLore / 3 + 1, c.PresentCount(), 7);
        // Lore 6 also gives difficulty 2 or 3, the value 18 rather than 22 (22 needs lore above 5,
        // and 6 qualifies, so 22), and 6 % 3 + 1 = 1.
        int difficulty = c.Random(2) + partyLore / 4 + 1;
        int picture = warned ? 48 : 47;
        // Only outcomes 0 to 4 are handled; any other result goes straight to LeaveForTheMap.
        switch
        (
            c.RunBattle
            (
                picture,
                -1,
                [
                    7,
                    difficulty,
                    partySize,
                    partyLore > 5 ? 22 : 18,
                    partyLore % 3 + 1,
                    1,
                    -1,
                    0,
                    0
                ]
            )
        )
        {
            case 0:
                c.PassHours(1);
                ShowPicture(c, BanditsPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.AdjustReputation(Location(), 0, 5);
                break;

            case 1 or 2:
                // Counts members with Away status before RejoinAway clears it; Chosen[0] ends on
                // the highest-index away member.
                int partyMemberBeenAway = 0;
                for (int i = 0; i < c.PartySize; i++)
                {
                    if (c.Status(i) == CharacterStatus.Away)
                    {
                        partyMemberBeenAway++;
                        c.Variables.Chosen[0] = i;
                    }
                }
                c.RejoinAway();
                c.PassHours(c.HoursUntil(18));
                // One away member, none, or several each pick their own picture and text.
                if (partyMemberBeenAway == 1)
                {
                    ShowPicture(c, CampPicture);
                    c.Screen.Text(15, TextFrame.OnPicture);
                }
                else if (partyMemberBeenAway == 0)
                {
                    ShowPicture(c, CampPicture);
                    c.Screen.Text(12, TextFrame.OnPicture);
                }
                else
                {
                    ShowPicture(c, RoadPicture);
                    c.Screen.Text(16, TextFrame.OnPicture);
                }
                // Time first runs to hour 18, before the text, and then on to hour 5.
                c.PassHours(c.HoursUntil(5));
                break;

            // Outcomes 3 and 4 both cost reputation at the nearest city and items; 3 costs one
            // hour and names the leader, 4 costs four hours.
            case 3:
                c.PassHours(1);
                c.AdjustReputation(Location(), -1, -2);
                c.LoseItems(-2);
                c.Variables.Chosen[0] = c.Leader;
                ShowPicture(c, RoadPicture);
                c.Screen.Text(13, TextFrame.OnPicture);
                break;
            case 4:
                c.PassHours(4);
                c.AdjustReputation(Location(), -1, -2);
                c.LoseItems(-2);
                ShowPicture(c, BanditsPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
        }
        c.LeaveForTheMap();
    }
}
