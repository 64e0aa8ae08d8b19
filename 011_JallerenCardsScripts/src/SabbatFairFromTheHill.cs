using System;
using Jalleren.Core;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 318: the witches' sabbat seen from a nearby hill.
/// </summary>
public sealed class SabbatFairFromTheHill : Card
{
    private const int FairPicture = 144;
    private const int PathPicture = 140;
    private const int HeavenlyLightPicture = 90;

    /// <summary>Event fact tag.</summary>
    private const int FactTag = 1;
    private const int AlarmFact = 7;
    private const int TravellersMetFact = 21;

    public override int Number => 318;

    public override int Run(CardContext c)
    {
        Show(c, FairPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2);
        // The alarm fact is created at 0 only when absent, so alarm gathered on other sabbat cards
        // is kept.
        if (!c.Events.FactAnywhere(FactTag, AlarmFact))
            c.Events.Create(0, c.Here, 0, 28,
                AlarmFact, 0, 0, 72);
        // Once the path has been visited, the path line is set to Shown.
        if (c.Events.FactAnywhere(FactTag, TravellersMetFact))
            menu[0] = OptionState.Shown;
        c.SetCardItems();
        c.SetCardSaints(5, 46, 65, 129);
        // The saint line is slot 9. It is set from SaintsUsable and marked Shown after any call
        // that is not cancelled.
        menu[9] = c.SaintsUsable();
        Func<OptionHint> safe = OptionHint.Saying("Success is assured.");
        return menu.Run(
            new MenuLine(_ => GoDownToThePath(c, menu), safe),
            new MenuLine(_ => c.Next = 321, safe),
            new MenuLine(_ => c.Next = 12, safe),
            new MenuLine(_ => WaitForTheTravellers(c, menu), safe),
            new MenuLine(_ => c.Next = 319, safe),
            new MenuLine(_ => TheyFlee(c, menu), safe),
            new MenuLine(_ =>
            {
                c.Screen.Text(4);
                RaiseTheAlarm(c, 1);
                c.Next = 320;
            }, safe),
            new MenuLine(_ =>
            {
                c.Screen.Text(5);
                c.Next = 320;
            }, safe),
            new MenuLine(_ => AttackTheTravellers(c, menu),
                OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(_ => CallASaint(c, menu), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint));
    }

    /// <summary>Raises the alarm by <paramref name="amount"/>.</summary>
    private static void RaiseTheAlarm(CardContext c, int amount)
        => c.Events.Update(-1, -1, 28, AlarmFact, amount, 1, EventUpdate.Add);

    private static void GoDownToThePath(CardContext c, CardMenu menu)
    {
        menu.Offer(1, 3, 4);
        ShowPicture(c, PathPicture);
        c.Events.Create(0, c.Here, 0, 28,
            TravellersMetFact, 0, 0, 24);
    }

    private static void WaitForTheTravellers(CardContext c, CardMenu menu)
    {
        menu.Offer(2, 5, 6, 7, 8);
        // Recomputed here because the saint line is among the lines offered while waiting for the
        // travellers.
        menu[9] = c.SaintsUsable();
        ShowPicture(c, PathPicture);
    }

    private static void BackToTheHill(CardContext c, CardMenu menu)
    {
        menu.Offer(0, 1, 2);
        // Marks the path line Shown every time the party comes back from the path.
        menu[0] = OptionState.Shown;
        ShowPicture(c, FairPicture);
    }

    private static void TheyFlee(CardContext c, CardMenu menu)
    {
        ShowPicture(c, PathPicture);
        c.Screen.Text(3);
        // Letting the travellers flee costs 2 alarm.
        RaiseTheAlarm(c, 2);
        BackToTheHill(c, menu);
    }

    private static void AttackTheTravellers(CardContext c, CardMenu menu)
    {
        // The other fights pass a random count in this position; this one passes a fixed 4.
        int outcome = c.RunBattle(70, -1,
            [3, 1, 4, -1, 0, 0, -1, 0, 0]);
        // A loss costs 3 alarm. A win costs no alarm but passes an hour and creates fact 6. Every
        // outcome, including any with no case, returns to the hill set.
        switch (outcome)
        {
            case 2:
            case 3:
            case 4:
                c.RejoinAway();
                c.Screen.Text(7);
                RaiseTheAlarm(c, 3);
                break;
            case 0:
            case 1:
                c.Screen.Text(6);
                c.PassHours(1);
                c.Events.Create(0, 0, 95,
                    28, 6, 0, 0, 72);
                break;
        }
        BackToTheHill(c, menu);
    }

    private static void CallASaint(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (saint == -1) return;
        // A nonzero result is the answered branch and leads to card 320; a zero result costs 2
        // alarm and keeps the party here.
        if (saint != 0)
        {
            ShowPicture(c, HeavenlyLightPicture);
            c.Screen.Text(8);
            c.Next = 320;
        }
        else
        {
            c.Screen.Text(9);
            RaiseTheAlarm(c, 2);
        }
        menu[9] = OptionState.Shown;
    }
}
