/*
 * Runs the arrival at a harbour. After possible early redirects, Run fills a ten-option menu whose
 * states LookAtThePort derives from the current place, and each handler sets Next to a follow-up
 * card or back to Number to try again. Options 0–4 are ways ashore (jump, toll, talk, sneak,
 * pray). Options 5–8 sail to neighbouring ports listed by PortWords, reloading the city and
 * recomputing the menu in place. The toll and talk chances depend on HereQuery(0) and on events 17
 * and 18 at this place, and block 2 sets toll, talk, sneak and prayer to Shown.
 */
using Jalleren.Cards;
using System;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Arrival by boat: choose fair and foul methods to leave the ship
/// </summary>
public sealed class ArrivalByBoat : Card
{
    /// <summary>
    /// City words used to find neighbouring ports; index i maps to menu option 5 + i.
    /// </summary>
    private static readonly int[] PortWords = [74, 76, 78, 80, 82];

    private const int WharfPicture = 220;
    private const int DocksPicture = 68;
    private const int GuardsPicture = 33;
    private const int ChasePicture = 46;

    public override int Number => 90;

    public override int Run(CardContext c)
    {
        int previous = c.PreviousCard;
        // Arriving from card 1 or 10 skips the wharf entirely: card 10 at night, card 9 by day.
        if (previous is 1 or 10)
        {
            if (!c.IsDaylight) return 10;
            return 9;
        }

        // One roll in five diverts to card 282, except straight after it, so the detour cannot
        // repeat back to back.
        if (c.Random(5) == 0 && c.PreviousCard != 282)
            return 282;

        Show(c, WharfPicture);
        c.Next = Number;

        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu.Block = LookAtThePort(c, menu);

        c.SetCardSaints(50, 51, 103, 112);
        // Skipped in block 2 so that the Shown state set there for option 4 is kept.
        if (menu.Block != 2) menu[4] = c.SaintsUsable();

        // Option order: 0 jump, 1 toll, 2 talk, 3 sneak, 4 pray, 5–8 sail to ports 0–3, 9 does
        // nothing.
        return menu.Run(
            new(_ => JumpAshore(c), OptionHint.Saying("Success is assured.", -2)),
            new(chance => PayTheToll(c, chance), () => TollChance(c)),
            new(chance => TalkToTheWharfmaster(c, menu, chance), () => TalkChance(c)),
            new(chance => SneakAshore(c, chance), () => SneakChance(c)),
            new(_ => Pray(c), OptionHint.Saying("Select a person and a saint.", -2), () => c.SaintPopupHint()),
            new(_ => SailOn(c, menu, 0), OptionHint.Saying("Success is assured.", -2)),
            new(_ => SailOn(c, menu, 1), OptionHint.Saying("Success is assured.", -2)),
            new(_ => SailOn(c, menu, 2), OptionHint.Saying("Success is assured.", -2)),
            new(_ => SailOn(c, menu, 3), OptionHint.Saying("Success is assured.", -2)),
            new(_ => { }, OptionHint.Saying("Success is assured.", -2)));
    }

