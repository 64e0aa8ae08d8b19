/*
 * Runs the roadside bandit card. Run first rolls whether the party's best watcher spots the band.
 * On that result the menu opens either on the road, with talking, items, prayer, surrender and
 * sneaking, or already in the ambush (Block 1), where the unwarned fight is enabled and the warned
 * fight, items and sneaking are hidden. Each handler rolls against the chance it receives and
 * either leaves for the map or falls through to Fight. Fight scales the band by the party's lore
 * level and turns the battle outcome into time, reputation and item changes. A failed prayer or
 * sneak sets c.Next back to this card, and the sneak also rearranges the shared menu.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Bandits on the road. Unless the party spots them in time they spring an
/// ambush; otherwise the party may talk its way past, use a carried item,
/// pray to a saint, surrender or sneak away. A failed attempt leads to a fight.
/// </summary>
public sealed class MercenaryBanditAmbush : Card
{
    public override int Number => 259;

    private const int AmbushPicture = 33;
    private const int RoadPicture = 286;
    private const int BanditsPicture = 287;
    private const int CampPicture = 61;

    public override int Run(CardContext c)
    {
        c.PlayMusic(32);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4, 5);

        // The party's best member keeps watch on the road.
        c.PartyMaxAttributePlusSkill(3, 18);
        // The result of PartyMaxAttributePlusSkill is discarded; BestMember is read right after
        // it.
        c.Variables.Chosen[0] = c.BestMember;

        // For example, attribute 3 of 20, a Random(10) roll of 5 and skill 18 of 30 give 20 + 5 +
        // 15 = 40, and a Random(100) roll above 40 springs the ambush. Once event 79 has started,
        // the road view is taken regardless of the roll.
        int awarenessChance = c.Attribute(c.BestMember, 3)
                              + c.Random(10) + c.Skill(c.BestMember, 18) / 2;
        if (c.Random(100) > awarenessChance && !c.Events.Started(79))
        {
            Show(c, AmbushPicture);
            // The ambush hides the warned fight, the item option and sneaking, and it enables the
            // unwarned fight at option 6.
            menu.Set(OptionState.Hidden, 0, 2, 5);
            menu.Block = 1;
            menu[6] = OptionState.Enabled; // Fight
        }
        else
        {
            Show(c, RoadPicture);
            menu.Block = 0;
        }

        c.SetCardItems(101, 102);
        c.SetCardSaints(54, 61, 131, 69);

        // ItemsUsable is consulted only on the road, so in the ambush option 2 stays hidden even
        // if items 101 or 102 are carried.
        if (menu.Block == 0)
        {
            menu[2] = c.ItemsUsable(); // Flush them out
        }

        menu[3] = c.SaintsUsable(); // Peaceful passage

        menu.Popup = () => c.SaintPopupChanceHint();

        // Option 0 fights warned (first battle argument 48) after text 17, and option 6 fights
        // unwarned (47). The sneak chance is average effective agility plus twice average skill
        // 18, kept within 1..99, so 30 + 2 × 20 gives 70. Options 7 to 9 do nothing.
        return menu.Run(
            new(_ => { Card.ShowPicture(c, BanditsPicture); c.Screen.Text(17, TextFrame.OnPicture); Fight(c, warned: true); }, Unknown), // Fight
            new(
                p => TalkYourWayPast(c, p),
                () => TalkHint(c),
                popup: null), // T
            new(
                p => FlushThemOut(c, p),
                () => OptionHint.Say("Of course the potion will work!", -2),
                () => PotionHint(c)),
            new(
                _ => PrayForPeacefulPassage(c),
                () => OptionHint.Say("Select a person and a saint.", -2),
                popup: null), // P
            new(
                _ => Surrender(c),
                () => OptionHint.Say("Success is assured.", -2),
                popup: null), // S
            new(
                p => SneakAway(c, menu, p),
                () => OptionHint.ChanceOf(Math.Clamp(c.PartyAverageEffectiveAgility() + c.PartyAverageSkill(18) * 2, 1, 99), -2),
                popup: null), // Sn
            new(_ => Fight(c, warned: false), () => OptionHint.Say("Success is assured.", -2), popup: null), // Fi
            new(_ => { }, popup: null),                                  // overflow
            new(_ => { }, popup: null),                                  // overflow
            new(_ => { }, popup: null));                                 // Cancel
    }

    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown", -2);

    /// <summary>Item chance: the member's attribute × 2, plus 1 for the first item and 7 for the second.</summary>
    private static OptionHint PotionHint(CardContext c)
    {
        // Building this hint also writes the menu member into Chosen[0]. For example, attribute 3
        // of 15 gives 30, shown as 31 for item slot 0 and 37 for slot 1.
        int p = c.MenuMember;
        c.Variables.Chosen[0] = p;
        int chance = c.Attribute(p, 3) * 2;
        return OptionHint.ChanceOf(c.MenuSlot == 0 ? chance + 1 : chance + 7, p);
    }

    /// <summary>Talk chance: the party's best attribute × 4 plus the best member's skill, all over 4.</summary>
    private static OptionHint TalkHint(CardContext c)
    {
        // For example, a best attribute 5 of 20 and skill 10 of 24 give (80 + 24) / 4 = 26.
        int maximum = c.PartyMaxAttribute(5) * 4;
        c.Variables.Chosen[0] = c.BestMember;
        return OptionHint.ChanceOf(Math.Clamp((maximum + c.Skill(c.BestMember, 10)) / 4, 0, 99), c.Variables.Chosen[0]);
    }

    private static void TalkYourWayPast(CardContext c, int chance)
    {
        // The result of PartyMaxAttribute is discarded; BestMember is read after it. The roll
        // succeeds when Random(100) is at most chance, and a failure leads to a warned fight.
        c.PartyMaxAttribute(5);
        c.Variables.Chosen[0] = c.BestMember;
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, RoadPicture);
            c.Screen.Text(2, TextFrame.OnPicture);
            // Only the talker in Chosen[0] practises skill 10, with third argument 1 on this
            // success path.
            c.PracticeSkill(c.Variables.Chosen[0], 10, 1, percent: 10, level: 0);
            c.LeaveForTheMap();
        }
        else
        {
            Card.ShowPicture(c, AmbushPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            Fight(c, warned: true);
        }
    }

    /// <summary>Uses the chosen item: on success the party passes, else the ambush.</summary>
    private static void FlushThemOut(CardContext c, int chance)
    {
        // The item is taken before the roll, so it is spent whether or not the bandits are flushed
        // out.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, 189);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            Card.ShowPicture(c, AmbushPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            Fight(c, warned: true);
        }
    }

    /// <summary>A saint's aid lets the party pass; a failed prayer returns to the menu.</summary>
    private static void PrayForPeacefulPassage(CardContext c)
    {
        // A result of -1 returns to the menu with no text. On success, menu slots 0 and 1 share
        // text 7, slot 2 uses 8 and slot 3 uses 9, all on a blank page.
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
        {
            return;
        }

        if (result == 1)
        {
            c.Variables.Chosen[0] = c.MenuMember;
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    Card.ShowPicture(c, 289);
                    c.Screen.Text(7, TextFrame.BlankPage);
                    break;
                case 2:
                    Card.ShowPicture(c, 189);
                    c.Screen.Text(8, TextFrame.BlankPage);
                    break;
                case 3:
                    Card.ShowPicture(c, CampPicture);
                    c.Screen.Text(9, TextFrame.BlankPage);
                    break;
            }

            c.LeaveForTheMap();
        }
        else
        {
            // A failed prayer shows text 6 and sets c.Next to 259, this card's Number.
            Card.ShowPicture(c, 16);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = 259;
        }
    }

    /// <summary>Surrender: the party loses its items and an hour passes.</summary>
    private static void Surrender(CardContext c)
    {
        // Surrender applies the same LoseItems(-2) and one-hour cost as the battle's outcome 4,
        // with the same text 10.
        c.LoseItems(-2);
        c.PassHours(1);
        Card.ShowPicture(c, BanditsPicture);
        c.Screen.Text(10, TextFrame.OnPicture);
        c.LeaveForTheMap();
    }

    /// <summary>Sneak away: make camp at dusk or, failing, get caught.</summary>
    private void SneakAway(CardContext c, CardMenu menu, int chance)
    {
        // Success runs the clock to hour 18 and practises skill 18 with third argument 1, while
        // failure practises it with 0.
        if (c.Random(100) <= chance)
        {
            c.PassHours(c.HoursUntil(18));
            Card.ShowPicture(c, CampPicture);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PracticeSkill(-2, 18, 1, percent: 10, level: 0);
            c.LeaveForTheMap();
        }
        else
        {
            // On failure the shared menu is switched to the ambush layout. Talk, surrender and the
            // unwarned fight are enabled, and prayer follows SaintsUsable. The warned fight,
            // items, sneaking and the no-op options are hidden, with Block 1.
            Show(c, AmbushPicture);
            c.PracticeSkill(-2, 18, 0, percent: 10, level: 0);
            menu[1] = OptionState.Enabled; // T
            menu.Set(OptionState.Hidden, 0, 2);
            menu[3] = c.SaintsUsable();
            menu.Set(OptionState.Hidden, 5, 7, 8, 9); // Sn, overflow slots
            menu.Set(OptionState.Enabled, 4, 6); // S, Fi
            menu.Block = 1;
            c.Next = Number;
        }
    }

    /// <summary>
    /// The battle, with the band's size and kind drawn from the party's lore
    /// level, and the aftermath by its outcome.
    /// </summary>
    private static void Fight(CardContext c, bool warned)
    {
        // NearestCity reads the map position at each call.
        int NearestCity() => c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);

        int lore = c.PartyLoreLevel();

        // For example, lore 6 and a Random(4) roll of 2 give 2 + 2 + 1 = 5 bandits. The clamp
        // lifts a smaller draw to the number of members present and caps the band at 7.
        int gangSize = Math.Clamp(c.Random(4) + lore / 3 + 1, c.PresentCount(), 7);
        // For example, lore 8 and a Random(3) roll of 1 give type 1 + 2 + 1 = 4. Lore also picks
        // the sixth battle argument (37 above lore 6, else 22) and sets the seventh to lore / 4 +
        // 1.
        int gangType = c.Random(3) + lore / 4 + 1;

        var outcome = c.RunBattle(
            warned ? 48 : 47,
            -1,
            15,
            gangType,
            gangSize,
            lore > 6 ? 37 : 22,
            lore / 4 + 1,
            1,
            -1,
            0,
            0);

        switch (outcome)
        {
            case 0:
                c.PassHours(1);
                Card.ShowPicture(c, BanditsPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.AdjustReputation(NearestCity(), 0, 5);
                break;

            case 1:
            case 2:
                // The loop leaves the highest-index Away member in Chosen[0] before RejoinAway.
                // Time then runs to hour 18 for the camp text and on to hour 5.
                for (int m = 0; m < c.PartySize; m++)
                {
                    if (c.Status(m) == CharacterStatus.Away)
                    {
                        c.Variables.Chosen[0] = m;
                    }
                }

                c.RejoinAway();
                c.PassHours(c.HoursUntil(18));
                Card.ShowPicture(c, CampPicture);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                break;

            case 3:
                // Outcomes 3 and 4 make the same reputation call for the nearest city and both
                // lose items. Outcome 3 costs four hours and names the leader, while outcome 4
                // costs one hour.
                c.AdjustReputation(NearestCity(), -1, -2);
                c.Variables.Chosen[0] = c.Leader;
                c.LoseItems(-2);
                c.PassHours(4);
                Card.ShowPicture(c, RoadPicture);
                c.Screen.Text(13, TextFrame.OnPicture);
                break;

            case 4:
                c.AdjustReputation(NearestCity(), -1, -2);
                c.LoseItems(-2);
                c.PassHours(1);
                Card.ShowPicture(c, BanditsPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                break;
        }

        // Every outcome, including any unlisted value, ends by leaving for the map.
        c.LeaveForTheMap();
    }
}
