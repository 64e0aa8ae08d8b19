/*
 * Runs one encounter card as a ten-option menu whose options are shown, hidden or enabled by
 * handler methods as the encounter goes on. Next is set to the card's own number, so the card
 * repeats until a path calls BackToTheMap, which clears the location and points Next at the map
 * card. An opening roll decides whether the party gets the early options (block 0) or goes
 * straight to TheyCharge. Later steps such as TheyHaveSeenYou and StandAndFight swap the menu
 * block, the item and saint lists and the option states. The ride options are paired with
 * MountedChance as their hint.
 */
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 105 — Assassins Ambush</summary>
public sealed class AssassinsAmbush : Card
{
    private const int OverlandMap = 12;

    public override int Number => 105;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        // Set before any handler runs so that the menu comes back on this card unless a path picks
        // another card.
        c.Next = Number;

        var menu = Menu(c, 0);
        var chance = c.PartyMaxAttributePlusSkill(3, 18);
        // Stored before the roll; PrayForInsight, PrayInTheFight and the first Fight outcome
        // overwrite it with the praying member or the leader.
        c.Variables.Chosen[0] = c.BestMember;

        // The party's score is cut to three quarters before the comparison: with chance 40, (80 +
        // 40) / 4 = 30, so the roll must be 30 or below for the early options.
        if (c.Random(100) <= (chance * 2 + chance) / 4)
        {
            menu.Block = 0;
            c.SetCardItems([95, 101, 98, 102]);
            c.SetCardSaints([17, 53, 68, 131]);
            menu[0] = OptionState.Enabled;
            // Saint and item options go through SaintsUsable and ItemsUsable so they follow the
            // lists set just above.
            menu[1] = c.SaintsUsable();
            menu[2] = c.ItemsUsable();
            menu[3] = OptionState.Enabled;
            menu[9] = OptionState.Enabled;
        }
        else
        {
            c.SetCardItems([95, 101, 98, 102]);
            // The item list is still set here because TheyCharge sets only saints.
            TheyCharge(c, menu);
        }

