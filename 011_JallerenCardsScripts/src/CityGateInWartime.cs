/*
 * Runs the wartime city gate. Run computes a toll from location query 2 and marks options as Shown
 * instead of enabled when event flags here show they were already tried. It then builds seven
 * options, each giving a chance or a fixed hint before acting. Actions write events that feed
 * later chances: a failed walk-in renews event 31, a failed befriend renews event 10, and potion
 * use and attacking renew event 19, which lowers both the walk-in and befriend chances. Getting in
 * moves to card 6 or 8 through CityStreet. Most failures leave c.Next at 120, so the menu can be
 * tried again.
 */
using System;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>Card #120: The city gate in wartime - get past the guards into the city.</summary>
public sealed class CityGateInWartime : Card
{
    public const int CardNumber = 120;
    private const string Picture = "gate4";

    public override int Number => CardNumber;

    /// <summary>
    /// Potion item numbers, indexed by menu slot; DistractionChance and UsePotion treat slots 0, 1
    /// and 2 in this order.
    /// </summary>
    private static readonly int[] Distractions = new[] { 95, 101, 97 };

    public override int Run(CardContext c)
    {
        c.Screen.Show(Name, Picture);
        c.Next = CardNumber;
        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6);
        // The first Money.From argument is location query 2 divided by 6, plus 1; for example, 20
        // gives 4. The toll is stored in Money[0] and charged by HideInTheHay.
        var toll = Money.From(c.LocationQuery(c.Here, 2) / 6 + 1, 0, 0);
        c.Variables.Money[0] = toll;
        if (c.EventAtHere(31))
        {
            menu[0] = OptionState.Shown;
        }

        if (c.EventAtHere(10))
        {
            menu[1] = OptionState.Shown;
        }

        // Hiding subtracts the full toll, so a purse below it leaves option 2 Shown only.
        if (c.State.Party.Purse < toll)
        {
            menu[2] = OptionState.Shown;
        }

        // Read once and captured by each action, so every action in this visit uses the standing
        // the card opened with.
        var standing = c.Reputation(c.Here);
        c.SetCardSaints(89, 97);
        c.SetCardItems(Distractions);
        menu[3] = c.ItemsUsable();
        menu[4] = c.SaintsUsable();

        // Re-evaluated every menu round, so Block follows the time of day: 0 in daylight, 18 at
        // night.
        menu.EachRound = () => menu.Block = c.IsDaylight ? 0 : 18;

