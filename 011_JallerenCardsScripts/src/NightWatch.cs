/*
 * Street encounter with the night watch, card 60. Run sets a curfew event, prices the fine from
 * local standing, a location value, the purse and the number of present members, and enables the
 * options the party can use. Paying, running, throwing a potion, praying or drawing weapons each
 * either leave the card or, on a failed roll, set a menu block, mark the tried option as only
 * shown and stay on this card for another choice. A lost standoff leads into FightTheWatch, where
 * the battle result sets where the party goes and every fight lowers reputation and adds events at
 * this location.
 */
using System;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

public sealed class NightWatch : Card
{
    private const int StreetPicture = 44;
    private const int ChasePicture = 46;
    private const int SunlightPicture = 45;
    private const int FleeingWatchPicture = 8;
    private const int Curfew = 64;

    public override int Number => 60;

    public override int Run(CardContext c)
    {
        Show(c, StreetPicture);
        c.Next = Number;
        // OpeningText is evaluated before the curfew event below is created, so text 2 reflects a
        // curfew left by an earlier visit.
        var menu = Menu(c, OpeningText(c));
        menu.Enable(0, 1, 2, 3, 4);
        c.EventHere(Curfew, 7);
        // Fine = (standing / -50 + HereQuery(2) + purse Florins + 1) x present members; standing
        // -100, HereQuery(2) 3, 10 Florins and 4 members give (2 + 3 + 10 + 1) x 4 = 64.
        var payment = Money.From(0, 0, (c.HereQuery(0) / -50 + c.HereQuery(2) + c.State.Party.Purse.Florins + 1) * c.PresentCount());
        c.Variables.Money[0] = payment;
        // Paying is enabled only if the purse covers the fine, otherwise it is only shown.
        menu[0] = c.State.Party.Purse >= payment ? OptionState.Enabled : OptionState.Shown;
        c.SetCardItems(95, 101, 97, 102);
        c.SetCardSaints(111, 49, 87, 100);
        menu[2] = c.ItemsUsable();
        menu[3] = c.SaintsUsable();
        return menu.Run(new MenuLine(_ => PayTheFine(c), () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(chance => RunAway(c, menu, chance), () => new OptionHint((c.PartyMinEffectiveAgility() + c.PartyMaxSkill(16)) / 2, "", -2)),
            new MenuLine(chance => ThrowAPotion(c, menu, chance), OptionHint.Saying("Success is assured.", -2), () => c.MemberPopupHint("Success is assured.")),
            new MenuLine(_ => Pray(c, menu), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(_ => DrawWeapons(c), OptionHint.Saying("Enter Combat", -2)),
            new MenuLine(_ => ShowFirstTextAndLeave(c, 1), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => ShowFirstTextAndLeave(c, 0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => ShowFirstTextAndLeave(c, 0), () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => ShowFirstTextAndLeave(c, 0), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => ShowFirstTextAndLeave(c, 0), OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// Shows text 0, passes the given hours and leaves to card 4.
    /// </summary>
    private static void ShowFirstTextAndLeave(CardContext c, int hours)
    {
        c.Screen.Text(0, TextFrame.OnPicture);
        c.PassHours(hours);
        c.Next = 4;
    }

    private static int OpeningText(CardContext c)
    {
        // Arriving from card 22 or 34 picks text 1; otherwise an existing curfew event picks text
        // 2, else text 0.
        var fromCity = c.PreviousCard == 22 || c.PreviousCard == 34;
        return fromCity
            ? 1
            : c.EventAtHere(Curfew) ? 2 : 0;
    }

    private static int StreetAfterEscape(CardContext c) =>
        c.IsDaylight
            ? 9
            : 10;

    /// <summary>
    /// Pays the amount Run stored in Money[0] and returns to SavedCard.
    /// </summary>
    private static void PayTheFine(CardContext c)
    {
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        c.PassHours(1);
        c.Next = c.SavedCard;
    }

    private void RunAway(CardContext c, CardMenu menu, int chance)
    {
        var skillNr = 16;
        if (c.Succeeds(chance))
        {
            // Escaping costs 1 to 2 reputation here and practises skill 16 with 7; a failure
            // practises with 0.
            c.AdjustReputation(c.Here, -1, -2);
            c.PracticeSkill(-2, skillNr, 7, 5, -1);
            c.PassHours(1);
            ShowPicture(c, ChasePicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.Next = StreetAfterEscape(c);
        }
        else
        {
            c.PracticeSkill(-2, skillNr, 0, 5, -1);
            ShowPicture(c, ChasePicture);
            // On failure the menu block is set, the run option is only shown so it cannot be tried
            // again, and Next stays on this card for another choice.
            menu.Block = 4;
            // The result is discarded; the call comes before BestMember is read into Chosen[0].
            c.PartyMinEffectiveAgility();
            c.Variables.Chosen[0] = c.BestMember;
            menu[1] = OptionState.Shown;
            c.Next = Number;
        }
    }

    private void ThrowAPotion(CardContext c, CardMenu menu, int chance)
    {
        // The chosen item is taken before the roll, so it is spent whether or not the throw works;
        // a negative chance counts as success.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (chance < 0 || c.Succeeds(chance))
        {
            c.AdjustReputation(c.Here, 1, 3);
            ShowPicture(c, ChasePicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = StreetAfterEscape(c);
        }
        else
        {
            ShowPicture(c, ChasePicture);
            menu.Block = 12;
            c.PartyMinEffectiveAgility();
            c.Variables.Chosen[0] = c.BestMember;
            menu[2] = OptionState.Shown;
            c.Next = Number;
        }
    }

    private void Pray(CardContext c, CardMenu menu)
    {
        // -1 returns with no change; a non-zero blessing ends the encounter with 5 to 10
        // reputation; zero marks prayer as used and stays on the card.
        var blessing = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (blessing == -1)
        {
            return;
        }

        if (blessing != 0)
        {
            c.PassHours(1);
            c.AdjustReputation(c.Here, 5, 10);
            ShowPicture(c, SunlightPicture);
            c.Screen.Text(6, TextFrame.OnPicture);
            c.Next = c.SavedCard;
        }
        else
        {
            ShowPicture(c, StreetPicture);
            menu.Block = 13;
            c.Variables.Chosen[0] = c.MenuMember;
            menu[3] = OptionState.Shown;
            c.Next = Number;
        }
    }

    private static void DrawWeapons(CardContext c)
    {
        // Sum of |standing / 10|, average attribute 5 / 10, best weapon skill / 2 and PartyGet(4)
        // / 20; standing -200, attribute 50, weapon 80 and 200 give 20 + 5 + 40 + 10 = 75.
        var drawChance = Math.Abs(c.HereQuery(0) / 10) + c.PartyAverageAttribute(5) / 10 + c.BestWeaponSkill(-1) / 2 + c.PartyGet(4) / 20;
        // Below 75 the watch never backs down; above, the chance is capped at 90.
        if (drawChance < 75)
        {
            drawChance = 0;
        }

        drawChance = Math.Clamp(drawChance, 0, 90);
        if (c.Succeeds(drawChance))
        {
            ShowPicture(c, FleeingWatchPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.Next = c.SavedCard;
        }
        else
        {
            FightTheWatch(c);
        }

        // The hour is added after either outcome, including after a fight that has already passed
        // its own hours.
        c.PassHours(1);
    }

    private static void FightTheWatch(CardContext c)
    {
        // The guard type depends on the card the party came from; 06 and 08 are plain decimal
        // integers.
        var guards = c.PreviousCard switch
        {
            06 or 08 => 19,
            09 or 10 => 17,
            33 or 34 => 21,
            _ => 86,
        };

        var watchmen = c.Random(5) + 3;
        // Fights 3 to 7 watchmen, taking Random(5) + 3 as the count.
        var result = c.RunBattle(guards, c.PreviousCard + c.Here, 3, 1, watchmen, 0, 2, 1, -1, 0, 0);
        // Reputation drops by 15 to 25 whatever the battle result.
        c.AdjustReputation(c.Here, -15, -25);
        // 2000 divided by location value 2, with at least 1 to avoid division by zero; a value of
        // 40 gives 50.
        var costIncrease = 2000 / Math.Max(c.LocationQuery(c.Here, 2), 1);
        switch (result)
        {
            // Results 0 and 1 raise prices and return to SavedCard, 2 flees to the street, 3 and 4
            // go to card 13 after 3 hours; any other result only sets the events below.
            case 0:
                c.Variables.Chosen[0] = c.Leader;
                ShowPicture(c, 3);
                c.Screen.Text(8, TextFrame.OnPicture);
                PricesRiseAfterTheFight(c, costIncrease);
                c.PassHours(1);
                c.Next = c.SavedCard;
                break;
            case 1:
                c.ReportAway();
                ShowPicture(c, 59);
                c.Screen.Text(9, TextFrame.OnPicture);
                PricesRiseAfterTheFight(c, costIncrease);
                c.PassHours(1);
                c.Next = c.SavedCard;
                break;
            case 2:
                c.ReportAway();
                ShowPicture(c, 47);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = StreetAfterEscape(c);
                break;
            case 3:
            case 4:
                ShowPicture(c, 41);
                c.Screen.Text(11, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = 13;
                break;
        }

        // Event 17 gets 240 when standing is -75 or less, otherwise 120.
        c.EventHere(17, c.HereQuery(0) <= -75 ? 240 : 120);
    }

    /// <summary>
    /// Creates event type 18 at this location, passing the computed costIncrease as its hours
    /// argument.
    /// </summary>
    private static void PricesRiseAfterTheFight(CardContext c, int hours) =>
        c.Events.Create(-2, c.Here, 30, 18, 1, 99, 0, hours, 0, 0);
}
