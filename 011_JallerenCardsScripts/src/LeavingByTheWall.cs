/*
 * Runs the scene at a town wall: Run works out which of ten escape rows are enabled, shown or
 * hidden, prices a bribe, and hands the menu one action per row. Routes come in two sets for
 * parties with and without mounts, and each successful crawl, bribe, climb or sneak strips items
 * flagged as mounts before reaching the overland map. Each route action returns true when it
 * failed, and its menu line then marks that row Shown. Failures leave timed events here (stuck in
 * the sewer, a refused bribe, a watched wall) that the next Run reads to restrict the same routes,
 * and c.Next is set to this card first so an unchanged Next means staying.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 59 — LeavingByTheWall.</summary>
public sealed class LeavingByTheWall : Card
{
    public const int CardNumber = 59;
    private const int Picture = 280;
    private const int ApproachPicture = 4;
    private const int ChasePicture = 46;
    private const int DoubtPicture = 16;
    private const int TowerPicture = 32;
    private const int SewerGratePicture = 42;
    private const int SewerStuckPicture = 43;
    private const int WallPicture = 65;
    private const int WaitPicture = 281;
    private const int WallWatchedPicture = 296;
    private const int AllWellPicture = 286;
    private const int OverlandMap = 12;
    private const int Outside = 1;
    private const int LeavingByTheGate = 58;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int SewerStuck = 16;
    private const int Banned = 17;
    private const int WallWatched = 15;
    private const int BribeRefused = 34;
    private const int Unrest = 19;
    private const int Strength = 1;
    private const int Agility = 2;
    private const int Stealth = 15;
    private const int Rope = 59;
    private const uint Mounts = 0x2000u; // bit 13
    /// <summary>
    /// Hour that WaitUntilHour runs to when a route waits for dark.
    /// </summary>
    private const int DarkHour = 19;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);

        // One state per menu row; all start Enabled, the checks below only lower them, and Hidden
        // is applied last so it wins over Shown.
        var items = new OptionState[10];
        Array.Fill(items, OptionState.Enabled);

        c.StandingSeen = c.HereQuery(0);
        // Being stuck in the sewer affects both sewer rows, whichever set is offered.
        if (c.EventAtHere(SewerStuck))
        {
            items[0] = OptionState.Shown;
            items[1] = OptionState.Shown;
        }
        if (c.EventAtHere(BribeRefused)) items[2] = OptionState.Shown;
        if (!c.PartyAllWell()) items[3] = OptionState.Shown;        // not everyone's well

        // This reputation value is what the rest of the card sees in StandingSeen, replacing the
        // HereQuery(0) value read above.
        c.StandingSeen = c.Reputation(c.Here);
        // Normally scales with party size and HereQuery(2): four members with HereQuery(2) of 9
        // pay 4 * (3 + 1) * 2 = 32. Negative standing replaces that with (100 - standing) / 33, so
        // -50 gives 4, and unrest doubles either result, to 8 here.
        int bribe = c.PartySize * (c.HereQuery(2) / 3 + 1) * 2;
        if (c.StandingSeen < 0)
            bribe = (100 - c.StandingSeen) / 33;
        if (c.EventAtHere(Unrest))                       // unrest doubles the cost
            bribe <<= 1;

        // The price goes in Money.From's third unit and is kept in Variables.Money[0]; the bribe
        // line gets the same value through its closure.
        Money bribeCost = Money.From(0, 0, bribe);
        c.Variables.Money[0] = bribeCost;
        if (c.State.Party.Purse < bribeCost) items[2] = OptionState.Shown;   // can't afford it

        if (c.CountItems(-2, Rope) == 0)
        {
            items[3] = OptionState.Shown;               // Lower yourself down by a rope
            items[4] = OptionState.Shown;               // same
        }

        // A watched wall marks the bribe, both rope rows and row 5 Shown.
        if (c.EventAtHere(WallWatched))
        {
            items[2] = OptionState.Shown;
            items[3] = OptionState.Shown;
            items[4] = OptionState.Shown;
            items[5] = OptionState.Shown;               // Sneak past the shifts
        }

        // With mounts along, the other set of routes is offered.
        if (c.CountItemsWithFlags(-2, Mounts) != 0)
        {
            items[0] = OptionState.Hidden;
            items[3] = OptionState.Hidden;
            items[5] = OptionState.Hidden;
        }
        else
        {
            items[1] = OptionState.Hidden;
            items[4] = OptionState.Hidden;
            items[6] = OptionState.Hidden;
        }

        c.SetCardItems(Array.Empty<int>());
        c.SetCardSaints(new[] { 21, 89, 97 });
        // Row 8 follows whether any of the three saints can be called; rows 7 and 9 stay Enabled.
        items[8] = c.SaintsUsable();

        var menu = Menu(c, 0);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i <= 9; i++)
            menu[i] = items[i];
        c.Next = Number;

        // A failing action returns true and its row is lowered to Shown for the rest of this menu;
        // row 7 goes to the gate card after an hour, and row 9 picks a side-street card by
        // daylight.
        return menu.Run(
            new MenuLine(chance => { if (CrawlThroughTheSewer(c, chance)) menu[0] = OptionState.Shown; },
                () => StrongestChance(c)),
            new MenuLine(chance => { if (CrawlThroughTheSewer(c, chance)) menu[1] = OptionState.Shown; },
                () => StrongestChance(c)),
            new MenuLine(() => { if (BribeAGuard(c, bribeCost)) menu[2] = OptionState.Shown; },
                OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(chance => { if (ClimbDownARope(c, chance)) menu[3] = OptionState.Shown; },
                () => StealthChance(c)),
            new MenuLine(chance => { if (WaitAndClimbDownARope(c, chance)) menu[4] = OptionState.Shown; },
                () => StealthChance(c)),
            new MenuLine(chance => { if (SneakOverTheWall(c, chance, false)) menu[5] = OptionState.Shown; },
                () => StealthChance(c)),
            new MenuLine(chance => { if (SneakOverTheWall(c, chance, true)) menu[6] = OptionState.Shown; },
                () => StealthChance(c)),
            new MenuLine(() => { c.PassHours(1); c.Next = LeavingByTheGate; },
                OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => CallUponASaint(c),
                OptionHint.Saying("Select a person and a saint.", -2),
                () => SaintChance(c)),
            new MenuLine(() => c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight,
                OptionHint.Saying("Success is assured.", -2))
        );
    }

    // ----- crawl through the sewer (Strength or Agility) --------------------

    private static OptionHint StrongestChance(CardContext c)
    {
        // Picks the member with the highest agility plus strength; the strict comparison keeps the
        // first of any tie, and if nobody scores above 0, Chosen[0] keeps its earlier value.
        int power = 0;
        for (int member = 0; c.PartySize > member; member++)
        {
            if (c.Attribute(member, Agility) + c.Attribute(member, Strength) > power)
            {
                power = c.Attribute(member, Agility) + c.Attribute(member, Strength);
                c.Variables.Chosen[0] = member;
            }
        }

        // Eight tenths of the best sum, capped at 99: agility 30 and strength 25 give 55, and 440
        // / 10 = 44.
        return OptionHint.ChanceOf(System.Math.Clamp((power << 3) / SideStreetAtNight, 0, 99), c.Variables.Chosen[0]);
    }

    private static bool CrawlThroughTheSewer(CardContext c, int chance)
    {
        // Strict less-than here, while the rope and wall routes succeed on less-or-equal.
        if (c.Random(100) < chance)
        {
            Card.ShowPicture(c, SewerGratePicture);
            c.Screen.Text(1, TextFrame.OnPicture);
            c.RemoveItemsWithFlags(-2, Mounts);
            c.Next = OverlandMap;
            return false;
        }

        // The stuck event is tied to the member StrongestChance chose; on the next Run it marks
        // both sewer rows Shown.
        c.Events.Create(c.Variables.Chosen[0], c.Here, 0, SewerStuck, 3, 99, 0, 500, 0, 0);
        // Only a party with positive standing loses reputation for getting stuck.
        if (c.StandingSeen > 0)
            c.AdjustReputation(c.Here, -2, -4);

        // Time lost grows with HereQuery(2): a value of 9 costs three hours.
        c.PassHours(c.HereQuery(2) / 3);

        Card.ShowPicture(c, SewerStuckPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        c.Next = CardNumber;
        return true;
    }

    // ----- bribe a guard ----------------------------------------------------

    private static bool BribeAGuard(CardContext c, Money bribe)
    {
        // Accepted only while standing is above -10 and no ban is in force, and only then is the
        // price taken from the purse.
        if (c.StandingSeen > -10 && !c.EventAtHere(Banned))
        {
            c.State.Party.Purse = c.State.Party.Purse.Subtract(bribe);
            Card.ShowPicture(c, ApproachPicture);
            c.Screen.Text(3, TextFrame.OnPicture);
            c.PassHours(1);
            c.RemoveItemsWithFlags(-2, Mounts);
            c.Next = OverlandMap;
            return false;
        }

        Card.ShowPicture(c, ChasePicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        // The refusal event marks the bribe row Shown on later runs, and the party is sent outside
        // with no time passed.
        c.Events.Create(-2, c.Here, 0, BribeRefused, 1, 99, 0, 48, 0, 0);
        c.PassHours(0);
        c.Next = Outside;
        return true;
    }

    // ----- lower yourself down by a rope (Stealth) --------------------------

    private static OptionHint StealthChance(CardContext c)
    {
        // Uses the party's lowest stealth, so the weakest climber sets the odds, while the hint
        // names BestMember; unrest halves it, 40 becoming 20, with no clamp.
        int stealth = c.PartyMinSkill(Stealth);
        c.Variables.Chosen[0] = (byte)c.BestMember;
        if (c.EventAtHere(Unrest))
            stealth /= 2;

        return OptionHint.ChanceOf(stealth, c.Variables.Chosen[0]);
    }

    private static bool ClimbDownARope(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            // The rope is spent only when the climb succeeds.
            c.TakeItem(-2, Rope);
            c.PracticeSkill(-2, Stealth, 7, SideStreetAtNight, 0);
            Card.ShowPicture(c, TowerPicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.RemoveItemsWithFlags(-2, Mounts);
            c.PassHours(3);
            c.Next = OverlandMap;
            return false;
        }

        return WallWatchedBack(c);
    }

    private static bool WaitAndClimbDownARope(CardContext c, int chance)
    {
        // In daylight the party first waits until hour 19, then rolls.
        if (c.IsDaylight)
        {
            Card.ShowPicture(c, WaitPicture);
            c.Screen.Text(OverlandMap, TextFrame.OnPicture);
            c.WaitUntilHour(DarkHour);
        }

        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(-2, Stealth, 7, SideStreetAtNight, 0);
            Card.ShowPicture(c, ChasePicture);
            c.Screen.Text(5, TextFrame.OnPicture);
            c.PassHours(3);
            c.RemoveItemsWithFlags(-2, Mounts);
            c.Next = OverlandMap;
            return false;
        }

        return WallWatchedBack(c);
    }

    /// <summary>
    /// Shared failure for both rope routes: an hour passes, the wall-watched event is renewed so
    /// the next Run marks rows 2 to 5 Shown, the party stays on this card, and returning true marks
    /// the tried row.
    /// </summary>
    private static bool WallWatchedBack(CardContext c)
    {
        Card.ShowPicture(c, WallWatchedPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.PassHours(1);
        c.Events.Renew(-2, c.Here, 0, WallWatched, 1, 99, 0, 24, 0, 0);
        Card.ShowPicture(c, Picture);
        c.Next = CardNumber;
        return true;
    }

    // ----- sneak past the sentries (Stealth) --------------------------------

    /// <summary>Goes over the wall, after dark when <paramref name="waitsForDark"/> is set; on success each member
    /// whose agility falls short of the roll is hurt, on failure the watch is alerted and the party sent back.</summary>
    private static bool SneakOverTheWall(CardContext c, int chance, bool waitsForDark)
    {
        int injured = 0;
        // The roll is drawn before any waiting and also sets the injury threshold below.
        int roll = c.Random(100);

        if (waitsForDark && c.IsDaylight)
        {
            Card.ShowPicture(c, WaitPicture);
            c.Screen.Text(OverlandMap, TextFrame.OnPicture);
            c.WaitUntilHour(DarkHour);
        }

        if (roll <= chance)
        {
            c.PracticeSkill(-2, Stealth, 1, SideStreetAtNight, 0);
            for (int member = 0; member < c.PartySize; member++)
            {
                // Only Able members risk injury: with a roll of 50, agility 16 gives 48 and is
                // hurt, agility 17 gives 51 and is not.
                if (c.Status(member) == CharacterStatus.Able && c.EffectiveAgility(member) * 3 < roll)
                {
                    c.Injure(member, 0, 0, 5);
                    injured++;
                }
            }

            // The text shown depends on how many were hurt: none, one, or more.
            if (injured == 0)
            {
                Card.ShowPicture(c, AllWellPicture);
                c.Screen.Text(7, TextFrame.OnPicture);
            }
            else if (injured == 1)
            {
                Card.ShowPicture(c, WallPicture);
                c.Screen.Text(8, TextFrame.OnPicture);
            }
            else
            {
                Card.ShowPicture(c, WallPicture);
                c.Screen.Text(9, TextFrame.OnPicture);
            }

            c.RemoveItemsWithFlags(-2, Mounts);
            c.PassHours(3);
            c.Next = OverlandMap;
            return false;
        }

        // Failure does what WallWatchedBack does and also practises stealth, with 0 as the third
        // argument.
        Card.ShowPicture(c, WallWatchedPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        c.PassHours(1);
        c.PracticeSkill(-2, Stealth, 0, SideStreetAtNight, 0);
        c.Events.Renew(-2, c.Here, 0, WallWatched, 1, 99, 0, 24, 0, 0);
        Card.ShowPicture(c, Picture);
        c.Next = CardNumber;
        return true;
    }

    // ----- call upon a saint (Piety) ---------------------------------------

    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];
        int low = c.SaintChanceLow(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, saint)), -2);
    }

    private static void CallUponASaint(CardContext c)
    {
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // A result of -1 returns with nothing changed, so the party stays at this card.
        if (result == -1) return;

        switch (c.MenuSlot)
        {
            case 0: c.NameToSlot(1, 21, 0); break;
            case 1: c.NameToSlot(1, 89, 0); break;
            case 2: c.NameToSlot(1, 97, 0); break;
        }

        // A successful invocation moves to the overland map after an hour without touching
        // reputation or mount items.
        if (result != 0)
        {
            Card.ShowPicture(c, ApproachPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = OverlandMap;
        }
        else
        {
            Card.ShowPicture(c, DoubtPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            c.PassHours(1);
            Card.ShowPicture(c, Picture);
            c.Next = CardNumber;
        }
    }
}
