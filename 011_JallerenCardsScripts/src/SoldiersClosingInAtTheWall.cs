/*
 * Runs card 118, where soldiers close in at the wall and the party tries to get in by potion,
 * prayer or fight, or leaves for the wilderness. Climb chances come from ClimbChance, which uses
 * the best climber when anyone carries a rope and the weakest otherwise. A failed potion climb and
 * the direct attack both go through FightTheGuards and then AfterTheFight, which maps the battle
 * result to a text, hours and the next card. AfterTheFight also renews events at the place, among
 * them event 17, which the sally port card checks before accepting a bribe. standing is read once
 * when Run starts and then passed to the actions.
 */
using System;
using System.Linq;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

// Card 118: "Soldiers closing in at the Wall".
public sealed class SoldiersClosingInAtTheWall : Card
{
    private const int RopeItem = 59;
    private const int Stealth = 15;
    private const int Wilderness = 115;

    public override int Number => 118;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable([0, 1, 2, 3, 4]);
        menu.Enable(Enumerable.Range(5, Stealth).ToArray());
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems([101, 104]);
        c.SetCardSaints([54, 61, 89, 97]);
        menu[0] = c.ItemsUsable();
        menu[2] = c.SaintsUsable();
        var knock = OptionState.Enabled;
        // The callback sets option 1 from the captured knock, then either sets Block to 1 or turns
        // knock Hidden. Nothing sets knock back, so once hidden the option stays hidden on this
        // card.
        menu.EachRound = () =>
        {
            menu[1] = knock;
            if (c.Random(100) <= 50) menu.Block = 1;
            else { knock = OptionState.Hidden; menu.Block = 0; }
        };

