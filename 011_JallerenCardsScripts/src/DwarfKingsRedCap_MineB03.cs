/*
 * Card 230 lets the party shoot or leap for the dwarf king's red cap, pray, offer treasure, or
 * give up with battle mode 1 and Next -2. Winning the cap or offering the treasure sets
 * BattleResult 0 and Next 46; a missed roll or an unheeded prayer goes to TheKingStrikesBack.
 * OptionsBlock carries state between rounds: a heeded prayer or a battle result of 0 sets it to
 * Cowed, the chance methods add a bonus for it, and EachRound copies it into the menu's Block.
 */
using System;
using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 230 — The Dwarf King's Red Cap (mine tag 03).</summary>
public sealed class DwarfKingsRedCap_MineB03 : Card
{
    private const int Picture = 200;
    private const int MinionsPicture = 201;
    private const int KingLaughsPicture = 202;
    private const int GoblinsPicture = 204;
    private const int CapTakenPicture = 205;
    private const int TreasurePicture = 206;
    private const int SaintUnheededPicture = 207;
    private const int MineQuestTag = 12;
    private const int Cowed = 8;

    public override int Number => 230;

    /// <summary>Loot the red cap, or face the King and his minions.</summary>
    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 3, 4);

        // The treasure line stays visible only when mine quest fact 11 exists somewhere.
        if (!c.Events.FactAnywhere(MineQuestTag, 11))
            menu[3] = OptionState.Hidden;
        // If no party item matches the flag mask of bits 27, 5 and 4, the shooting line drops from
        // Enabled to Shown.
        if (c.CountItemsWithFlags(-2, (1u << 27) | (1u << 5) | (1u << 4)) == 0)
            menu[0] = OptionState.Shown;

        // Each Chosen slot reads BestMember right after its own party scan, so reordering these
        // would store the member from the other scan.
        c.PartyMaxAttribute(4);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        c.PartyMaxMountedAgility();
        c.Variables.Chosen[1] = (byte)c.BestMember;
        // Starts at 0, so the Cowed bonuses stay off until a handler below sets it.
        c.OptionsBlock = 0;
        c.SetCardItems();
        c.SetCardSaints(63, 80);
        menu[2] = c.SaintsUsable();
        menu.EachRound = () => menu.Block = c.OptionsBlock;

        return menu.Run(
        [
            new MenuLine(
                chance => TakeTheCap(c, chance, 4),
                () => OptionHint.ChanceOf(ShootChance(c), c.Variables.Chosen[0])),
            new MenuLine(
                chance => TakeTheCap(c, chance, 11),
                () => OptionHint.ChanceOf(LeapChance(c), -2)),
            new MenuLine(() => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(() => OfferTheTreasure(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(() =>
                {
                    Card.ShowPicture(c, KingLaughsPicture);
                    c.Screen.Text(17, TextFrame.OnPicture);
                    c.BattleMode = 1;
                    c.Next = -2;
                },
                OptionHint.Saying("No risk.", -2))
        ]);
    }

    /// <summary>
    /// Best missile skill divided by 3, plus 40 when Cowed, clamped to 1–99: skill 45 gives 15, or
    /// 55 when Cowed; skill 200 gives 66 + 40 = 106, held at 99.
    /// </summary>
    private static int ShootChance(CardContext c)
    {
        int chance = c.PartyBestMissileSkill() / 3;
        c.Variables.Chosen[0] = (byte)c.BestMember;

        if (c.OptionsBlock == Cowed)
            chance += 40;

        return Math.Clamp(chance, 1, 99);
    }

    /// <summary>
    /// Half the best mounted agility, plus 20 when Cowed, clamped to 1–99: agility 50 gives 25, or
    /// 45 when Cowed.
    /// </summary>
    private static int LeapChance(CardContext c)
    {
        int chance = c.PartyMaxMountedAgility() / 2;
        c.Variables.Chosen[1] = (byte)c.BestMember;

        if (c.OptionsBlock == Cowed)
            chance += 20;

        return Math.Clamp(chance, 1, 99);
    }

    /// <summary>
    /// Succeeds when Random(100) is at most chance. howText, 4 for shooting or 11 for leaping, is
    /// the only text that differs; success ends with BattleResult 0 and Next 46.
    /// </summary>
    private void TakeTheCap(CardContext c, int chance, int howText)
    {
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, CapTakenPicture);
            c.Screen.Text(howText, TextFrame.OnPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            Card.ShowPicture(c, MinionsPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.BattleResult = 0;
            c.Next = 46;
            return;
        }

        TheKingStrikesBack(c);
    }

    private void Pray(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);

        // A result of -1 returns before any picture, text or state change.
        if (saint == -1)
            return;

        // A heeded prayer sets Cowed and takes the prayer line out of use, then stays on this card
        // so the raised odds apply to shooting and leaping.
        if (saint != 0)
        {
            Card.ShowPicture(c, CapTakenPicture);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.OptionsBlock = Cowed;
            menu[2] = OptionState.Shown;
            Card.ShowPicture(c, Picture);
            c.Next = Number;
            return;
        }

        Card.ShowPicture(c, SaintUnheededPicture);
        c.Screen.Text(13, TextFrame.OnPicture);
        TheKingStrikesBack(c);
    }

    private void OfferTheTreasure(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        Card.ShowPicture(c, TreasurePicture);
        c.Screen.Text(14, TextFrame.OnPicture);
        Card.ShowPicture(c, CapTakenPicture);
        c.Screen.Text(15, TextFrame.OnPicture);
        Card.ShowPicture(c, MinionsPicture);
        c.Screen.Text(7, TextFrame.OnPicture);
        c.BattleResult = 0;
        c.Next = 46;
    }

    private void TheKingStrikesBack(CardContext c)
    {
        // MineDetail() % 3 picks one of three battles; for example, 7 gives 1 and the goblin
        // fight. C# keeps the sign of the left operand, so a negative MineDetail reaches default
        // and returns with nothing changed.
        int outcome = c.MineDetail() % 3;
        int result;

        switch (outcome)
        {
            case 0:
                Card.ShowPicture(c, MinionsPicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                result = c.RunBattle(128, c.MineDetail(), [47, 2, c.PartyLoreLevel() / 4 + 3, -1, 0, 0, -1, 0, 0]);
                break;
            case 1:
                Card.ShowPicture(c, GoblinsPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
                result = c.RunBattle(129, c.MineDetail(), [52, 1, 1, -1, 0, 0, -1, 0, 0]);
                break;
            case 2:
                Card.ShowPicture(c, MinionsPicture);
                c.Screen.Text(3, TextFrame.OnPicture);
                result = c.RunBattle(127, c.MineDetail(), [42, 1, c.PartyLoreLevel() / 4 + 4, -1, 0, 0, -1, 0, 0]);
                break;
            default:
                return;
        }

        c.BattleResult = result;

        // Result 0 sets Cowed and returns to this card; results 1 to 3 call DropAway and result 4
        // loses items, and both of these lose the mine. Any other result only records
        // BattleResult.
        switch (result)
        {
            case 0:
                c.OptionsBlock = Cowed;
                Card.ShowPicture(c, Picture);
                c.Next = Number;
                break;
            case 1:
            case 2:
            case 3:
                c.DropAway();
                Card.ShowPicture(c, MinionsPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
                TheMineIsLost(c);
                break;
            case 4:
                Card.ShowPicture(c, MinionsPicture);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.LoseItems(-2);
                TheMineIsLost(c);
                break;
        }
    }

    private static void TheMineIsLost(CardContext c)
    {
        c.Events.Create(-2, c.Here, 0, 28, MineQuestTag, 0, 0, 99, 0, MineQuestTag);
        c.Next = 46;
    }
}
