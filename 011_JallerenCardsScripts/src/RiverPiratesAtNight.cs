/*
 * Card 282 is a night attack by river pirates. The party can fight, pray, surrender its goods,
 * slip away on an agility roll, or throw a potion to cover the escape. A success goes through
 * AtDawn, or its potion variant, to card 90 at hour 5. A failed prayer, escape or potion goes
 * through Cornered instead. Cornered hides options 1, 3 and 4 and re-runs this card with a new
 * text block, leaving fight and surrender.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class RiverPiratesAtNight : Card
{
    private const int CampPicture = 33;
    private const int DawnPicture = 220;

    public override int Number => 282;

    public override int Run(CardContext c)
    {
        Show(c, CampPicture);
        c.Next = Number;
        CardMenu menu = Menu(c);
        menu.Set(OptionState.Enabled, 0, 1, 2, 3, 4);
        c.Variables.Chosen[0] = c.Leader;
        c.SetCardItems(95, 96, 101, 97);
        c.SetCardSaints(54, 61, 81);
        menu[4] = c.ItemsUsable();
        menu[1] = c.SaintsUsable();
        // OnChoice puts the leader back into Chosen[0] after each choice, because PotionHint
        // overwrites it with the hovered member.
        menu.Popup = () => c.SaintPopupChanceHint();
        menu.OnChoice = () => c.Variables.Chosen[0] = c.Leader;

        return menu.Run(
            new(_ => FightThePirates(c), () => OptionHint.Say("Enter Combat")),
            new(_ => PrayForAid(c, menu), () => OptionHint.Say("Select a person and a saint.")),
            new(_ =>
            {
                c.LoseItems(-2);
                AtDawn(c, 3);
            }, () => OptionHint.Say("Success is assured.")),
            new(p => EscapeIntoTheDark(c, menu, p), () => OptionHint.ChanceOf(c.PartyAverageEffectiveAgility() * 2)),
            new(p => CoverTheEscape(c, menu, p), () => OptionHint.Say("Select a person and a potion."), () => PotionHint(c)),
            new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }), new(_ => { }));
    }

    private static OptionHint PotionHint(CardContext c)
    {
        int chosen = c.MenuMember;
        c.Variables.Chosen[0] = chosen;
        int quality = c.ItemQuality(chosen, c.CardItems[c.MenuEntrySlot]);
        // Quality is scaled by potion slot. With quality 30, slot 0 adds 45, slot 1 adds 50, and
        // slots 2 and up add 70 to average agility.
        int melee = c.MenuSlot switch { 0 => quality * 3 / 2, 1 => quality * 5 / 3, _ => quality * 7 / 3 };
        return OptionHint.ChanceOf(c.PartyAverageEffectiveAgility() + melee, chosen);
    }

    private void AtDawn(CardContext c, int text)
    {
        Show(c, DawnPicture);
        c.Screen.Text(text, TextFrame.OnPicture);
        // Every AtDawn ending waits until hour 5 and then moves to card 90.
        c.PassHours(c.HoursUntil(5));
        c.Next = 90;
    }

    private static void Cornered(CardContext c, CardMenu menu, int picture, int block)
    {
        ShowPicture(c, picture);
        menu.Block = block;
        // Prayer, escape and potion are hidden, so only fight and surrender remain when the card
        // re-runs as 282.
        menu.Set(OptionState.Hidden, 1, 3, 4);
        c.Next = 282;
    }

    private void PrayForAid(CardContext c, CardMenu menu)
    {
        int success = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (success == -1)
            return;
        if (success == 1)
            AtDawn(c, 4);
        else
            Cornered(c, menu, CampPicture, 5);
    }

    private void EscapeIntoTheDark(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
            AtDawn(c, 2);
        else
            Cornered(c, menu, CampPicture, 6);
    }

    private static void CoverTheEscape(CardContext c, CardMenu menu, int chance)
    {
        if (c.Random(100) <= chance)
        {
            ShowPicture(c, 189);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.PassHours(c.HoursUntil(5));
            c.Next = 90;
        }
        else
            Cornered(c, menu, 20, 8);
    }

    private void FightThePirates(CardContext c)
    {
        int lore = c.PartyLoreLevel();
        int opponents = c.Random(4) + lore / 3 + 1;
        int powerful = c.Random(3) + lore / 4 + 1;
        var result = (Core.Battles.BattleResult)c.RunBattle(85, -1, 10, powerful, opponents, 18, lore / 4 + 1, 1, -1, 0, 0);
        switch (result)
        {
            case Core.Battles.BattleResult.Won:
                // A won fight adds 1 in the first unit of Money to the purse.
                c.State.Party.Purse = c.State.Party.Purse.Add(1, 0, 0);
                AtDawn(c, 1);
                break;
            case Core.Battles.BattleResult.Fled:
            case Core.Battles.BattleResult.AllDown:
                c.RejoinAway();
                AtDawn(c, 2);
                break;
            case Core.Battles.BattleResult.LeftBeforeFight:
            default:
                c.LoseItems(-2);
                // This replaces the whole purse with 1–10 in the third unit rather than
                // subtracting from it.
                c.State.Party.Purse = Money.From(0, 0, c.Random(10) + 1);
                AtDawn(c, 3);
                break;
        }
    }
}
