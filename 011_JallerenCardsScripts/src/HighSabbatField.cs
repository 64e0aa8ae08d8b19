/*
 * Runs card 322, the sabbat field, and keeps the sabbat's shared state in event facts under tag 1:
 * time (fact 8), alarm (fact 7), prayed (10) and feast spoiled (9). Run first sends the party away
 * if the sabbat is over or three time steps have passed. It then builds the menu and lets the
 * chosen line set c.Next. Last, it overrides c.Next with card 335 or 336 according to the alarm
 * level. The kitchen, hill and sentry cards add to the same alarm and time facts, so what happens
 * there decides when these redirects fire.
 */
using System;
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 322: the witches' sabbat on nearby fields.
/// </summary>
public sealed class HighSabbatField : Card
{
    private const int FieldPicture = 144;
    private const int DrunkNoblePicture = 158;
    private const int ServingWenchPicture = 159;
    private const int CooksPicture = 138;

    /// <summary>Event fact tag.</summary>
    private const int FactTag = 1;
    private const int AlarmFact = 7;
    private const int TimeFact = 8;
    private const int FeastSpoiledFact = 9;
    private const int PrayedFact = 10;
    private const int OverFact = 11;
    private const int UnmaskedFact = 17;
    private const int BaptismSeenFact = 30;
    private const int CultTurnsOnThem = 335;
    private const int AlarmRaised = 336;
    private const int SabbatEnds = 327;

    public override int Number => 322;