        // Entries are in option order 0 to 9 and line up with the menu[n] indexes set above;
        // options 4 and 6 both lead to Fight, and options 7 to 9 all end in RideAway.
        return menu.Run([
            new MenuLine(_ => TheyCharge(c, menu),
                OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(_ => PrayForInsight(c),
                OptionHint.Saying("Select a person and a saint."),
                () => SaintHint(c)),
            new MenuLine(_ => FlushThemOut(c, menu),
                OptionHint.Saying("Select a person and a potion."),
                () => PotionHint(c, menu)),
            new MenuLine(_ => TheyHaveSeenYou(c, menu, 5),
                OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(_ => Fight(c, menu),
                OptionHint.Saying("Enter Combat", -2)),
            new MenuLine(_ => PrayInTheFight(c, menu),
                OptionHint.Saying("Select a person and a saint."),
                () => SaintHint(c)),
            new MenuLine(_ => Fight(c, menu),
                OptionHint.Saying("Enter Combat", -2)),
            new MenuLine(chance => RideAway(c, menu, chance), () => MountedChance(c)),
            new MenuLine(chance =>
            {
                // The chosen potion is taken from the member before the ride roll, so it is spent
                // whatever the outcome.
                c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
                RideAway(c, menu, chance);
            }, OptionHint.Saying("Select a person and a potion."),
                () => PotionHint(c, menu)),
            new MenuLine(chance =>
            {
                c.Screen.Text(15, TextFrame.OnPicture);
                RideAway(c, menu, chance);
            }, () => MountedChance(c)),
        ]);
    }

    /// <summary>
    /// Used when the party loses the opening roll or picks option 0. Only fighting (4) stays
    /// enabled, and prayer (5) is merely Shown when a roll beats the party's best value of
    /// attribute 3.
    /// </summary>
    private void TheyCharge(CardContext c, CardMenu menu)
    {
        c.SetCardSaints([54, 61, 63, 80]);
        menu[0] = menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        menu.Block = 1;
        menu[4] = OptionState.Enabled;
        menu[5] = c.PartyMaxAttribute(3) < c.Random(100) ? OptionState.Shown : c.SaintsUsable();
        menu[6] = menu[7] = menu[8] = menu[9] = OptionState.Hidden;
        c.Next = Number;
    }

    /// <summary>
    /// block is 5 when reached from option 3 and 6 after a potion; PotionHint reads it back. Item
    /// 98 in the list is replaced by 97.
    /// </summary>
    private void TheyHaveSeenYou(CardContext c, CardMenu menu, int block)
    {
        menu.Block = block;
        c.SetCardItems([95, 101, 97, 102]);
        menu[0] = menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        menu[4] = OptionState.Enabled;
        menu[5] = c.SaintsUsable();
        menu[6] = OptionState.Hidden;
        menu[7] = OptionState.Enabled;
        menu[8] = c.ItemsUsable();
        menu[9] = OptionState.Hidden;
        c.Next = Number;
    }

    /// <summary>
    /// Reached after a failed ride or Fight outcomes 1 and 2: block 10 leaves only fighting and,
    /// when usable, prayer.
    /// </summary>
    private void StandAndFight(CardContext c, CardMenu menu)
    {
        menu.Block = 10;
        menu[0] = menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        menu[4] = OptionState.Enabled;
        menu[5] = c.SaintsUsable();
        menu[6] = OptionState.Hidden;
        menu[7] = OptionState.Hidden;
        menu[8] = OptionState.Hidden;
        menu[9] = OptionState.Hidden;
        c.Next = Number;
    }

    /// <summary>
    /// MenuEntrySlot picks the saint from the list set for the current block, and the hint text is
    /// built from the member's low and high chance.
    /// </summary>
    private static OptionHint SaintHint(CardContext c)
    {
        var saint = c.CardSaints[c.MenuEntrySlot];
        var min = c.SaintChanceLow(c.MenuMember, saint);
        var max = c.SaintChanceHigh(c.MenuMember, saint);
        return new OptionHint(-1, c.ChanceText(min, max), c.MenuMember);
    }

    private static OptionHint PotionHint(CardContext c, CardMenu menu)
    {
        // Outside blocks 5 and 6 the hint carries only text with chance -1; inside them it gives
        // the mounted chance, or 0 when PartyGet(5) is zero.
        if (menu.Block != 5 && menu.Block != 6)
            return new OptionHint(-1, "You can always encounter the unknown", c.MenuMember);
        return new OptionHint(c.PartyGet(5) != 0 ? c.PartyMinMountedAgility() : 0, "", c.MenuMember);
    }

    private static OptionHint MountedChance(CardContext c)
    {
        return new OptionHint(c.PartyGet(5) != 0 ? c.PartyMinMountedAgility() : 0, "", -2);
    }

    private void PrayForInsight(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // -1 from InvokeSaint ends the handler with nothing shown and the menu unchanged.
        if (saint == -1) return;
        // Result 1 shows text 2, any other result text 4.
        c.Screen.Text(saint == 1 ? 2 : 4, TextFrame.BlankPage);
        c.Next = Number;
    }

    private void FlushThemOut(CardContext c, CardMenu menu)
    {
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        TheyHaveSeenYou(c, menu, 6);
    }

    private void PrayInTheFight(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1) return;
        // A prayer result of 1 ends the ambush after one hour; any other result except -1 goes
        // straight into Fight.
        if (saint == 1)
        {
            c.Screen.Text(7, TextFrame.OnPicture);
            c.PassHours(1);
            BackToTheMap(c);
        }
        else
        {
            c.Screen.Text(4, TextFrame.BlankPage);
            Fight(c, menu);
        }
    }

    private void RideAway(CardContext c, CardMenu menu, int chance)
    {
        // On success the clock is moved twice with HoursUntil, first toward hour 18, then toward
        // hour 5 plus a further 24 hours, with text 9 between.
        if (c.Succeeds(chance))
        {
            c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 18));
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5) + 24);
            BackToTheMap(c);
        }
        else
        {
            StandAndFight(c, menu);
        }
    }

    private void Fight(CardContext c, CardMenu menu)
    {
        // Random(5) + 3 fills the third battle slot.
        var three = c.Random(5) + 3;
        switch (c.RunBattle(9, -2, [7, 2, three, 3, 3, 1, -1, 0, 0]))
        {
            // Results other than 0 to 4 match no case and leave the menu and Next as they are.
            case 0:
                c.Variables.Chosen[0] = c.Leader;
                c.Screen.Text(OverlandMap, TextFrame.OnPicture);
                BackToTheMap(c);
                break;
            case 1:
            case 2:
                c.DropAway();
                StandAndFight(c, menu);
                break;
            case 3:
                c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 18));
                c.Screen.Text(13, TextFrame.OnPicture);
                BackToTheMap(c);
                break;
            // Besides passing time toward hour 18 like outcome 3, this outcome removes party items
            // and changes attributes 0 and 1 by random amounts.
            case 4:
                c.Screen.Text(14, TextFrame.OnPicture);
                c.LoseItems(-2);
                c.AddAttribute(-2, 0, c.Random(10) + 1);
                c.AddAttribute(-2, 1, c.Random(5) + 1);
                c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 18));
                BackToTheMap(c);
                break;
        }
    }

    /// <summary>
    /// Each path in this card that leaves for the map goes through here.
    /// </summary>
    private static void BackToTheMap(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = OverlandMap;
    }
}
