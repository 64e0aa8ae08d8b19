/*
 * Runs card 94, the guild at night: a menu of knocking, watching and breaking in, gated by the
 * same politics quest facts as the day card, with bit 128 (Guild) marking this guild. Knocking and
 * break-ins record facts 3, 5 and 11, which change the options on later visits. Successes pass to
 * card 106, 107 or 108, and failed or finished break-ins go to card 20.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 94 — The Jeweler's Guild by night, knocking at the door.</summary>
public sealed class JewelersGuildAtNight : Card
{
    public override int Number => 94;

    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int Picture = 0;
    private const int Guild = 128; // The jewelers.
    private const int ThisCard = 94;
    private const int GuildByDay = 93;
    private const int CityEntry = 4;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        c.Next = Number; // coming back returns to this card.
        var menu = Menu(c, 0);
        menu.Enable(1, 2, 3, 4, 5, 6, 9);
        // Option 0 starts Shown, not Enabled; fact 3 makes option 1 Shown as well.
        menu[0] = OptionState.Shown;
        if ((Fact(c, 3) & -128) != 0) { menu[0] = menu[1] = OptionState.Shown; }
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            // Outside the quest's city options 1 to 6 are hidden. Otherwise fact 11, set by a
            // noted break-in, turns option 6 to Shown.
            menu[1] = menu[2] = menu[3] = menu[4] = menu[5] = menu[6] = OptionState.Hidden;
        }
        else if ((Fact(c, 11) & -128) != 0) { menu[6] = OptionState.Shown; }

        // The hint lambdas capture this local, and KnockToBuy lowers it through ref.
        int standing = c.Reputation(c.Here);
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(0, 89, 97, Guild);

        return menu.Run(
            new MenuLine(chance => KnockToBuy(c, ref standing, chance), () => KnockChance(c, standing)),
            new MenuLine(chance => KnockForTheMaster(c, chance), () => KnockChance(c, standing)),
            new MenuLine(_ => WatchTheHouse(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(_ => WatchTheHouse(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(chance => PickTheLock(c, chance), () => BreakInChance(c)),
            new MenuLine(chance => BreakInAndLeave(c, chance), () => BreakInChance(c)),
            new MenuLine(chance => BreakInAndNoteIt(c, chance), () => BreakInChance(c)),
            new MenuLine(_ => LeaveForTheCity(c), () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => LeaveForTheCity(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => LeaveForTheCity(c), OptionHint.Saying("Success is assured.")));
    }

    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    private static OptionHint KnockChance(CardContext c, int standing)
        => new(Math.Clamp(Math.Max(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) / 2 + standing, 90), 0, 99), "", c.Leader);

    private static void KnockToBuy(CardContext c, ref int standing, int chance)
    {
        // Either outcome records fact 3 and costs one point of standing. Success moves to the day
        // card in daylight and stays on this card at night.
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = c.IsDaylight ? GuildByDay : ThisCard;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
        c.Events.Update(-2, c.Here, FactKind, 3, Guild, PoliticsQuest, EventUpdate.Or);
        standing -= 1;
        c.LocationSet(c.Here, 0, standing);
    }

    private static void KnockForTheMaster(CardContext c, int chance)
    {
        // Success moves to card 106; failure leaves Next on this card, as Run set it.
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 106;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
    }

    private static void WatchTheHouse(CardContext c)
    {
        // Waits toward hour 5. A roll under 8 leads to card 107 after one hour, with GuildCode and
        // both saved cards set first. Otherwise the whole wait until dawn passes.
        int untilDawn = TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5);
        if (c.Random(100) < 8)
        {
            c.Random(untilDawn - 1);
            c.Variables.Numbers[0] = 1;
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PassHours(c.Variables.Numbers[0]);
            c.GuildCode = Guild;
            c.SavedCard = GuildByDay;
            c.State.SavedCard2 = ThisCard;
            c.Next = 107;
        }
        else
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PassHours(untilDawn);
        }
    }

    private static OptionHint BreakInChance(CardContext c)
        => new(Math.Min(c.PartyAverageSkill(15), c.PartyMaxSkill(14)), "", -2);

    private static void PickTheLock(CardContext c, int chance)
    {
        int roll = c.Random(100);
        // Fact 5 is noted before the roll. Success goes to card 108 with SavedCard chosen by
        // daylight; failure goes to card 20.
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, PoliticsQuest, EventUpdate.Or);
        if (roll <= chance)
        {
            c.PracticeSkill(-2, 15, 1, 10);
            c.PassHours(1);
            c.SavedCard = c.IsDaylight ? GuildByDay : ThisCard;
            c.Next = 108;
        }
        else
        {
            FailedToGetIn(c);
            c.PassHours(2);
            c.Next = 20;
        }
    }

    private static void BreakInAndLeave(CardContext c, int chance)
    {
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, PoliticsQuest, EventUpdate.Or);
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(-2, 15, 1, 10);
            c.PartyMaxSkill(14);
            // BestMember is read straight after a PartyMaxSkill(14) call, the same pairing
            // FailedToGetIn uses.
            c.Variables.Chosen[0] = c.BestMember;
        }
        else
        {
            FailedToGetIn(c);
        }
        c.PassHours(2);
        c.Next = 20;
    }

    private static void BreakInAndNoteIt(CardContext c, int chance)
    {
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, PoliticsQuest, EventUpdate.Or);
        if (c.Succeeds(chance))
        {
            // Fact 11 is set only on success, and it shows option 6 on later visits. Success costs
            // four hours, failure two.
            c.Events.Update(-2, c.Here, FactKind, 11, Guild, PoliticsQuest, EventUpdate.Or);
            c.PracticeSkill(-2, 15, 1, 10);
            c.PartyMaxSkill(14);
            c.Variables.Chosen[0] = c.BestMember;
            c.PassHours(4);
        }
        else
        {
            FailedToGetIn(c);
            c.PassHours(2);
        }
        c.Next = 20;
    }

    private static void FailedToGetIn(CardContext c)
    {
        int pickLocks = c.PartyAverageSkill(15);
        // Blames the weaker side. If the best skill 14 is below the average skill 15, BestMember
        // practises 14 with text 7. Otherwise the PartyMinSkill(15) result is used as the member
        // who practises 15, with text 6.
        if (c.PartyMaxSkill(14) < pickLocks)
        {
            c.Variables.Chosen[0] = c.BestMember;
            c.PracticeSkill(c.BestMember, 14, 0, 10);
            c.Screen.Text(7, TextFrame.OnPicture);
        }
        else
        {
            int victim = c.PartyMinSkill(15);
            c.Variables.Chosen[0] = victim;
            c.PracticeSkill(victim, 15, 0, 10);
            c.Screen.Text(6, TextFrame.BlankPage);
        }
    }

    private static void LeaveForTheCity(CardContext c)
    {
        // Options 7 to 9 share this path, which passes no time.
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(0);
        c.Next = CityEntry;
    }
}