        return menu.Run(new MenuLine(
                () => WalkIn(c, menu, standing, WalkInChance(c, standing).Chance),
                () => WalkInChance(c, standing)),
            new MenuLine(() => Befriend(c, menu, standing), () => BefriendChance(c, standing)),
            new MenuLine(() => HideInTheHay(c, toll), OptionHint.Saying("No risk.")),
            new MenuLine(chance => UsePotion(c, chance),
                OptionHint.Saying("Select a person and a potion."),
                () => OptionHint.ChanceOf(DistractionChance(c, c.MenuSlot), c.MenuMember)),
            new MenuLine(() => CallASaint(c, standing), OptionHint.Saying("Select a person and a saint."), c.SaintPopupHint),
            new MenuLine(() => AttackTheGuards(c, standing), OptionHint.Saying("Enter Combat")),
            new MenuLine(() =>
            {
                c.PassHours(0);
                c.Next = 115;
            }, OptionHint.Saying("No risk.")));
    }

    /// <summary>
    /// Destination after getting in: 6 by day, 8 by night.
    /// </summary>
    private static int CityStreet(CardContext c) => c.IsDaylight ? 6 : 8;

    private static OptionHint WalkInChance(CardContext c, int standing)
    {
        // Starts at standing plus 30; event 19 takes off 40, hostility forces 0, and standing 50
        // or more forces 100. The order lets high standing override hostility; for example,
        // standing 20 with event 19 gives 10.
        var chance = standing + 30;
        if (c.EventAtHere(19))
        {
            chance -= 40;
        }

        if (c.Hostile())
        {
            chance = 0;
        }

        if (standing >= 50)
        {
            chance = 100;
        }

        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 100));
    }

    private static void WalkIn(CardContext c, CardMenu menu, int standing, int chance)
    {
        var roll = c.Random(100);
        // Standing of 50 or more gets in whatever the roll, matching the forced 100 in
        // WalkInChance.
        if (standing >= 50)
        {
            c.Screen.Text(1, TextFrame.BlankPage);
            c.PassHours(1);
        }
        else if (roll > chance && c.Hostile())
        {
            c.PassHours(0);
            c.Next = 1;
            return;
        }
        else if (roll > chance)
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
            // Renews event 31, which keeps option 0 Shown on later visits; c.Next stays 120.
            c.Events.Renew(-2, c.Here, 0, 31, 1, 99, 0, 24, 0, 0);
            menu[0] = OptionState.Shown;
            return;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(3, TextFrame.BlankPage);
        }

        c.Next = CityStreet(c);
    }

    private static OptionHint BefriendChance(CardContext c, int standing)
    {
        var eloquence = c.Attribute(c.Leader, 5);
        var bribery = c.Skill(c.Leader, 10);
        var chance = 0;
        // Chance is zero unless standing is above -10, the place is not hostile and event 17,
        // which AttackTheGuards renews, is not active.
        if (standing > -10 && !c.Hostile() && !c.EventAtHere(17))
        {
            // Takes the larger of the two values' average and standing; for example, 40 and 30
            // with standing 50 give 50, then event 19 takes off 25.
            chance = Math.Max((bribery + eloquence) / 2, standing);
            if (c.EventAtHere(19))
            {
                chance -= 25;
            }

            chance = Math.Clamp(chance, 0, 100);
        }

        return OptionHint.ChanceOf(chance, c.Leader);
    }

    private static void Befriend(CardContext c, CardMenu menu, int standing)
    {
        var chance = BefriendChance(c, standing).Chance;
        var roll = c.Random(100);
        var success = false;
        // Hostility sends the party to card 1 before any roll comparison.
        if (c.Hostile())
        {
            c.PassHours(0);
            c.Next = 1;
            return;
        }
        else
        {
            // Inclusive comparison: a roll equal to the chance succeeds.
            success = chance >= roll;
        }

        c.PracticeSkill(c.Leader, 10, success ? 1 : 0, 10, 0);
        if (success)
        {
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(3);
            c.Next = CityStreet(c);
        }
        else
        {
            // Event 10 keeps option 1 Shown on later visits.
            c.Events.Renew(-2, c.Here, 0, 10, 1, 99, 0, 12, 0, 0);
            c.Screen.Text(17, TextFrame.BlankPage);
            menu[1] = OptionState.Shown;
            c.PassHours(1);
            c.Next = CardNumber;
        }
    }

    private static void HideInTheHay(CardContext c, Money toll)
    {
        c.Screen.Text(4, TextFrame.BlankPage);
        // Subtracts the toll computed in Run.
        c.State.Party.Purse = c.State.Party.Purse.Subtract(toll);
        c.PassHours(2);
        c.Next = CityStreet(c);
    }

    private static int DistractionChance(CardContext c, int slot)
    {
        var average = c.PartyAverageEffectiveAgility();
        // Bonus is 10, 30 or 20 for slot 0, slot 1 or any other slot; for example, average 45 with
        // slot 1 gives 75.
        var bonus = slot switch
        {
            0 => 2 * 5,
            1 => 6 * 5,
            _ => 4 * 5
        };

        return Math.Clamp(average + bonus, 0, 100);
    }

    private static void UsePotion(CardContext c, int chance)
    {
        // The potion is spent and event 19 renewed before the roll, so a failed attempt still
        // lowers later walk-in and befriend chances.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        c.Events.Renew(-2, c.Here, 0, 19, 1, 99, 0, 24, 0, 0);
        // Succeeds when the roll is at or below the chance; each slot then shows its own text and
        // adjusts reputation here by its own pair of values.
        if (c.Random(100) <= chance)
        {
            switch (c.MenuSlot)
            {
                case 0:
                    c.Screen.Text(6, TextFrame.BlankPage);
                    c.AdjustReputation(c.Here, -1, -4);
                    break;
                case 1:
                    c.Screen.Text(7, TextFrame.BlankPage);
                    c.AdjustReputation(c.Here, 0, -3);
                    break;
                case 2:
                    c.Screen.Text(8, TextFrame.BlankPage);
                    c.AdjustReputation(c.Here, 0, -2);
                    break;
            }

            c.PassHours(0);
            c.Next = CityStreet(c);
        }
        else
        {
            c.Screen.Text(9, TextFrame.BlankPage);
            c.PassHours(0);
            c.Next = CardNumber;
        }
    }

    private static void CallASaint(CardContext c, int standing)
    {
        // A result of -1 ends the action with c.Next still 120. Zero is a failed appeal, and any
        // other value is a success.
        var total = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (total == -1)
        {
            return;
        }

        if (total != 0)
        {
            // Slot 0 names saint 89 and any other slot saint 97, the two saints set in Run.
            c.NameToSlot(1, c.MenuSlot == 0 ? 89 : 97);
            c.Screen.Text(10, TextFrame.BlankPage);
            // At standing -10 or below, the reputation change on success is negative.
            if (standing > -10)
            {
                c.AdjustReputation(c.Here, 3, 9);
            }
            else
            {
                c.AdjustReputation(c.Here, -3, -9);
            }

            c.PassHours(0);
            c.Next = CityStreet(c);
        }
        else
        {
            c.Screen.Text(11, TextFrame.BlankPage);
            c.PassHours(0);
            c.Next = CardNumber;
        }
    }

    private static void AttackTheGuards(CardContext c, int standing)
    {
        var agility = c.Random(3) + 1;
        var fighting = c.Random(5) + 4;
        // Integer division adds a quarter of PartyLoreLevel; for example, level 9 adds 2.
        var brutality = c.Random(3) + c.PartyLoreLevel() / 4 + 1;
        var result = c.RunBattle(
            83,
            c.Here + 111,
            new[] { 3, brutality, fighting, 0, agility, 1, -1, 3, 0 });
        var reputation = standing;
        // Standing above -40 drops by 40, so 10 becomes -30. Otherwise the value is passed to
        // ImproveRoll by value and written back unchanged.
        if (reputation > -40)
        {
            reputation -= 40;
        }
        else
        {
            c.ImproveRoll(reputation, -2, -7);
        }

        c.SetReputation(c.Here, reputation);
        // Renewed whatever the battle result, lowering later walk-in and befriend chances.
        c.Events.Renew(-2, c.Here, 0, 19, 1, 99, 0, 24, 0, 0);
        var enemyCount = 2000 / c.LocationQuery(c.Here, 2);
        // Results 0 and 1 renew event 18 with enemyCount. Result 3 sets CurrentLocation to -1
        // before card 12, and result 4 goes to card 13 after three hours.
        switch (result)
        {
            case 0:
                c.Screen.Text(12, TextFrame.BlankPage);
                c.PassHours(0);
                c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, enemyCount, 0, 0);
                c.Next = 6;
                break;
            case 1:
                c.ReportAway();
                c.Screen.Text(14, TextFrame.BlankPage);
                c.PassHours(1);
                c.Events.Renew(-2, c.Here, 30, 18, 1, 99, 0, enemyCount, 0, 0);
                c.Next = c.IsDaylight ? 9 : 10;
                break;
            case 2:
                c.ReportAway();
                c.Screen.Text(15, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = 115;
                break;
            case 3:
                c.Screen.Text(13, TextFrame.BlankPage);
                c.PassHours(0);
                c.State.CurrentLocation = -1;
                c.Next = 12;
                break;
            case 4:
                c.Screen.Text(16, TextFrame.BlankPage);
                c.PassHours(3);
                c.Next = 13;
                break;
        }

        // Runs for every result and uses the original standing: event 17 gets 240 at -75 or below,
        // and CardNumber, 120, otherwise.
        c.Events.Renew(-2, c.Here, 20, 17, 1, 99, 0, standing <= -75 ? 4 * 60 : CardNumber, 0, 0);
    }
}