        return menu.Run([
            new MenuLine(chance => ThrowAPotion(c, standing, chance),
                OptionHint.Saying("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = 47;
            }, OptionHint.Saying("You can always encounter the unknown", -2), () => PotionHint(c)),
            new MenuLine(_ => Pray(c, standing), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(_ => Attack(c, standing), OptionHint.Saying("Enter Combat", -2), c.SaintPopupHint),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = Wilderness;
            }, OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static int Inside(CardContext c) => c.IsDaylight ? 9 : 10;

    private static OptionHint PotionHint(CardContext c)
    {
        if (c.MenuSlot == 0)
        {
            // The value is capped at 9, so the chance falls from 90 at 0 to 36 at 9 and above; a
            // value of 4 gives (15 - 4) * 6 = 66.
            int number = Math.Min(c.LocationQuery(c.Here, 2), 9);
            return new OptionHint(Math.Clamp((15 - number) * 6, 0, 100), "", c.MenuMember);
        }
        c.Variables.Chosen[0] = c.MenuMember;
        return new OptionHint(-1, "You can always encounter the unknown", c.MenuMember);
    }

    private static bool AnyRope(CardContext c)
    {
        bool held = false;
        for (short who = 0; who < c.PartySize; who++)
        {
            // held is overwritten for each member and the loop stops at the first rope found, so
            // it ends true only if someone holds one.
            held = c.CountItems(who, RopeItem) >= 1;
            if (held) break;
        }
        return held;
    }

    private static (int Climb, int Climber) ClimbChance(CardContext c, bool rope)
    {
        // Without a rope, the lowest (Stealth + Agility) / 2 among able members counts, starting
        // from 99. With a rope, the highest (2 * Agility + Stealth) / 2 counts, and that member
        // becomes the reveal; agility 40 and Stealth 30 give 55.
        int climb = 99;
        int best = 0;
        int score = 0;
        int reveal = -2;
        for (short who = 0; who < c.PartySize; who++)
        {
            if (c.Status(who) != CharacterStatus.Able) continue;
            if (!rope)
            {
                reveal = -2;
                score = (c.Skill(who, Stealth) + c.EffectiveAgility(who)) / 2;
                if (score < climb) climb = score;
                score = climb;
            }
            else
            {
                score = (c.EffectiveAgility(who) * 2 + c.Skill(who, Stealth)) / 2;
                if (score > best) { c.Variables.Chosen[0] = who; best = score; }
                reveal = c.Variables.Chosen[0];
                score = best;
            }
        }
        // If no member is able, score stays 0 and reveal stays -2, so the chance is 0.
        return (score, reveal);
    }

    private static void ThrowAPotion(CardContext c, int standing, int popupChance)
    {
        bool rope = AnyRope(c);
        int climb = ClimbChance(c, rope).Climb;
        // A failed roll against the popup chance sets climb to 0, which also picks failure text 2
        // instead of 4 below.
        if (c.Random(100) > popupChance) climb = 0;
        if (c.Random(100) <= climb)
        {
            // The text depends on slot and rope: slot 0 gives 10 with a rope and 3 without; other
            // slots give 12 and 11.
            int escaped = c.MenuSlot == 0 ? (rope ? 10 : 3) : (rope ? 12 : 11);
            c.Screen.Text(escaped, TextFrame.BlankPage);
            c.PassHours(1);
            // With a rope, the Stealth practice goes to the chosen climber, otherwise to -2.
            c.PracticeSkill(rope ? c.Variables.Chosen[0] : -2, Stealth, 7, 10, 0);
            c.Next = Inside(c);
            return;
        }
        c.Screen.Text(climb == 0 ? 2 : 4, TextFrame.BlankPage);
        int resulting = FightTheGuards(c, 30, -1);
        AfterTheFight(c, standing, resulting, true);
    }

    private static int FightTheGuards(CardContext c, int side, int seed)
    {
        // Both sides grow with the party's lore level. Level 7 gives a leader of 7 % 3 + 1 = 2,
        // Random(4) + 3 for ourFolk and Random(2) + 2 for theirFolk.
        int loreLevel = c.PartyLoreLevel();
        int leader = loreLevel % 3 + 1;
        int ourFolk = c.Random(4) + loreLevel / 3 + 1;
        int theirFolk = c.Random(2) + loreLevel / 4 + 1;
        return c.RunBattle(side, seed, [8, theirFolk, ourFolk, 33, leader, 1, -1, 0, 0]);
    }

    private static void AfterTheFight(CardContext c, int standing, int result, bool afterThePotion, int roll = 0, int best = 0)
    {
        c.Events.Renew(-2, c.Here, 0, 19, 1, 99, 0, 24, 0, 0);
        // The place's value must be nonzero here. A value of 8 renews event 18 with 2000 / 8 =
        // 250.
        int renew = 2000 / c.LocationQuery(c.Here, 2);
        switch (result)
        {
            case 0:
                if (afterThePotion)
                {
                    c.Screen.Text(5, TextFrame.BlankPage);
                    c.PassHours(1);
                    c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, renew, 0, 0);
                    c.Next = Wilderness;
                }
                else
                {
                    c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, renew, 0, 0);
                    c.PassHours(1);
                    // After the direct attack, a win brings the party inside only if the roll made
                    // before the battle is at most the weakest climber's score.
                    if (roll <= best)
                    {
                        c.Screen.Text(13, TextFrame.BlankPage);
                        c.PracticeSkill((short)-2, Stealth, 7, 10, 0);
                        c.Next = Inside(c);
                    }
                    else
                    {
                        c.Screen.Text(14, TextFrame.BlankPage);
                        c.Next = Wilderness;
                    }
                }
                break;
            case 1:
                if (afterThePotion)
                {
                    c.ReportAway();
                    c.Screen.Text(6, TextFrame.BlankPage);
                    c.PassHours(1);
                    c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, renew, 0, 0);
                    c.Next = Wilderness;
                }
                else
                {
                    c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, renew, 0, 0);
                    c.PassHours(1);
                    // A result of 1 needs the roll within two thirds of that score: best 45 allows
                    // rolls up to 30.
                    if (best * 2 / 3 >= roll)
                    {
                        c.Screen.Text(15, TextFrame.BlankPage);
                        c.Next = Inside(c);
                    }
                    else
                    {
                        c.Screen.Text(16, TextFrame.BlankPage);
                        c.Next = Wilderness;
                    }
                }
                break;
            case 2:
                if (afterThePotion) c.ReportAway();
                c.Screen.Text(7, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = Wilderness;
                break;
            case 3:
                c.Screen.Text(8, TextFrame.BlankPage);
                c.PassHours(0);
                c.Next = 12;
                break;
            case 4:
                c.Screen.Text(9, TextFrame.BlankPage);
                c.PassHours(3);
                c.Next = 13;
                break;
        }
        // This renewal runs for every result, including values outside 0..4, which leave Next
        // unchanged. Standing of -75 or less doubles the 120 to 240.
        c.Events.Renew(-2, c.Here, 20, 17, 1, 99, 0, standing <= -75 ? 240 : 120, 0, 0);
    }

    private void Pray(CardContext c, int standing)
    {
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // An outcome of -1 returns with no time spent and Next unchanged; an outcome of 0 shows
        // text 18 and stays on this card.
        if (outcome == -1) return;
        if (outcome == 0)
        {
            c.Screen.Text(18, TextFrame.BlankPage);
            c.PassHours(0);
            c.Next = Number;
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
                c.NameToSlot(1, 54, 0);
                c.AdjustReputation(c.Here, 1, 5);
                // The first two saints raise reputation and then roll against ClimbChance for the
                // current rope state. They differ only in the saint name placed.
                var invoked = ClimbChance(c, AnyRope(c));
                int asked = invoked.Climb;
                int climber = invoked.Climber;
                c.PassHours(1);
                int success = 0;
                if (c.Random(100) <= asked)
                {
                    success = 1;
                    c.Screen.Text(20, TextFrame.BlankPage);
                    c.Next = Inside(c);
                }
                else
                {
                    c.Screen.Text(19, TextFrame.BlankPage);
                    c.Next = Wilderness;
                }
                // Practice goes to the climber that ClimbChance revealed, or to -2 when no rope is
                // carried.
                c.PracticeSkill(climber, Stealth, success, 1, 0);
                break;
            case 1:
                c.NameToSlot(1, 61, 0);
                c.AdjustReputation(c.Here, 1, 5);
                var second = ClimbChance(c, AnyRope(c));
                int asked2 = second.Climb;
                int climber2 = second.Climber;
                c.PassHours(1);
                int success2 = 0;
                if (c.Random(100) <= asked2)
                {
                    success2 = 1;
                    c.Screen.Text(20, TextFrame.BlankPage);
                    c.Next = Inside(c);
                }
                else
                {
                    c.Screen.Text(19, TextFrame.BlankPage);
                    c.Next = Wilderness;
                }
                c.PracticeSkill(climber2, Stealth, success2, 1, 0);
                break;
            default:
                // The last two saints send the party out, raising reputation where standing is
                // above -10 and lowering it otherwise.
                int god = c.MenuSlot == 2 ? 89 : 97;
                c.NameToSlot(1, god, 0);
                c.Screen.Text(17, TextFrame.BlankPage);
                if (standing > -10) c.AdjustReputation(c.Here, 3, 9);
                else c.AdjustReputation(c.Here, -3, -9);
                c.PassHours(0);
                c.Next = c.IsDaylight ? 6 : 8;
                break;
        }
    }

    private void Attack(CardContext c, int standing)
    {
        // The weakest able member's (Stealth + Agility) / 2, starting from 99, is the bar that
        // AfterTheFight holds the roll against.
        int asked = 99;
        for (short who = 0; who < c.PartySize; who++)
        {
            if (c.Status(who) != CharacterStatus.Able) continue;
            int score = (c.Skill(who, Stealth) + c.EffectiveAgility(who)) / 2;
            if (score < asked) asked = score;
        }
        // The roll is made before the battle and only compared afterwards.
        int popup = c.Random(100);
        int outcome = FightTheGuards(c, 84, c.Here + 111);
        AfterTheFight(c, standing, outcome, false, popup, asked);
    }
}
