/*
 * Runs the night-market card: it shows the scene, prices a bribe for the whole party, decides
 * which of ten options are enabled, shown or hidden, and dispatches the choice to a handler that
 * sets c.Next. Chance-taking handlers are paired with hint functions that compute a chance from
 * the party's stealth, lowered while the market alert is active. Handlers share state through
 * c.Variables (the bribe in Money[0], a member in Chosen[0]) and through the MarketAlert event
 * they set for later visits. Failed attempts store a resume card in SavedCard and jump to the
 * night-encounter card.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 22: the market at night.</summary>
public sealed class MarketAtNight : Card
{
    public const int CardNumber = 22;
    const string MsgName = "$Marke01";
    const int Picture = 49;
    const int PatrolPicture = 46, WatchPicture = 44, ShadowPicture = 8, TunnelPicture = 16, AlleyPicture = 3, GuardPicture = 10, SidePicture = 273;
    const int CityOutskirts = 4, MainStreet = 6, MainStreetAtNight = 8, SideStreet = 9, SideStreetAtNight = 10, Dungeon = 13, NightEncounter = 60, Stalls = 257;
    const int MarketAlert = 23, TurnedAway = 26, NoBribes = 25, WatchAlerted = 18, Banned = 17, CrimeReported = 19;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        c.Screen.Show(MsgName, PictureNames.Of(Picture));

        // Options 0–6 start enabled; the three back-outside lines, 7–9, start hidden.
        var o = new OptionState[] { OptionState.Enabled, OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
                                    OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
                                    OptionState.Hidden, OptionState.Hidden, OptionState.Hidden };
        // Per-person factor: query 2 minus a tenth of the standing last seen, floored at 4.
        int penalty = c.HereQuery(2) - c.StandingSeen / 10;
        if (penalty < 4)
            penalty = 4;
        // Example: three people, query 2 = 6 and standing 10 give penalty 5 and a cost of 3 × 5 ×
        // 24 = 360 pfennigs; a non-positive result falls back to 48.
        short cost = (short)(c.PartySize * penalty * 24);
        c.Variables.Money[0] = Money.FromPfennigs(cost <= 0 ? 48 : cost);          // bribing price
        // An unaffordable bribe drops from Enabled to Shown; a NoBribes event has the same effect.
        if (c.State.Party.Purse < c.Variables.Money[0])
            o[1] = OptionState.Shown;
        if (c.EventAtHere(TurnedAway)) o[0] = OptionState.Shown;
        if (c.EventAtHere(NoBribes)) o[1] = OptionState.Shown;

        // StandingSeen is refreshed only after the price is computed, so the price uses whatever
        // value was there before this card ran.
        c.StandingSeen = c.Reputation(c.Here);
        c.SetCardItems(95, 96, 97, 100);
        c.SetCardSaints(21, 35, 63, 80);
        // The potion and saint options take their state from the item and saint lists set just
        // above.
        o[2] = c.ItemsUsable();
        o[3] = c.SaintsUsable();

        var menu = Menu(c, c.EventAtHere(MarketAlert) ? 19 : 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i <= 9; i++) menu[i] = o[i];
        c.Next = CardNumber;

        return menu.Run(
            new MenuLine(chance => SneakIn(c, chance), () => StealthChance(c, 30)),
            new MenuLine(_ => PayTheWatch(c), () => BribeHint(c)),
            new MenuLine(chance => UseAPotion(c, chance), OptionHint.Saying("Select a person and a potion."), () => PotionChance(c, c.MenuSlot)),
            new MenuLine(_ => CallUponASaint(c), OptionHint.Saying("Select a person and a saint."), () => SaintChance(c)),
            new MenuLine(() => FightTheWatch(c), OptionHint.Saying("Enter Combat")),  // "Fight City Watch"
            new MenuLine(chance => SlipAway(c, chance, () => c.IsDaylight ? MainStreet : MainStreetAtNight, MainStreetAtNight), () => StealthChance(c, 50)),
            new MenuLine(chance => SlipAway(c, chance, () => c.IsDaylight ? SideStreet : SideStreetAtNight, SideStreetAtNight, true), () => LeastStealthChance(c)),
            BackOutside(c, () => OptionHint.ChanceOf(100, c.Leader)),
            BackOutside(c, OptionHint.Saying("Success is assured.")),
            BackOutside(c, OptionHint.Saying("Success is assured.")));
    }

    // ---------------------------------------------------------------- hints

    static bool Alert(CardContext c) => c.PriceEvents() == 1 || c.EventAtHere(MarketAlert);

    /// <summary>
    /// Takes the weakest stealth in the party, adds step, subtracts 20 under alert and clamps to
    /// 0–99, recording that member in Chosen[0]. E.g. stealth 40, 25 and 60 with step 30 give 55,
    /// or 35 under alert; an empty party keeps 100 and clamps to 99.
    /// </summary>
    static OptionHint StealthChance(CardContext c, int step)
    {
        int worst = 100;
        for (int member = 0; member < c.PartySize; member++)
        {
            int value = c.Skill(member, Skill.Stealth);
            // Strict < means a tie keeps the earlier member as chosen.
            if (value < worst) { worst = value; c.Variables.Chosen[0] = member; }
        }
        worst += step;
        if (Alert(c)) worst -= 20;
        return OptionHint.ChanceOf(Math.Clamp(worst, 0, 99), Leader.Unchanged);
    }

    /// <summary>
    /// Same rule as StealthChance with a fixed step of 55; e.g. a weakest stealth of 25 gives 80,
    /// or 60 under alert.
    /// </summary>
    static OptionHint LeastStealthChance(CardContext c)
    {
        int worst = 100;
        if (c.PartySize > 0)
        {
            worst = 100;
            for (int member = 0; member < c.PartySize; member++)
            {
                int value = c.Skill(member, Skill.Stealth);
                if (value < worst) { worst = value; c.Variables.Chosen[0] = member; }
            }
        }
        worst += 55;
        if (Alert(c)) worst -= 20;
        return OptionHint.ChanceOf(Math.Clamp(worst, 0, 99), Leader.Unchanged);
    }

    // ----------------------------------------------------------- 01 sneakin

    static void SneakIn(CardContext c, int chance)
    {
        // The roll is compared with <=, so a roll equal to the chance still succeeds.
        int roll = c.Random(100);
        if (roll <= chance)
        {
            c.PracticeSkill(Leader.Unchanged, Skill.Stealth, 1, 10);
            c.Next = Stalls;
        }
        else
        {
            Card.ShowPicture(c, PatrolPicture);
            // A near miss is a roll under twice the chance and below 95; e.g. with chance 40, roll
            // 70 escapes to the side street while roll 85 is spotted.
            if (chance * 2 > roll && roll < 95)
            {                                       // near miss: away with a decent start
                c.Screen.Text(2, TextFrame.OnPicture);
                c.EventHere(MarketAlert, 0, 72);
                c.PassHours(1);
                c.Next = SideStreetAtNight;
            }
            else
            {                                       // spotted
                c.Screen.Text(1, TextFrame.OnPicture);
                c.EventHere(TurnedAway, 12);
                c.EventHere(MarketAlert, 0, 32);
                // The stalls are stored as the resume card, as on every other failure path that
                // goes to the encounter card.
                c.State.SavedCard = Stalls;
                c.Next = NightEncounter;
            }
            // Runs on both failure branches, with 0 where the success path passes 1.
            c.PracticeSkill(Leader.Unchanged, Skill.Stealth, 0, 10);
        }
    }

    // -------------------------------------------------------- 02 bribe watch

    static OptionHint BribeHint(CardContext c)
    {
        // Overwrites StandingSeen with query 0 as a side effect of building the hint.
        c.StandingSeen = c.HereQuery(0);
        // Shown as a sure thing unless the place is hostile or standing is -10 or lower, in which
        // case the chance is 0.
        return c.Hostile() || c.StandingSeen <= -10 ? OptionHint.ChanceOf(0) : OptionHint.Say("Success is assured.");
    }

    static void PayTheWatch(CardContext c)
    {
        c.StandingSeen = c.HereQuery(0);
        // Same test as BribeHint; the price in Money[0] is the one computed when the card started.
        if (c.StandingSeen > -10 && !c.Hostile())
        {
            c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
            c.Screen.Text(9, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = Stalls;
        }
        else
        {
            Card.ShowPicture(c, WatchPicture);
            c.Screen.Text(10, TextFrame.OnPicture);
            c.EventHere(MarketAlert, 0, 72);
            c.State.SavedCard = Stalls;
            c.Next = NightEncounter;
        }
    }

    // ------------------------------------------------ 03/04 potion, saints

    static OptionHint PotionChance(CardContext c, int slot)
    {
        // Records the selected member rather than the weakest one, and the loop below leaves that
        // choice in place.
        c.Variables.Chosen[0] = c.MenuMember;
        // Slot 3 is a fixed 99%; slots outside 0–3 get a text hint instead of a chance.
        if (slot == 3)
            return OptionHint.ChanceOf(99);
        if (slot < 0 || slot > 3)
            return OptionHint.Say("screwed up.");
        // Slot 2 adds 75 to the lowest stealth, other slots 70. Under alert only 10 is lost here,
        // not 20.
        int bonus = slot == 2 ? 75 : 70;
        // Example: a weakest stealth of 25 in slot 0 gives 95, or 85 under alert; slot 2 gives
        // 100, which clamps to 99.
        int worst = 100;
        for (int member = 0; member < c.PartySize; member++)
        {
            int value = c.Skill(member, Skill.Stealth);
            if (value < worst) worst = value;
        }
        worst += bonus;
        if (Alert(c)) worst -= 10;
        return OptionHint.ChanceOf(Math.Clamp(worst, 0, 99), Leader.Unchanged);
    }

    static void UseAPotion(CardContext c, int chance)
    {
        // The item is taken before the roll, so it is used up whether or not the attempt works.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            // The slot chooses only the picture and text; the shared steps after the switch run
            // for every success.
            switch (c.MenuSlot)
            {
                case 0:
                    Card.ShowPicture(c, ShadowPicture);
                    c.Screen.Text(3, TextFrame.OnPicture);
                    break;
                case 1:
                    Card.ShowPicture(c, ShadowPicture);
                    c.Screen.Text(4, TextFrame.OnPicture);
                    break;
                case 2:
                    Card.ShowPicture(c, TunnelPicture);
                    c.Screen.Text(5, TextFrame.OnPicture);
                    break;
                case 3:
                    Card.ShowPicture(c, AlleyPicture);
                    c.Screen.Text(6, TextFrame.OnPicture);
                    c.EventHere(WatchAlerted, 100);
                    break;
            }
            c.PracticeSkill(Leader.Unchanged, Skill.Stealth, 1, 10);
            Card.ShowPicture(c, PatrolPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.EventHere(WatchAlerted, TunnelPicture);
            // The alert is set with 1 after slot 3 and 0 after any other slot.
            c.EventHere(MarketAlert, c.MenuSlot == 3 ? 1 : 0, 72);
            c.Next = Stalls;
        }
        else
        {
            c.PracticeSkill(Leader.Unchanged, Skill.Stealth, 0, 10);
            Card.ShowPicture(c, WatchPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.EventHere(MarketAlert, 0, 72);
            c.State.SavedCard = Stalls;
            c.Next = NightEncounter;
        }
    }

    static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The saint is picked by MenuEntrySlot, while the success messages in CallUponASaint
        // branch on MenuSlot.
        int saint = c.CardSaints[c.MenuEntrySlot];
        int low = c.SaintChanceLow(c.MenuMember, saint);
        int high = c.SaintChanceHigh(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, high));
    }

    static void CallUponASaint(CardContext c)
    {
        // Any result other than -1 or 0 counts as success and falls through to the switch.
        int result = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (result == -1)
            return;                                  // cancelled; back to the image
        if (result == 0)
        {                                            // didn't work; an hour wasted
            c.PassHours(1);
            Card.ShowPicture(c, TunnelPicture);
            c.Screen.Text(14, TextFrame.OnPicture);
            // On failure the party stays on this card.
            c.Next = CardNumber;
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
                Card.ShowPicture(c, TunnelPicture);
                c.Screen.Text(11, TextFrame.OnPicture);
                break;
            case 1:
                c.Screen.Text(12, TextFrame.OnPicture);
                break;
            case 2:
            case 3:
                Card.ShowPicture(c, ShadowPicture);
                c.Screen.Text(13, TextFrame.OnPicture);
                break;
        }
        c.PassHours(0);
        c.Next = Stalls;
        // Success sets the alert with 3, after Next has already been set to the stalls.
        c.EventHere(MarketAlert, 3, 72);
    }

    // ----------------------------------------------------- 06 fight / leave

    static void FightTheWatch(CardContext c)
    {
        int guards = c.Random(5) + 3;
        // The random guard count goes into the third entry of the battle array.
        int result = c.RunBattle(29, Leader.Unchanged, new[] { 3, 2, guards, 0, 3, 1, -1, 0, 0 });
        int standing = c.HereQuery(0);
        // Standing above -40 drops by 40 (e.g. 10 becomes -30); at -40 or below it goes through
        // ImproveRoll instead.
        if (standing <= -40)
            c.ImproveRoll(standing, -3, -9);
        else
            standing -= 40;
        // The reputation is written before the battle outcome is handled, so it applies to every
        // result.
        c.SetReputation(c.Here, standing);

        // Result 0 reaches the stalls, 1 and 2 go to a side street after an hour, and 3 and 4 go
        // to the dungeon, with 4 costing three hours; any other value leaves Next on this card.
        switch (result)
        {
            case 0:
                c.EventHere(MarketAlert, 2, 72);
                Card.ShowPicture(c, AlleyPicture);
                c.Screen.Text(16, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = Stalls;
                break;
            case 1:
            case 2:
                c.ReportAway();
                c.EventHere(MarketAlert, 0, 72);
                c.Screen.Text(17, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
                break;
            case 3:
                Card.ShowPicture(c, GuardPicture);
                c.Screen.Text(18, TextFrame.OnPicture);
                c.PassHours(0);
                c.Next = Dungeon;
                break;
            case 4:                                  // captured
                Card.ShowPicture(c, GuardPicture);
                c.Screen.Text(18, TextFrame.OnPicture);
                c.PassHours(3);
                c.Next = Dungeon;
                break;
        }
        // The ban gets 240 when standing is -75 or lower and 144 otherwise, whatever the battle
        // result.
        c.EventHere(Banned, standing <= -75 ? 240 : 144);
        c.LocationSet(c.Here, 0, standing);
    }

    /// <summary>
    /// Shared by both street escapes. Success trains stealth and passes an hour before street() is
    /// called, so day or night is judged after that hour. Failure renews the crime event and goes
    /// to the encounter card with streetAfterEncounter saved.
    /// </summary>
    static void SlipAway(CardContext c, int chance, Func<int> street, int streetAfterEncounter, bool passTimeWhenSeen = false)
    {
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(Leader.Unchanged, Skill.Stealth, 1, 10, -1);
            c.PassHours(1);
            c.Next = street();
        }
        else
        {
            Card.ShowPicture(c, SidePicture);
            c.Screen.Text(15, TextFrame.OnPicture);
            c.Events.Renew(Leader.Unchanged, c.Here, 10, CrimeReported, 1, 50, 0, 32, 0, 0);
            // Only the side-street escape passes this flag.
            if (passTimeWhenSeen) c.PassHours(0);
            c.State.SavedCard = streetAfterEncounter;
            c.Next = NightEncounter;
        }
    }

    // ------------------------------------------------------- back outside

    static MenuLine BackOutside(CardContext c, Func<OptionHint> hint) =>
        new(() =>
        {
            // All three back-outside lines share this action and differ only in their hint.
            c.Screen.Text(0, TextFrame.OnPicture);
            c.PassHours(0);
            c.Next = CityOutskirts;
        }, hint);
}
