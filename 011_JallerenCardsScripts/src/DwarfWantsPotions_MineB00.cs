using System;
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 227 — Dwarf Wants Potions (mine tag 00).</summary>
public sealed class DwarfWantsPotions_MineB00 : Card
{
    private const int Picture = 200;
    private const int DwarfAngryPicture = 203;
    private const int DwarfCowedPicture = 201;
    private const int DwarfSneersPicture = 202;
    private const int Cuirass = 44;
    private const int MineQuestTag = 12;
    /// <summary>
    /// Recorded here once a threat is made, whether it succeeds or fails; after that ThreatChance
    /// returns 0, and a repeated threat goes straight to TheDwarfAttacks.
    /// </summary>
    private const int ThreatenedInVain = 80;

    public override int Number => 227;

    /// <summary>Argue, threaten, hand over fifteen kinds of potion, or settle it by force.</summary>
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 3);
        c.OptionsBlock = 0;
        // Enable above leaves the potion line out; here 15 or more potion kinds enable it, and
        // fewer leave it Shown.
        if (c.Events.FactAnywhere(MineQuestTag, 1))
            menu[2] = KindsOfPotion(c) >= 15 ? OptionState.Enabled : OptionState.Shown;
        c.NameToSlot(7, c.MineDetail(), 0);
        c.SetCardSaints();
        c.SetCardItems();
        // Mirrors OptionsBlock into the menu's Block each round, so the 4 set by a won threat
        // takes effect on the next round.
        menu.EachRound = () => menu.Block = c.OptionsBlock;
        return menu.Run(
        [
            new MenuLine(() =>
                {
                    c.Screen.Text(1, TextFrame.OnPicture);
                    c.Screen.Text(2, TextFrame.OnPicture);
                    c.Events.Renew(-2, c.Here, 0, 1, 0, 99, 0, 999, 0, MineQuestTag);
                    menu[2] = KindsOfPotion(c) >= 15 ? OptionState.Enabled : OptionState.Shown;
                    menu[0] = OptionState.Shown;
                    c.Next = Number;
                },
                ArgueHint(c)),
            new MenuLine(
                chance => Threaten(c, chance, menu),
                () => OptionHint.ChanceOf(ThreatChance(c), c.Leader)),
            new MenuLine(() => GivePotions(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
                {
                    c.Screen.Text(9, TextFrame.OnPicture);
                    c.BattleMode = 1;
                    c.BattleEnemy = 11;
                    c.Next = -3;
                },
                OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(() => TakeTheCuirass(c), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(() => TheDwarfAttacks(c), OptionHint.Saying("You can always encounter the unknown", -2))
        ]);
    }

    /// <summary>
    /// The hint writes the leader into Chosen[0] every time it is evaluated, not only when the line
    /// is chosen.
    /// </summary>
    private static Func<OptionHint> ArgueHint(CardContext c) => () =>
    {
        c.Variables.Chosen[0] = c.Leader;
        return OptionHint.Say("No risk.", c.Leader);
    };

    /// <summary>Number of distinct potion kinds the party carries.</summary>
    private static int KindsOfPotion(CardContext c)
    {
        // Scans item types 95 to 116 and counts each type held at all, so the result runs from 0
        // to 22 whatever the quantities.
        int kinds = 0;

        for (int type = 0; type < 22; type++)
        {
            if (c.CountItems(-2, type + 95) != 0)
                kinds++;
        }

        return kinds;
    }

    /// <summary>Threat odds; none once the dwarf has been threatened.</summary>
    private static int ThreatChance(CardContext c)
    {
        int skill = c.PartyBestHandWeaponSkill();
        // The product comes before the division: 4 present members with skill 30 give 120 / 5 =
        // 24, and a zero product still yields 1 from the clamp.
        int chance = Math.Clamp(c.PresentCount() * skill / 5, 1, 99);

        if (c.Events.Started(ThreatenedInVain))
            chance = 0;

        return chance;
    }

    private void Threaten(CardContext c, int chance, CardMenu menu)
    {
        c.Variables.Chosen[0] = c.Leader;

        if (chance == 0)
        {
            TheDwarfAttacks(c);
            return;
        }

        // Both outcomes record ThreatenedInVain, and Next returns to this card, which then shows
        // the new menu state.
        if (c.Random(100) <= chance)
        {
            menu.Set(OptionState.Hidden, 0, 1, 2, 3);
            menu.Enable(4, 5);
            c.OptionsBlock = 4;
            Card.ShowPicture(c, DwarfCowedPicture);
            c.EventHere(ThreatenedInVain, 6);
        }
        else
        {
            Card.ShowPicture(c, DwarfSneersPicture);
            c.Screen.Text(c.PartySize < 4 ? 5 : 6, TextFrame.OnPicture);
            c.EventHere(ThreatenedInVain, 6);
        }

        c.Next = Number;
    }

    private static void GivePotions(CardContext c)
    {
        int taken = 0;

        // Takes from each held type in ascending order and stops after 15 takes: a party holding
        // 18 kinds keeps its three highest-numbered types untouched.
        for (int type = 0; type < 22; type++)
        {
            if (taken >= 15)
                break;
            if (c.CountItems(-2, type + 95) != 0)
            {
                c.TakeItem(-2, type + 95);
                taken++;
            }
        }

        c.Screen.Text(7, TextFrame.OnPicture);
        Card.ShowPicture(c, DwarfCowedPicture);
        c.Screen.Text(8, TextFrame.OnPicture);
        c.BattleResult = 0;
        c.Next = 46;
    }

    private static void TakeTheCuirass(CardContext c)
    {
        // The cuirass goes to the leader at quality 40 plus Random(10). The event is the same one
        // TheMineIsLost creates on card 230, and BattleResult is 3 rather than 0.
        c.AddItemWithQuality(c.Leader, Cuirass, c.Random(10) + 40);
        c.Screen.ShowPicture(PictureNames.Of(DwarfSneersPicture));
        c.Screen.Text(10, TextFrame.OnPicture);
        c.Events.Create(-2, c.Here, 0, 28, MineQuestTag, 0, 0, 99, 0, MineQuestTag);
        c.BattleResult = 3;
        c.Next = 46;
    }

    private static void TheDwarfAttacks(CardContext c)
    {
        // Unlike the plain fight line, which sets Next -3 without a seed, this path seeds the
        // battle and sets Next -4.
        c.Screen.ShowPicture(PictureNames.Of(DwarfAngryPicture));
        c.Screen.Text(3, TextFrame.OnPicture);
        c.BattleMode = 1;
        c.BattleEnemy = 11;
        c.BattleSeed = c.Random(1000);
        c.Next = -4;
    }
}
