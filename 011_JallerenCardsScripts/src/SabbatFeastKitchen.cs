/*
 * Runs card 323, the sabbat kitchen. Most ways out lead back to the field, card 322, and change
 * the shared alarm fact (7) and time fact (8) that the field reads; a lost fight goes to 334.
 * Baptising, a successful sermon, an answered saint or a won fight create the feast-spoiled fact.
 * After that, the field's feast line no longer leads here.
 */
using System;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 323: the witches' sabbat in their kitchens.
/// </summary>
public sealed class SabbatFeastKitchen : Card
{
    private const int CooksPicture = 138;
    private const int MobPicture = 160;
    private const int MaidenPicture = 157;

    /// <summary>Event fact tag.</summary>
    private const int FactTag = 1;
    private const int AlarmFact = 7;
    private const int TimeFact = 8;
    private const int FeastSpoiledFact = 9;
    private const int Field = 322;

    public override int Number => 323;

    public override int Run(CardContext c)
    {
        Show(c, CooksPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1);
        c.SetCardItems();
        c.SetCardSaints(34, 47, 40, 63);
        Func<OptionHint> safe = OptionHint.Saying("Success is assured.");
        var stay = new MenuLine(_ => ShowTheCookAgain(c), safe);
        return menu.Run(
            new MenuLine(_ =>
            {
                c.Screen.Text(1);
                // Declining costs 1 alarm, since 7 is the alarm fact.
                AddToFact(c, 7, 1);
                c.Next = Field;
            }, safe),
            new MenuLine(_ => ReadyToHelp(c, menu), safe),
            new MenuLine(_ => FleeInHorror(c), safe),
            new MenuLine(_ => BaptizeThem(c), safe),
            new MenuLine(chance => Preach(c, chance), () => PreachingChance(c)),
            new MenuLine(_ => CallASaint(c, menu), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            stay, stay, stay, stay);
    }

    private static void AddToFact(CardContext c, int fact, int amount)
        => c.Events.Update(-1, -1, 28, fact, amount, 1, EventUpdate.Add);

    private static void SpoilTheFeast(CardContext c)
        => c.Events.Create(0, c.Here, 0, 28,
            FeastSpoiledFact, 0, 0, 72);

    /// <summary>
    /// Raises skill 9 by 1 and attribute 6 by 10 for target -2, the same values that FleeInHorror
    /// and the field's LeaveTheSabbat lower.
    /// </summary>
    private static void GoodDeed(CardContext c)
    {
        c.AddSkill(-2, 9, 1);
        c.AddAttribute(-2, 6, 10);
    }

    private static void ReadyToHelp(CardContext c, CardMenu menu)
    {
        menu.Offer(2, 2, 3, 4);
        menu[5] = c.SaintsUsable();
        bool mayHelp = c.PartyMaxSkill(8) < c.Random(100);
        if (mayHelp) menu[3] = OptionState.Shown;
    }

    private static void FleeInHorror(CardContext c)
    {
        // Fleeing lowers the alarm by 2. It costs skill 9, attribute 6 and that attribute's
        // maximum, and it adds a time step toward the field's limit of 3.
        AddToFact(c, 7, -2);
        c.AddSkill(-2, 9, -10);
        c.AddAttribute(-2, 6, -40);
        c.AddAttributeMaximum(-2, 6, -10);
        c.Screen.Text(5);
        AddToFact(c, 8, 1);
        c.Next = Field;
    }

    private static void BaptizeThem(CardContext c)
    {
        // Baptising always costs 2 alarm.
        AddToFact(c, 7, 2);
        // Conversion succeeds when the roll is at most the party's best skill 8. Either way the
        // feast is spoiled and the good deed applies; only the practice amount fe depends on the
        // result.
        bool converted = c.PartyMaxSkill(8) >= c.Random(100);
        c.Screen.Text(converted ? 3 : 4);
        SpoilTheFeast(c);
        GoodDeed(c);
        int fe = converted ? 1 : 0;
        c.PracticeSkill(-2, 8, fe, 10);
        c.PracticeSkill(-2, 13, fe, 10);
        c.Screen.Text(5);
        c.Next = Field;
    }

    private static OptionHint PreachingChance(CardContext c)
        => OptionHint.ChanceOf(c.PartyMaxAttribute(5) + c.PartyMaxSkill(10) / 2, c.BestMember);

    private static void Preach(CardContext c, int chance)
    {
        AddToFact(c, 7, 1);
        // The comparison is inclusive: with chance 52, a roll of 52 still succeeds.
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(6);
            SpoilTheFeast(c);
            GoodDeed(c);
            c.PracticeSkill(-2, 10, 1, 10);
            c.Screen.Text(5);
            c.Next = Field;
            return;
        }
        // A failed sermon still applies GoodDeed and practice with 0, and then starts the fight.
        ShowPicture(c, MobPicture);
        c.Screen.Text(7);
        GoodDeed(c);
        c.PracticeSkill(-2, 10, 0, 10);
        ShowPicture(c, CooksPicture);
        Fight(c);
    }

    private static void CallASaint(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1) return;
        if (saint == 0)
        {
            // An unanswered saint marks the saint line Shown and sets the menu block to 2, so the
            // party stays on this card.
            menu[5] = OptionState.Shown;
            menu.Block = 2;
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
            case 1:
                ShowPicture(c, MaidenPicture);
                c.Screen.Text(8);
                c.Screen.Text(13);
                break;
            case 2:
                c.Screen.Text(9);
                break;
            case 3:
                c.Screen.Text(10);
                break;
        }
        // Any answered saint spoils the feast and adds 3 to skill 9 without changing the alarm.
        SpoilTheFeast(c);
        c.AddSkill(-2, 9, 3);
        c.Screen.Text(5);
        c.Next = Field;
    }

    private static void Fight(CardContext c)
    {
        // By the same reckoning as the wolves' three to seven, this gives a group of three to
        // five.
        int group = c.Random(3) + 3;
        int outcome = c.RunBattle(73, -1,
            [41, 2, group, 13, 2, 3, -1, 0, 0]);
        // A win spoils the feast but costs 2 alarm. An outcome outside 0 to 4 leaves c.Next
        // unchanged.
        switch (outcome)
        {
            case 0:
            case 1:
                c.Screen.Text(12);
                SpoilTheFeast(c);
                AddToFact(c, 7, 2);
                c.Screen.Text(5);
                c.Next = Field;
                return;
            case 2:
            case 3:
            case 4:
                c.DropAway();
                c.Next = 334;
                return;
        }
    }

    private static void ShowTheCookAgain(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 98;
    }
}
