/*
 * Card 283 is a tidal flood. The party can seek high ground, build a raft if it carries item 59,
 * pray, or move to the saint lists on cards 284 and 285. The climb and raft outcomes each cost 23
 * hours plus c.Random(3) and return to the map. A failure there keeps only part of the items,
 * based on the chosen member's attribute 2. A failed prayer re-runs this card with Block 5.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class TidalFloodInTheMarshes : Card
{
    public override int Number => 283;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);
        // The return value of PartyMaxSkill(18) is discarded here. Chosen[0] takes BestMember, and
        // that member's attribute 2 later sets how many items are kept on a failed climb or raft.
        c.PartyMaxSkill(18);
        c.Variables.Chosen[0] = c.BestMember;

        // Without item 59, the raft option is shown but cannot be chosen.
        if (c.CountItems(-2, 59) == 0)
            menu[1] = OptionState.Shown;

        c.SetCardSaints(44, 50, 51, 103);
        menu[2] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();

        return menu.Run(
            new(p => SeekHighGround(c, p), () => OptionHint.ChanceOf(Math.Clamp(c.PartyAverageEffectiveAgility()
                + c.PartyMaxAttribute(3), 1, 99))),
            new(p => BuildARaft(c, p), () => OptionHint.ChanceOf(Math.Clamp(c.PartyMaxSkill(18) * 2
                + c.PartyMaxSkill(14) / 3, 1, 99))),
            new(_ => Pray(c, menu), () => OptionHint.Say("Select a person and a saint.")),
            new(_ => c.Next = 284, () => OptionHint.Say("No risk.")),
            new(_ => c.Next = 285, () => OptionHint.Say("No risk.")),
            new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }));
    }

    private static void SeekHighGround(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
            c.Screen.Text(2, TextFrame.BlankPage);
        else
        {
            // With attribute 2 at 40, the value passed is 50, clamped to 1–95. A failed raft uses
            // +20 instead, which would give 60.
            c.KeepItems(-2, Math.Clamp(c.Attribute(c.Variables.Chosen[0], 2) + 10, 1, 95));
            c.Screen.Text(1, TextFrame.BlankPage);
        }
        c.PassHours(c.Random(3) + 23);
        c.LeaveForTheMap();
    }

    private static void BuildARaft(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(4, TextFrame.BlankPage);
            c.PracticeSkill(-2, 18, 1, 10, 0);
            // Skill 14 practice passes -1 as its last argument, where skill 18 passes 0.
            c.PracticeSkill(-2, 14, 1, 5, -1);
        }
        else
        {
            c.KeepItems(-2, Math.Clamp(c.Attribute(c.Variables.Chosen[0], 2) + 20, 1, 95));
            c.Screen.Text(3, TextFrame.BlankPage);
            c.PracticeSkill(-2, 18, 0, 10, 0);
            c.PracticeSkill(-2, 14, 0, 5, -1);
        }
        c.PassHours(c.Random(3) + 23);
        c.LeaveForTheMap();
    }

    private static void Pray(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (success == -1)
            return;
        if (success == 1)
        {
            c.Screen.Text(6, TextFrame.BlankPage);
            c.LeaveForTheMap();
        }
        else
        {
            // Block 5 with Next 283 re-runs this card to show the failed-prayer text.
            menu.Block = 5;
            c.Next = 283;
        }
    }
}