    private static int LookAtThePort(CardContext c, CardMenu menu)
    {
        // Names are loaded for the first four ports only, into Named[0..3].
        for (int i = 0; i < 4; i++)
        {
            int neighbour = c.City.Word(PortWords[i]);
            if (neighbour != -1) c.Variables.Named[i] = c.LocationName(neighbour);
        }

        // The toll in Money[0] is (LocationQuery(Here, 2) / 3 + 2) per member; e.g. 12 gives 6,
        // and 4 members pay 24. PayTheToll recomputes the same sum.
        c.Variables.Money[0] = Jalleren.Core.Economy.Money.From(0, 0, (c.LocationQuery(c.Here, 2) / 3 + 2) * c.PartySize);

        bool[] identified = new bool[5];
        int status = c.LocationQuery(c.Here, 32);
        int block;
        // Bit 1 of LocationQuery(Here, 32) takes priority over bit 2. With bit 1, ports are open
        // when (HereQuery(33) + day + i) mod 4 is 0. With bit 2, one port is picked with Random(4)
        // and options 1–4 are set Shown. With neither, the same sum is taken mod 3.
        if ((status & 1) != 0)
        {
            for (int i = 0; i < 5; i++) identified[i] = (c.HereQuery(33) + c.State.Date.Day + i) % 4 == 0;
            block = 1;
        }
        else if ((status & 2) != 0)
        {
            int home = c.Random(4);
            for (int i = 0; i < 5; i++) identified[i] = home == i;
            block = 2;
            menu[1] = menu[2] = menu[3] = menu[4] = OptionState.Shown;
        }
        else
        {
            // E.g. HereQuery(33)=5 and day 3: 8 + i is divisible by 3 for i = 1 and 4, so options
            // 6 and 9 are enabled.
            for (int i = 0; i < 5; i++) identified[i] = (c.HereQuery(33) + c.State.Date.Day + i) % 3 == 0;
            block = 0;
        }

        // Ports with no city word are hidden; the rest are Enabled when identified and Shown
        // otherwise.
        for (int i = 0; i < 5; i++)
            menu[5 + i] = c.City.Word(PortWords[i]) == -1
                ? OptionState.Hidden
                : identified[i] ? OptionState.Enabled : OptionState.Shown;

        return block;
    }

    private static void JumpAshore(CardContext c)
    {
        c.PassHours(2);
        ShowPicture(c, 51);                            // the landing picture. 46 is the chase
        c.Screen.Text(3);
        // Card 115 when either status bit is set, otherwise card 4.
        c.Next = ((sbyte)c.LocationQuery(c.Here, 32) & 1) != 0 || (c.LocationQuery(c.Here, 32) & 2) != 0 ? 115 : 4;
    }

    private static OptionHint TollChance(CardContext c)
    {
        int chance;
        // Zero when HereQuery(0) is -10 or lower, or when event 17 is here. Non-negative standing
        // gives 100; negative standing lowers the chance, doubled when event 18 is here. E.g. -8
        // with event 18 gives 84.
        if (c.HereQuery(0) > -10 && !c.EventAtHere(17))
        {
            int weight = c.EventAtHere(18) ? 2 : 1;
            chance = c.HereQuery(0) < 0 ? Math.Clamp(c.HereQuery(0) * weight + 100, 0, 100) : 100;
        }
        else chance = 0;
        return new(chance, "", -2);
    }
    private void PayTheToll(CardContext c, int chance)
    {
        if (c.Succeeds(chance))
        {
            // The same toll as Money[0]; the purse is charged only on success.
            var per = Jalleren.Core.Economy.Money.From(0, 0, (c.LocationQuery(c.Here, 2) / 3 + 2) * c.PartySize);
            c.State.Party.Purse = c.State.Party.Purse.Subtract(per);
            c.Next = c.IsDaylight ? 6 : 8;
        }
        else
        {
            // On failure the guards appear with text 4, then the wharf picture returns and the
            // party stays on this card.
            ShowPicture(c, GuardsPicture);
            c.Screen.Text(4);
            ShowPicture(c, WharfPicture);
            c.Next = Number;
        }
    }

    private static OptionHint TalkChance(CardContext c)
    {
        int chance = 0;
        if (c.HereQuery(0) > -10 && !c.EventAtHere(17) && !c.Hostile())
        {
            int social = Math.Max(c.Attribute(c.Leader, 5), c.Skill(c.Leader, 10));
            // Zero when standing is -10 or lower, event 17 is here or Hostile() is true. Otherwise
            // it is half the standing plus the leader's better of attribute 5 and skill 10; e.g.
            // 20 / 2 + 35 = 45.
            chance = Math.Clamp(c.HereQuery(0) / 2 + social, 0, 100);
        }
        return new(chance, "", c.Leader);
    }

