/*
 * Runs the chase by the city guard. Run shows the card, reads the party's standing at the current
 * place and offers six options. Four options compute a percentage for the menu hint, and the
 * matching action rolls against that percentage. Keep running and hide call Fight when the roll is
 * below the chance, ambush always calls it, and option 1 goes straight to it. Fight is the shared
 * ending: it applies the reputation loss, records event 17 and picks the next card. Each chance
 * function also writes the member to show into Variables.Chosen[0].
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>Card #122: Chased by the city guard - outrun, ambush, hide from, distract or fight the pursuers, or give up.</summary>
public sealed class ChasedByTheCityGuard : Card
{
    public const int CardNumber = 122;
    private const int CaughtPicture = 10;
    /// <summary>
    /// Surrender and both capture results of Fight use this picture, with text 4, three hours and
    /// card 13.
    /// </summary>
    private const int DungeonPicture = 13;

    public override int Number => CardNumber;

    /// <summary>
    /// Item numbers for the potion option, indexed by menu slot. PotionChance, ThrowAPotion and the
    /// NameToSlot lookup all rely on this order for slots 0 to 3.
    /// </summary>
    private static readonly int[] Potions = new[] { 96, 101, 97, 104 };

    public override int Run(CardContext c)
    {
        Show(c, 46);
        c.Next = CardNumber;
        // Read once and passed into every Fight call, so Fight's event 17 length depends on the
        // standing as it was when the card opened.
        var standing = c.Reputation(c.Here);
        c.SetCardSaints();
        c.SetCardItems(Potions);
        var menu = Menu(c, 0);
        // Options 0 to 3 and 5 are always enabled. Option 4 depends on whether any listed potion
        // is usable.
        menu.Enable(0, 1, 2, 3, 5);
        menu[4] = c.ItemsUsable();
        // The six lines match menu options 0 to 5 in order. Lines with a chance function pass the
        // computed percentage into their action.
        return menu.Run(
            new MenuLine(chance => KeepRunning(c, standing, chance), () => RunningChance(c)),
            new MenuLine(() => Fight(c, standing), OptionHint.Saying("Enter Combat")),
            new MenuLine(chance => LayAnAmbush(c, standing, chance), () => AmbushChance(c)),
            new MenuLine(chance => Hide(c, standing, chance), () => HidingChance(c)),
            new MenuLine(chance => ThrowAPotion(c, chance),
                OptionHint.Saying("Select a person and a potion."),
                () => PotionChance(c, c.MenuMember, c.MenuSlot)),
            new MenuLine(() => Surrender(c), OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// Card used after slipping away: 9 by day, 10 by night.
    /// </summary>
    private static int Street(CardContext c) => c.IsDaylight ? 9 : 10;

    private static OptionHint RunningChance(CardContext c)
    {
        // Three times PartyMinEffectiveAgility, with no clamp; for example, 20 gives 60, and any
        // value over 33 shows more than 100.
        var chance = c.PartyMinEffectiveAgility() * 3;
        c.Variables.Chosen[0] = (byte)c.BestMember;
        return OptionHint.ChanceOf(chance);
    }

    private static void KeepRunning(CardContext c, int standing, int chance)
    {
        // With chance 60, a roll of 75 takes this branch to the street, while a roll of 30 leads
        // on to the picture 47 text and a fight.
        if (c.Random(100) >= chance)
        {
            c.PassHours(c.Random(4));
            ShowPicture(c, 347);
            c.Screen.Text(15, TextFrame.OnPicture);
            c.PracticeSkill(-2, 16, 1, 5, 0);
            c.Next = Street(c);
            return;
        }

        ShowPicture(c, 47);
        c.Screen.Text(14, TextFrame.OnPicture);
        c.PassHours(1);
        // Falls through to combat, using the standing captured in Run.
        Fight(c, standing);
    }

    private static OptionHint AmbushChance(CardContext c)
    {
        var leader = c.Leader;
        // Sum of the leader's skills 15 and 16, clamped to 0 to 100 for the hint; for example, 45
        // and 70 show as 100.
        var chance = c.Skill(leader, 16) + c.Skill(leader, 15);
        c.Variables.Chosen[0] = leader;
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 100), leader);
    }

    private static void LayAnAmbush(CardContext c, int standing, int chance)
    {
        var leader = c.Leader;
        // Both branches end in Fight. The roll only picks the message and whether the practice
        // calls pass 1 or 0 as their third argument.
        if (c.Random(100) >= chance)
        {
            c.PracticeSkill(leader, 15, 1, 7, 0);
            c.PracticeSkill(leader, 16, 1, 7, 0);
            c.Screen.Text(12, TextFrame.OnPicture);
        }
        else
        {
            c.PracticeSkill(leader, 15, 0, 7, 0);
            c.PracticeSkill(leader, 16, 0, 7, 0);
            // Marks the leader for the caught text that follows.
            c.Variables.Chosen[0] = leader;
            ShowPicture(c, CaughtPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
        }

        Fight(c, standing);
    }

    private static OptionHint HidingChance(CardContext c)
    {
        // Starting at 99 means any member below 99 replaces it; if every member has 99 or more,
        // Chosen[0] keeps its earlier value.
        var lowest = 99;
        for (var member = 0; member < c.PartySize; member++)
        {
            var skill = c.Skill(member, 15);
            // Strict less-than keeps the first member on a tie.
            if (skill < lowest)
            {
                c.Variables.Chosen[0] = member;
                lowest = skill;
            }
        }

        if (!c.IsDaylight)
        {
            lowest += 20;
        }

        // Adds three times location query 2; for example, lowest skill 10 at night (30) with a
        // query of 15 gives 75.
        return OptionHint.ChanceOf(Math.Clamp(c.LocationQuery(c.Here, 2) * 3 + lowest, 0, 100));
    }

    private static void Hide(CardContext c, int standing, int chance)
    {
        // A roll at or above the chance waits out the day or night and leaves; a lower roll means
        // capture and a fight.
        if (c.Random(100) >= chance)
        {
            ShowPicture(c, 55);
            c.PracticeSkill(-2, 15, 1, 10, 0);
            if (c.IsDaylight)
            {
                // Street is called after the wait, so it sees the time of day the wait leaves
                // behind.
                c.WaitUntilHour(19);
                c.Screen.Text(9, TextFrame.OnPicture);
            }
            else
            {
                c.WaitUntilHour(5);
                c.Screen.Text(10, TextFrame.OnPicture);
            }

            c.Next = Street(c);
            return;
        }

        c.Variables.Chosen[0] = c.Leader;
        ShowPicture(c, CaughtPicture);
        c.Screen.Text(11, TextFrame.OnPicture);
        c.PracticeSkill(-2, 15, 0, 10, 0);
        Fight(c, standing);
    }

    private static OptionHint PotionChance(CardContext c, int member, int slot)
    {
        var citySize = c.LocationQuery(c.Here, 2);
        if (slot == 3)
        {
            // Slot 3 adds five per point that citySize falls below 12; for example, agility 40 and
            // citySize 8 give 60. This path skips the event 18 penalty and the Chosen[0] write.
            return OptionHint.ChanceOf(Math.Clamp(c.EffectiveAgility(member) + (12 - citySize) * 5, 0, 100), member);
        }

        // Slot 1 gives 8, slot 0 gives 2, and every other slot gives 5.
        var strength = slot switch
        {
            1 => 8,
            0 => 2,
            _ => 5
        };

        // For example, slot 1 with citySize 4 gives (8 - 4) * 5 = 20. An active event 18 then
        // takes off 20, the thrower's agility is added, and the total is clamped.
        var chance = (strength - citySize) * 5;
        if (c.EventAtHere(18))
        {
            chance -= 20;
        }

        chance += c.EffectiveAgility(member);
        c.Variables.Chosen[0] = member;
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 100), member);
    }

    private static void ThrowAPotion(CardContext c, int chance)
    {
        // The potion is removed before the roll, so it is spent whatever the outcome.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) >= chance)
        {
            c.AdjustReputation(c.Here, 0, -3);
            // Slots 0 and 1 share picture 189 and text 5. A slot outside 0 to 3 shows nothing but
            // still passes an hour and leaves.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    ShowPicture(c, 189);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    break;
                case 2:
                    ShowPicture(c, 19);
                    c.Screen.Text(6, TextFrame.OnPicture);
                    break;
                case 3:
                    ShowPicture(c, 20);
                    c.Screen.Text(7, TextFrame.OnPicture);
                    break;
            }

            c.PassHours(1);
            c.Next = Street(c);
            return;
        }

        if (c.MenuSlot >= 0 && c.MenuSlot < 4)
        {
            // Puts the thrown potion's item number into slot 0 before text 8 is shown.
            c.NameToSlot(0, Potions[c.MenuSlot]);
        }

        c.Screen.Text(8, TextFrame.OnPicture);
        // Stays on this card, so the party faces the guards again.
        c.Next = CardNumber;
    }

    private static void Surrender(CardContext c)
    {
        ShowPicture(c, DungeonPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        c.PassHours(3);
        c.Next = 13;
    }

    private static void Fight(CardContext c, int standing)
    {
        // Enemy stats are randomized for each fight: fighting goes in array position 2 and agility
        // in position 5.
        var agility = c.Random(4) + 3;
        var fighting = c.Random(5) + 3;
        var result = c.RunBattle(
            26,
            c.State.PreviousCard + c.Here,
            new[] { 3, 2, fighting, 0, 2, agility, -1, 0, 0 });
        // Applied before the result is known, so every fight costs reputation here.
        c.AdjustReputation(c.Here, -1, -5);
        var duration = 2000 / c.LocationQuery(c.Here, 2);
        // Results 0 and 1 renew event 18 with that duration, 2 does not, and 3 and 4 are capture.
        // Any other value leaves c.Next unchanged.
        switch (result)
        {
            case 0:
                ShowPicture(c, 3);
                c.Screen.Text(1, TextFrame.OnPicture);
                c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, duration, 0, 0);
                c.PassHours(0);
                c.Next = Street(c);
                break;
            case 1:
                c.ReportAway();
                c.Screen.Text(2, TextFrame.OnPicture);
                c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, duration, 0, 0);
                c.PassHours(1);
                c.Next = Street(c);
                break;
            case 2:
                c.ReportAway();
                c.Screen.Text(3, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = Street(c);
                break;
            case 3:
            case 4:
                ShowPicture(c, DungeonPicture);
                c.Screen.Text(4, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = 13;
                break;
        }

        // Runs for every result: event 17 gets 240 when the standing at card start was -75 or
        // lower, and 120 otherwise.
        c.EventHere(17, standing <= -75 ? 240 : 120);
    }
}
