/*
 * Runs an escort through hostile crowds. The party must disperse one, two or three crowds,
 * depending on SidePercent(1), before EachRound moves it to the fortress card. Each successful
 * option calls a shared callback that increments the crowdsPassed counter captured by the menu
 * closures and re-enables the speech option. Lost fights and running away end the escort, with
 * Next set to 9 by day or 10 at night. Chosen[0] is shared: Run sets the speaker there, and
 * PotionHint overwrites it.
 */
using Jalleren.Cards;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;
using System;
using System.Numerics;

namespace Jalleren.Cards.Scripts;

public sealed class EscortingTheRebelLeaders : Card
{
    private const int AtTheFortress = 182;

    public override int Number => 84;

    public override int Run(CardContext c)
    {
        int crowdsPassed = 0;
        Show(c, 0);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4);
        c.PartyMaxAttribute(5);
        // The member best at attribute 5 becomes Chosen[0], the speaker.
        c.Variables.Chosen[0] = c.BestMember;
        c.SetCardItems([95, 101, 98, 102]);
        c.SetCardSaints([35, 12, 61, 54]);
        // The item and saint lists are fixed; whether they are usable decides the state of options
        // 2 and 1.
        menu[2] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();
        // Text 1 appears once on a blank page, before the first round, when two or more crowds are
        // due.
        if (c.SidePercent(1) >= 50) c.Screen.Text(1, TextFrame.BlankPage);
        menu.EachRound = () =>
        {
            // Crowds needed: 3 when SidePercent(1) is 200 or more, 2 from 50, otherwise 1. The
            // last crowd uses SleepOption's block, and earlier ones use 0, or 2 for the second of
            // three. E.g. at 120: block 0, then SleepOption after one crowd, then the fortress
            // after two.
            if (c.SidePercent(1) >= 200)
            {
                if (crowdsPassed == 3) { c.Next = AtTheFortress; return; }
                menu.Block = crowdsPassed == 2 ? SleepOption(c) : crowdsPassed == 1 ? 2 : 0;
            }
            else if (c.SidePercent(1) >= 50)
            {
                if (crowdsPassed == 2) { c.Next = AtTheFortress; return; }
                menu.Block = crowdsPassed == 1 ? SleepOption(c) : 0;
            }
            else
            {
                if (crowdsPassed == 1) { c.Next = AtTheFortress; return; }
                menu.Block = SleepOption(c);
            }
        };
        // Options 0–3 count a crowd on success through their callbacks; option 4 is flight, and
        // options 5–9 pass no time.
        return menu.Run(
            new(c2 => MakeASpeech(c, menu, c2, () => { crowdsPassed++; menu[0] = OptionState.Enabled; }), () => SpeechChance(c)),
            new(c2 => Pray(c, () => { crowdsPassed++; menu[0] = OptionState.Enabled; }), OptionHint.Saying("Select a person and a saint.", -2), () => SaintHint(c)),
            new(c2 => ThrowAPotion(c, c2, () => { crowdsPassed++; menu[0] = OptionState.Enabled; }), OptionHint.Saying("Select a person and a potion.", -2), () => PotionHint(c)),
            new(_ => Fight(c, () => { crowdsPassed++; menu[0] = OptionState.Enabled; }), OptionHint.Saying("Enter Combat", -2)),
            new(_ => RunAway(c), OptionHint.Saying("Coward!", -2)),
            new(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)),
            new(_ => c.PassHours(0), OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// Block 3 when HereQuery(24) is zero, otherwise 4.
    /// </summary>
    private static int SleepOption(CardContext c) => c.HereQuery(24) == 0 ? 3 : 4;

    private static OptionHint SpeechChance(CardContext c)
    {
        var m = c.Variables.Chosen[0];
        // Attribute 5, standing, side percent and skill 10 divided by 5; e.g. (40 + 20 + 100 + 40)
        // / 5 = 40, clamped to 0–99.
        int chance = Math.Clamp(
            (c.Attribute(m, 5) + c.HereQuery(0) + c.SidePercent(1) + c.Skill(m, 10)) / 5,
            0,
            99);
        return new(chance, "", m);
    }

    private static void MakeASpeech(CardContext c, CardMenu menu, int chance, Action dispersed)
    {
        var m = c.Variables.Chosen[0];
        if (c.Succeeds(chance))
        {
            // Success raises standing and counts a crowd.
            c.AdjustReputation(c.Here, 15, 25);
            c.PracticeSkill(m, 10, 1, 10, -1);
            c.PassHours(1);
            c.Screen.Text(5);
            dispersed();
        }
        else
        {
            c.AdjustReputation(c.Here, -5, -5);
            // Failure lowers standing and leaves speech Shown until another option disperses a
            // crowd.
            menu[0] = OptionState.Shown;
            c.PracticeSkill(m, 10, 0, 10, -1);
            c.PassHours(1);
            c.Screen.Text(6);
        }
    }

    private static OptionHint SaintHint(CardContext c)
    {
        // Copies the saint hint with its member replaced by the menu's member.
        return c.SaintPopupHint() with { Member = c.MenuMember };
    }

    private static void Pray(CardContext c, Action dispersed)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (r == -1) return;
        c.Variables.Chosen[1] = c.MenuMember;
        if (r == 1)
        {
            // Saint slot 0 gives text 8, and slots 1–3 pick text 7 or 9 at random. Any other slot
            // shows no text and passes no time but still counts the crowd.
            switch (c.MenuSlot)
            {
                case 0: c.Screen.Text(8); c.PassHours(1); break;
                case 1:
                case 2:
                case 3:
                    c.Screen.Text(c.Random(2) != 0 ? 7 : 9);
                    c.PassHours(1); break;
            }
            dispersed();
        }
        else
        {
            // Failure costs no time and leaves the crowd in place.
            c.Screen.Text(10);
        }
    }