    /// <summary>
    /// Charm attempt on the wharfmaster
    /// </summary>
    private void TalkToTheWharfmaster(CardContext c, CardMenu menu, int chance)
    {
        c.PassHours(1);
        // Spent after one attempt whatever the result, and the hour passes either way.
        menu[2] = OptionState.Shown;
        if (c.Succeeds(chance))
        {
            ShowPicture(c, DocksPicture);
            c.Screen.Text(5);
            c.AdjustReputation(c.Here, 2, 4);
            c.Next = c.IsDaylight ? 9 : 10;
        }
        else
        {
            // With standing at -10 or lower, failure brings the guards (text 4) instead of text 6.
            if (c.HereQuery(0) <= -10)
            {
                ShowPicture(c, GuardsPicture);
                c.Screen.Text(4);
            }
            else
            {
                ShowPicture(c, DocksPicture);
                c.Screen.Text(6);
            }
            ShowPicture(c, WharfPicture);
            c.Next = Number;
        }
    }

    private static OptionHint SneakChance(CardContext c)
    {
        int stealth = c.PartyAverageSkill(15);
        int sweepers = c.PartyAverageSkill(16);
        // The party's average skill 15 is the base; if average skill 16 is higher, half the gap is
        // added. E.g. 30 and 50 give 40, clamped to 0–99.
        return new(Math.Clamp(sweepers <= stealth ? stealth : (sweepers - stealth) / 2 + stealth, 0, 99), "", -2);
    }

    private static void SneakAshore(CardContext c, int chance)
    {
        // By day the party first waits until hour 21, before the roll.
        if (c.IsDaylight) c.PassHours(Jalleren.Core.Time.TimeOfDay.HoursUntil(c.State.Date.Hour, 21));
        if (c.Succeeds(chance))
        {
            c.PartyMaxAttribute(2);
            // Chosen[0] takes BestMember right after PartyMaxAttribute(2), for text 7.
            c.Variables.Chosen[0] = c.BestMember;
            ShowPicture(c, ChasePicture);
            c.Screen.Text(7);
            // Skill 15 is practised on both outcomes, with 7 here and 0 on failure as the third
            // argument.
            c.PracticeSkill(-2, 15, 7, 10, 0);
            c.Next = 10;
        }
        else
        {
            c.PassHours(1);
            ShowPicture(c, ChasePicture);
            c.Screen.Text(8);
            c.PracticeSkill(-2, 15, 0, 10, 0);
            // Failure costs another hour and leads to card 1.
            c.Next = 1;
        }
    }
    private void Pray(CardContext c)
    {
        int r = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // -1 means no saint was invoked, so no time passes and the card is unchanged.
        if (r == -1) return;
        c.PassHours(1);
        c.Variables.Chosen[0] = c.MenuMember;
        // Any result other than 1 counts as failure.
        if (r == 1)
        {
            c.AdjustReputation(c.Here, 10, 10);
            ShowPicture(c, ChasePicture);
            c.Screen.Text(9);
            c.Next = c.IsDaylight ? 9 : 10;
        }
        else
        {
            ShowPicture(c, DocksPicture);
            c.Screen.Text(10);
            ShowPicture(c, WharfPicture);
            c.Next = Number;
        }
    }

    private void SailOn(CardContext c, CardMenu menu, int port)
    {
        // Passes a random number of hours and moves to the chosen port; after LoadCity, PortWords
        // resolves against the new city.
        c.PassHours(c.Random(12));
        int to = c.City.Word(PortWords[port]);
        c.State.CurrentLocation = to;
        c.LoadCity(to);
        // Repeats Run's setup for the new port.
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        menu.Block = LookAtThePort(c, menu);
        if (menu.Block != 2) menu[4] = c.SaintsUsable();
        c.Next = Number;
    }
}
