/*
 * Card 281 is a meeting with a Hussite band near the nearest city, and the city's flags decide
 * which text block opens. The party can claim friendship, pray to one of four saints, fight, run,
 * or throw a potion and run. Friendship and prayer outcomes raise reputation at the stored
 * location, while FightTheHussites lowers it. Several failure paths fall through into
 * FightTheHussites, so reputation can move both ways on one visit. Every path except a -1 prayer
 * result ends by leaving for the map or setting card 12.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

public sealed class HussiteBand : Card
{
    private const int HussitesPicture = 140;

    public override int Number => 281;

    public override int Run(CardContext c)
    {
        Show(c, HussitesPicture);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);
        c.Variables.Chosen[0] = c.Leader;

        // The location index is stored in Variables.Location because every reputation change below
        // reads it from there.
        int location = c.NearestCity(c.State.MapPosition.X, c.State.MapPosition.Y);
        c.Variables.Location = location;
        Location city = c.State.Locations[location];
        // If bit 128 is already set, the city has been seen before, so Block 0 is used and bit 1
        // is added. Otherwise 129 sets both bits 128 and 1, selects Block 1, and starts event 94
        // unless it is already running.
        if ((city.Flags & 128) != 0)
        {
            city.Flags |= 1;
            menu.Block = 0;
        }
        else
        {
            menu.Block = 1;
            city.Flags |= 129;
            if (!c.Events.Started(94))
                c.EventHere(94, 4200);
        }

        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(78, 129, 54, 61);
        menu[4] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();
        menu.Popup = () => OptionHint.Say("Success is assured.", c.MenuMember);

        return menu.Run(
            new(p => ClaimFriendship(c, p), () => OptionHint.ChanceOf(
                c.Attribute(-1, 5) + c.LocationQuery(c.Variables.Location, 0) + c.Skill(-1, 10) / 2, c.Leader)),
            new(_ => PrayToABohemianSaint(c), () => OptionHint.Say("Select a person and a saint."),
                c.SaintPopupChanceHint),
            new(_ => FightTheHussites(c), () => OptionHint.Say("Enter Combat")),
            new(p => RunForIt(c, p), () => OptionHint.ChanceOf(
                c.PartyGet(5) != 0 ? 100 : c.PartyAverageEffectiveAgility(), c.Leader)),
            new(p => ThrowAPotionAndRun(c, p), () => OptionHint.Say("Select a person and a potion.")),
            new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }));
    }

    //Claim friendship with the Hussites
    private static void ClaimFriendship(CardContext c, int chance)
    {
        // Failure still practises skill 10, with 0 in place of the 1 used on success, and then
        // forces a fight.
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(2, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 10, 1, 10, 0);
            c.AdjustReputation(c.Variables.Location, 5, 10);
            c.LeaveForTheMap();
        }
        else
        {
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            FightTheHussites(c);
        }
    }

    private static void PrayToABohemianSaint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (success == -1)
            return;

        if (success == 1)
        {
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    c.Screen.Text(4, TextFrame.OnPicture);
                    c.LeaveForTheMap();
                    break;
                case 2:
                case 3:
                    ShowPicture(c, 287);
                    c.Screen.Text(11, TextFrame.OnPicture);
                    c.LeaveForTheMap();
                    break;
            }
            // This runs after LeaveForTheMap in both success branches, so reputation still rises.
            c.AdjustReputation(c.Variables.Location, 5, 10);
        }
        else
        {
            // On failure, slots 0 and 1 still raise reputation and go to card 12. Slots 2 and 3
            // start a fight instead.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    c.Screen.Text(4, TextFrame.OnPicture);
                    c.Next = 12;
                    c.AdjustReputation(c.Variables.Location, 5, 10);
                    break;
                case 2:
                case 3:
                    ShowPicture(c, 287);
                    c.Screen.Text(11, TextFrame.OnPicture);
                    FightTheHussites(c);
                    break;
            }
        }
    }

    private static void RunForIt(CardContext c, int chance)
    {
        // Any chance of exactly 100 skips the roll. That includes an average agility of 100, not
        // only the PartyGet(5) case.
        if (chance == 100)
        {
            ShowPicture(c, 286);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PassHours(3);
            c.LeaveForTheMap();
        }
        else if (c.Random(100) <= chance)
        {
            ShowPicture(c, 145);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.PassHours(3);
            c.LeaveForTheMap();
        }
        else
        {
            ShowPicture(c, HussitesPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            FightTheHussites(c);
        }
    }

    private static void ThrowAPotionAndRun(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 189);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.LeaveForTheMap();
        }
        else
        {
            // A failed throw falls back to the same three outcomes as RunForIt, re-rolling against
            // average agility.
            c.Screen.Text(13, TextFrame.OnPicture);
            if (c.PartyGet(5) != 0)
            {
                ShowPicture(c, 189);
                c.Screen.Text(5, TextFrame.OnPicture);
                c.PassHours(3);
                c.LeaveForTheMap();
            }
            else if (c.Random(100) <= c.PartyAverageEffectiveAgility())
            {
                ShowPicture(c, 145);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(3);
                c.LeaveForTheMap();
            }
            else
            {
                c.Screen.Text(7, TextFrame.OnPicture);
                FightTheHussites(c);
            }
        }
    }

    private static void FightTheHussites(CardContext c)
    {
        int lore = c.PartyLoreLevel();
        // With lore 7 there are c.Random(4) + 2 + 1 opponents, powerful is c.Random(2) + 1 + 1,
        // and the argument lore % 3 + 1 is 2.
        int opponents = c.Random(4) + lore / 3 + 1;
        int powerful = c.Random(2) + lore / 4 + 1;
        var result = (Core.Battles.BattleResult)c.RunBattle(47, -1, 5, powerful, opponents, 5, lore % 3 + 1, 1, -1, 0, 0);

        switch (result)
        {
            case Core.Battles.BattleResult.Won:
                c.PassHours(1);
                ShowPicture(c, 286);
                c.Screen.Text(9, TextFrame.OnPicture);
                c.LeaveForTheMap();
                break;
            case Core.Battles.BattleResult.Fled:
            case Core.Battles.BattleResult.AllDown:
                c.OneOfTheAwayLeaves();
                ShowPicture(c, 145);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;
            case Core.Battles.BattleResult.LeftBeforeFight:
            default:
                c.RejoinAway();
                ShowPicture(c, 177);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(c.HoursUntil(5));
                c.LeaveForTheMap();
                break;
        }
        // This runs after every battle outcome, so each fight lowers reputation, including one
        // entered from a failed friendship claim or prayer.
        c.AdjustReputation(c.Variables.Location, -5, -10);
    }
}