    public override int Run(CardContext c)
    {
        // Both checks run before anything is shown: an over fact sends the party to 330, and a
        // time value of 3 or more sends it to 327.
        if (c.Events.FactAnywhere(FactTag, OverFact))
            return 330;
        if (c.Events.FactValueAnywhere(FactTag, TimeFact) >= 3)
            return SabbatEnds;
        Show(c, FieldPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6);
        // The time fact is created only when none exists, so repeat visits keep the count already
        // reached.
        if (!c.Events.FactAnywhere(FactTag, TimeFact))
            c.Events.Create(0, c.Here, 0, 28,
                TimeFact, 0, 0, 72);
        c.SetCardItems();
        c.SetCardSaints(41, 53, 64, 135);
        menu[6] = c.SaintsUsable();
        // Once a prayer has been made, the saint line stays Shown even if SaintsUsable allowed it.
        if (c.Events.FactAnywhere(FactTag, PrayedFact))
            menu[6] = OptionState.Shown;
        if (c.Events.FactAnywhere(FactTag, BaptismSeenFact))
            menu[1] = OptionState.Shown;
        Func<OptionHint> safe = OptionHint.Saying("Success is assured.");
        menu.Run(
            new MenuLine(_ => WasteSomeTime(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(_ => c.Next = 324, safe),
            new MenuLine(_ => c.Next = 325, safe),
            new MenuLine(_ => GoToTheFeast(c, menu), safe),
            new MenuLine(_ => c.Next = 326, safe),
            new MenuLine(_ => LeaveTheSabbat(c), safe),
            new MenuLine(_ => Pray(c, menu), OptionHint.Saying("Select a person and a saint."),
                c.SaintPopupChanceHint),
            new MenuLine(_ => RefuseTheCook(c, menu), safe),
            new MenuLine(_ => HelpTheCook(c, menu), safe),
            new MenuLine(_ => ShowTheFieldAgain(c), safe));
        // When a menu action chose card 335, it is returned at once, and SavedCard and the alarm
        // checks are skipped.
        if (c.Next == CultTurnsOnThem)
            return c.Next;
        // SavedCard is stored before the alarm checks, so it keeps the card the menu chose even if
        // c.Next is then redirected.
        c.State.SavedCard = c.Next;
        // Alarm 6 without the unmasked fact goes to 335. With that fact, 6 is under the threshold
        // of 10 (the value of PrayedFact) and c.Next stays; alarm 12 with it goes to 336.
        if (Alarm(c) >= 5 && !c.Events.FactAnywhere(FactTag, UnmaskedFact)) c.Next = CultTurnsOnThem;
        else if (Alarm(c) >= PrayedFact) c.Next = AlarmRaised;
        return c.Next;
    }

    private static int Alarm(CardContext c)
        => c.Events.FactValueAnywhere(FactTag, AlarmFact);

    /// <summary>
    /// Adds amount, which may be negative, to the fact's value through EventUpdate.Add.
    /// </summary>
    private static void AddToFact(CardContext c, int fact, int amount)
        => c.Events.Update(-1, -1, 28, fact, amount, 1, EventUpdate.Add);

    private void WasteSomeTime(CardContext c)
    {
        // Each wait adds one time step and three hours, so the third wait reaches the value 3 that
        // sends the party to 327, both here and at the top of Run.
        AddToFact(c, TimeFact, 1);
        c.PassHours(3);
        c.State.SavedCard = Number;
        if (Alarm(c) >= 5 && !c.Events.FactAnywhere(FactTag, UnmaskedFact)) c.Next = CultTurnsOnThem;
        else if (Alarm(c) >= PrayedFact) c.Next = AlarmRaised;
        else if (c.Events.FactValueAnywhere(FactTag, TimeFact) >= 3) c.Next = SabbatEnds;
    }

    private static void GoToTheFeast(CardContext c, CardMenu menu)
    {
        // SabbatFeastKitchen's SpoilTheFeast creates the feast fact; until then this line leads to
        // that kitchen card, 323.
        if (!c.Events.FactAnywhere(FactTag, FeastSpoiledFact))
        {
            c.Next = 323;
            return;
        }
        menu.Offer(6, 7, 8);
    }

    private static void LeaveTheSabbat(CardContext c)
    {
        c.Screen.Text(1);
        c.AddSkill(-2, 9, -3);
        c.AddAttribute(-2, 6, -20);
        var place = c.HerePlace;
        // The place's arrival card becomes 317, the blighted wood card; if there is no place, this
        // step is skipped.
        if (place is not null) place.ArrivalCard = 317;
        c.State.CurrentLocation = -1;
        c.Next = 12;
    }

    private static void Pray(CardContext c, CardMenu menu)
    {
        int saint = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A cancelled call returns before the prayed fact is created, so the party may try again.
        if (saint == -1) return;
        if (saint == 0)
        {
            c.Screen.Text(4);
        }
        else
        {
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                    ShowPicture(c, DrunkNoblePicture);
                    c.Screen.Text(2);
                    break;
                case 2:
                case 3:
                    ShowPicture(c, ServingWenchPicture);
                    c.Screen.Text(3);
                    break;
            }
            ShowPicture(c, FieldPicture);
            c.Screen.Text(5);
        }
        // The fact is created whether or not the saint answered, so Run keeps the saint line Shown
        // for as long as the fact is found.
        c.Events.Create(0, c.Here, 0, 28,
            PrayedFact, 0, 0, 72);
        menu[6] = OptionState.Shown;
    }

    private static void BackToTheField(CardContext c, CardMenu menu)
    {
        // Restores the field lines and recomputes menu[6] from SaintsUsable, which drops any Shown
        // state set by a prayer.
        menu.Offer(0, 0, 1, 2, 3, 4, 5);
        menu[6] = c.SaintsUsable();
    }

    private static void RefuseTheCook(CardContext c, CardMenu menu)
    {
        AddToFact(c, AlarmFact, 1);
        BackToTheField(c, menu);
        // Puts back the Shown state that BackToTheField just cleared, when a prayer was already
        // made.
        if (c.Events.FactAnywhere(FactTag, PrayedFact)) menu[6] = OptionState.Shown;
    }

    private static void HelpTheCook(CardContext c, CardMenu menu)
    {
        // Helping costs a time step but lowers the alarm by one.
        AddToFact(c, TimeFact, 1);
        AddToFact(c, AlarmFact, -1);
        ShowPicture(c, CooksPicture);
        c.Screen.Text(7);
        ShowPicture(c, FieldPicture);
        BackToTheField(c, menu);
    }

    private static void ShowTheFieldAgain(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 98;
    }
}
