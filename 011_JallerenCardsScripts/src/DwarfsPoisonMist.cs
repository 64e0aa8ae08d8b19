/*
 * Runs card 253, a cliff chamber full of poison mist that card 252 leads to. The party can climb
 * down, edge along the cliff, search for another exit, or pray with one of four saints. Event 84
 * at this place makes the mist harmless, so the climb and the search end without poison; a
 * successful prayer at MenuSlot 2 or 3 sets that event. menu.Block tracks the search: 12 after a
 * first failed search, which turns the next search into a check against the highest attribute 3,
 * and 11 after any prayer that keeps the party here.
 */
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 253: DwarfsPoisonMist.</summary>
public sealed class DwarfsPoisonMist : Card
{
    private const int MistPicture = 333;
    // Poisonous gas
    private const int GassedPicture = 16;
    // Cliff edge
    private const int CliffPicture = 331;
    // Small trap door in the cliff
    private const int TrapDoorPicture = 203;
    // event that makes the mist harmless
    private const int MistHarmless = 84;

    public override int Number => 253;

    public override int Run(CardContext c)
    {
        this.Show(c, MistPicture);
        c.Next = this.Number;

        var menu = Menu(c, 0, true);
        // Only options 0, 1, 2 and 4 have actions; entries 3 and 5 to 9 are empty.
        menu.Set(OptionState.Enabled, 0, 1, 2, 4);
        c.SetCardSaints(114, 80, 18, 63);
        menu[4] = c.SaintsUsable();
        menu.Popup = () => c.SaintPopupChanceHint();
        return menu.Run(new[]
        {
            new MenuLine(_ => ClimbDown(c), Unknown, null),
            new MenuLine(_ => EdgeAlongTheCliff(c), Unknown, null),
            new MenuLine(_ => SearchForAnotherExit(c, menu), Unknown, null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => PrayForSalvation(c, menu), () => OptionHint.Say("Select a person and a saint."), null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { }, null, null),
            new MenuLine(_ => { }, null, null),
        });
    }

    /// <summary>"You can always encounter the unknown".</summary>
    private static OptionHint Unknown() => OptionHint.Say("You can always encounter the unknown");

    /// <summary>The gas overcomes everyone.</summary>
    private static void PoisonEverybody(CardContext c)
    {
        // Applies to target -2: attribute 0 drops by 30 and its maximum by 1, attribute 3 and its
        // maximum drop by 1, and attribute 1 drops by Random(4) + 5.
        c.AddAttribute(-2, 0, -30);
        c.AddAttributeMaximum(-2, 0, -1);
        c.AddAttribute(-2, 3, -1);
        c.AddAttributeMaximum(-2, 3, -1);
        c.AddAttribute(-2, 1, -(c.Random(4) + 5));
    }

    private static void ClimbDown(CardContext c)
    {
        // With event 84 started, the descent costs one hour. Without it, everyone is poisoned and
        // the party waits the hours HoursUntil(18) returns. Both paths leave for the map.
        if (c.Events.Started(MistHarmless)) { ShowPicture(c, 286); c.Screen.Text(9, TextFrame.OnPicture); c.PassHours(1); }
        else
        { ShowPicture(c, GassedPicture); c.Screen.Text(1, TextFrame.OnPicture); PoisonEverybody(c); c.PassHours(c.HoursUntil(18)); }
        c.LeaveForTheMap();
    }

    private static void EdgeAlongTheCliff(CardContext c)
    {
        ShowPicture(c, CliffPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PassHours(1);
        // Each living member is hurt when a roll out of 100 exceeds effective agility plus half of
        // attribute 1. For example, agility 40 and attribute 1 of 30 give 55, so a roll of 60
        // costs Random(4) + 5 of attribute 1.
        for (int p = 0; p < 5; p++)
            if (c.Status(p) is var status and not 0 && c.Random(100) > c.EffectiveAgility(p) + c.Attribute(p, 1) / 2)
                c.AddAttribute(p, 1, -(c.Random(4) + 5));
        ShowPicture(c, CliffPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        c.PassHours(c.HoursUntil(18));
        c.LeaveForTheMap();
    }

    private static void SearchForAnotherExit(CardContext c, CardMenu menu)
    {
        // A harmless mist makes the search succeed at once and finishes the quest.
        if (c.Events.Started(MistHarmless))
        {
            c.FinishQuest10(c.Here);
            ShowPicture(c, TrapDoorPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PassHours(2);
            c.LeaveForTheMap();
            return;
        }
        // Block 12 marks an earlier failed search. The second attempt succeeds when a roll out of
        // 100 is below the party's highest attribute 3, and otherwise poisons everyone and leaves.
        if (menu.Block == 12)
        {
            if (c.Random(100) < c.PartyMaxAttribute(3))
            {
                c.NameToSlot(0, c.EventDetail(c.Events.Find(8, -1, c.Here, -1, 10)), 0);
                c.FinishQuest10(c.Here);
                ShowPicture(c, TrapDoorPicture);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(2);
                c.LeaveForTheMap();
                return;
            }
            ShowPicture(c, GassedPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            PoisonEverybody(c);
            c.PassHours(c.HoursUntil(18));
            c.LeaveForTheMap();
            return;
        }
        // On the first attempt, only attribute 0 drops, by Random(5) + 10, and the party stays
        // here with Block set to 12.
        ShowPicture(c, GassedPicture);
        c.Screen.Text(5, TextFrame.OnPicture);
        c.AddAttribute(-2, 0, -(c.Random(5) + 10));
        menu.Block = 12;
        c.Next = 253;
    }

    private static void PrayForSalvation(CardContext c, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // An outcome of -1 returns without changing Block or c.Next.
        if (outcome == -1) return;
        if (outcome == 1)
        {
            // On success, MenuSlot 0 or 1 lets the party slip out through the mist. MenuSlot 2 or
            // 3 sets event 84 with 8 and keeps the party here, so the next climb or search is
            // safe.
            switch (c.MenuSlot)
            {
                case 0: case 1:
                    c.PassHours(1);
                    ShowPicture(c, MistPicture);
                    c.Screen.Text(10, TextFrame.OnPicture);
                    c.LeaveForTheMap();
                    return;
                case 2: case 3:
                    c.EventHere(MistHarmless, 8);
                    ShowPicture(c, 289);
                    c.Screen.Text(8, TextFrame.OnPicture);
                    menu.Block = 11;
                    c.Next = 253;
                    return;
                default:
                    return;
            }
        }
        // A failed prayer shows the gas but deals no damage.
        ShowPicture(c, GassedPicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        // Setting Block to 11 clears a Block of 12, so the next search goes back to the
        // first-attempt path.
        menu.Block = 11;
        c.Next = 253;
    }
}