    private static OptionHint PotionHint(CardContext c)
    {
        // Writing Chosen[0] here also changes the member that SpeechChance and MakeASpeech use.
        c.Variables.Chosen[0] = c.MenuMember;
        short bonus = c.MenuSlot switch
        {
            0 => 12,
            1 => (short)(c.IsDaylight ? 5 : 20),
            2 => 14,
            _ => 25,
        };
        // 100 plus a per-slot bonus, so the value exceeds 100: e.g. slot 1 gives 120 at night and
        // 105 by day.
        return new(100 + bonus, "", c.MenuMember);
    }

    private static void ThrowAPotion(CardContext c, int chance, Action dispersed)
    {
        int roll = c.Random(100);
        c.Variables.Chosen[1] = c.MenuMember;
        if (roll <= chance)
        {
            c.Screen.Text(11);
            c.PassHours(1);
            dispersed();
            return;
        }

        // A failed throw of item 102, the fourth item set in Run, starts a fight, which can still
        // count the crowd; other failures show text 18 and pass no time.
        if (c.CardItems[c.MenuSlot] == 102)
        {
            c.Screen.Text(12);
            Fight(c, dispersed);
            return;
        }

        c.Screen.Text(18);
    }

    private static void Fight(CardContext c, Action dispersed)
    {
        int size = c.Random(4) + 3;
        int r = c.Random(5) + 3;
        // size and r vary per battle and fill positions 5 and 2 of the parameter array.
        int outcome = c.RunBattle(37, c.Here + 112, [12, 2, r, 0, 2, size, -1, 0, 0]);
        // Outcome 0 counts the crowd and leaves Next unchanged. Outcomes 1 and 2 call RejoinAway;
        // 3 costs two hours and items; 4 costs items and an injury. Any other value returns
        // without changes.
        switch (outcome)
        {
            default:
                return;
            case 0:
                c.AdjustReputation(c.Here, 3, 5);
                c.Screen.Text(13);
                c.PassHours(1);
                dispersed();
                return;
            case 1:
            case 2:
                c.RejoinAway();
                c.PassHours(1);
                c.ConflictOutcome(1, 1, -1);
                c.Screen.Text(14);
                break;
            case 3:
                c.PassHours(2);
                c.ConflictOutcome(1, 1, -1);
                c.LoseItems(-2);
                c.Screen.Text(15);
                break;
            case 4:
                c.PassHours(1);
                c.ConflictOutcome(1, 1, -1);
                c.LoseItems(-2);
                c.Injure(-2, 1, 1, 20);
                c.Screen.Text(16);
                break;
        }

        // Outcomes 1–4 end the escort: card 9 by day, 10 at night.
        c.Next = c.IsDaylight ? 9 : 10;
    }

    private static void RunAway(CardContext c)
    {
        c.Screen.Text(17);
        c.PassHours(1);
        // Flight records an event at this place, shares the conflict outcome of a lost fight and
        // ends the escort in the same way.
        c.Events.Create(-2, c.Here, 90, 28, 36, 0, 0, 1440, 0, 2);
        c.ConflictOutcome(1, 1, -1);
        c.Next = c.IsDaylight ? 9 : 10;
    }
}
