/*
 * Runs card 165, a boar charge with four options: dodge aside, outrun them, call one of four
 * saints, or fight. Dodging and outrunning fall into FightTheBoars when they go badly, while a
 * zero saint result keeps the card open. Every other outcome, including each listed battle result,
 * leaves through LeaveTheScene. Winning the fight gives the leader item 146; losing it injures the
 * party.
 */
using System;
using Jalleren.Core.Characters;

namespace Jalleren.Cards.Scripts;

public sealed class WildBoarsCharge : Card
{
    public const int CardNumber = 165;
    private const int Picture = 123;
    private const int FightPicture = 124;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = CardNumber;

        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 3);
        // Outrunning is hidden when PartyGet(5) is zero; option 2 depends on usable card saints.
        if (c.PartyGet(5) == 0)
            menu[1] = OptionState.Hidden;

        c.SetCardItems();
        c.SetCardSaints(3, 69, 107, 121);
        menu[2] = c.SaintsUsable();

        if (c.Next != CardNumber)
            return c.Next;

        return menu.Run(
            new MenuLine(
                () => DodgeAside(c),
                OptionHint.Saying("It's every man for himself")
            ),
            new MenuLine(
                chance => OutrunThem(c, chance),
                () => OutrunChance(c)
            ),
            new MenuLine(
                () => CallASaint(c),
                OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupHint
            ),
            new MenuLine(
                () => FightTheBoars(c),
                OptionHint.Saying("Enter Combat")
            )
        );
    }

    private static void DodgeAside(CardContext c)
    {
        int hurt = 0;
        for (int i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) != CharacterStatus.Able)
                continue;

            int roll = c.Random(100);
            // An Able member is hurt when the roll exceeds twice attribute 2 plus 5: attribute 20
            // gives 50, so a roll of 51 injures and 50 does not.
            int threshold = (c.Attribute(i, 2) + 5) * 2;
            if (roll > threshold)
            {
                c.Injure(i, 1, 1, 10);
                hurt++;
            }
        }

        ShowPicture(c, FightPicture);
        // No hurt member or a single one ends the card; two or more lead into the fight after text
        // 11.
        if (hurt == 0)
        {
            c.Screen.Text(9, TextFrame.OnPicture);
            LeaveTheScene(c);
            return;
        }
        if (hurt == 1)
        {
            c.Screen.Text(10, TextFrame.OnPicture);
            LeaveTheScene(c);
            return;
        }
        c.Screen.Text(11, TextFrame.OnPicture);
        FightTheBoars(c);
    }

    private static void LeaveTheScene(CardContext c)
    {
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static OptionHint OutrunChance(CardContext c)
    {
        int skill = c.PartyMaxSkill(17);
        // BestMember is read after PartyMaxSkill(17) has run and names the member shown with the
        // hint.
        return OptionHint.ChanceOf(CardContext.ClampRange(1, 99, skill), (byte)c.BestMember);
    }

    private static void OutrunThem(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.PassHours(3);
            ShowPicture(c, 286);
            c.Screen.Text(1, TextFrame.OnPicture);
            // Success practises skill 17 with 7 after three hours; failure below uses 0 after two
            // hours, then fights.
            c.PracticeSkill(-2, 17, 7, 10);
            LeaveTheScene(c);
            return;
        }
        c.PassHours(2);
        c.PracticeSkill(-2, 17, 0, 10);
        ShowPicture(c, Picture);
        c.Screen.Text(2, TextFrame.OnPicture);
        FightTheBoars(c);
    }

    private static void CallASaint(CardContext c)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1) return;

        // The four cases name the same saint numbers passed to SetCardSaints into slot 1, before
        // the result is checked, so the name is set for both outcomes.
        switch (c.MenuSlot)
        {
            case 0:
                c.NameToSlot(1, 3, 0);
                break;
            case 1:
                c.NameToSlot(1, 69, 0);
                break;
            case 2:
                c.NameToSlot(1, 107, 0);
                break;
            case 3:
                c.NameToSlot(1, 121, 0);
                break;
        }

        if (saint != 0)
        {
            c.PassHours(1);
            ShowPicture(c, 289);
            c.Screen.Text(4, TextFrame.OnPicture);
            LeaveTheScene(c);
        }
        else
        {
            ShowPicture(c, FightPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.Next = CardNumber;
        }
    }

    private static void FightTheBoars(CardContext c)
    {
        ShowPicture(c, FightPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        // Math.Clamp keeps this within 3..8: lore 10 with a roll of 2 gives 2 + 5 + 1 = 8, and
        // higher sums stay at 8.
        int victorMessage = Math.Clamp(c.Random(3) + (c.PartyLoreLevel() / 2) + 1, 3, 8);

        switch (c.RunBattle(47, -1, 43, 1, victorMessage, -1, 0, 0, -1, 0, 0))
        {
            case (int)Core.Battles.BattleResult.Won:
                ShowPicture(c, 332);
                c.Screen.Text(6, TextFrame.OnPicture);
                c.PassHours(1);
                c.AddItem(c.Leader, 146);
                LeaveTheScene(c);
                break;
            case (int)Core.Battles.BattleResult.LeftBeforeFight:
            case (int)Core.Battles.BattleResult.Fled:
                // Leaving or fleeing calls DropAway rather than the RejoinAway used by the
                // alchemist and maiden cards.
                c.DropAway();
                LeaveTheScene(c);
                break;
            case (int)Core.Battles.BattleResult.Lost:
            case (int)Core.Battles.BattleResult.AllDown:
                ShowPicture(c, FightPicture);
                // The loss text depends on whether the party holds any item with flag 8192u.
                c.Screen.Text((c.CountItemsWithFlags(-2, 8192u) != 0) ? 7 : 8, TextFrame.OnPicture);
                c.Injure(-2, 1, 1, 10);
                LeaveTheScene(c);
                break;
        }
    }
}
