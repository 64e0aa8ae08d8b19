/*
 * Runs the encounter with thugs over handbills as one menu of ways out, each of which ends in a
 * truce event, a move to another card, or a brawl. Run sets the bribe option's state from the
 * purse and loads the card's items and saints. It sets Next to this card before the menu runs, so
 * a handler that leaves Next alone shows the card again. Bribe, RunAway and UsePotion fall back to
 * Fight on a failed roll, and Fight picks the enemy group from the previous card and routes the
 * party by battle outcome. Every handler that rolls treats a result at or below its chance as
 * success.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 55: thugs over handbills. The party may eat the handbills, talk the thugs out of it, bribe
/// them, run, use a potion, call upon a saint, or fight.
/// </summary>
public sealed class HandbillThugs_Polit01 : Card
{
    /// <summary>Card number.</summary>
    public const int CardNumber = 55;
    private const int Picture = 33;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int PoliticsTag = 2;
    private const int ThugsBeaten = 18;
    private const int ThugsTruce = 19;
    private const int PickedPopupChance = 576;
    private const int StalePopupChance = -2;
    private const int TalkOption = 1;
    private const int RunOption = 3;
    /// <summary>
    /// Held so CloseOption can change option states after a failed attempt while the same menu is
    /// still running.
    /// </summary>
    private CardMenu _menu;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Standing here is cached for later use: BribeChance queries it again, and Fight uses
        // StandingSeen to set the new standing after a battle.
        c.StandingSeen = c.HereQuery(0);
        // Below 120 pfennigs the bribe option is set to Shown instead of Enabled.
        var purseTooSmall =
            c.State.Party.Purse.TotalPfennigs < 120L
                ? OptionState.Shown
                : OptionState.Enabled;
        // Item and saint ids fill the slots that UsePotion and SaintHint index with MenuSlot and
        // MenuEntrySlot.
        c.SetCardItems(new[] { 104, 96, 101, 97 });
        c.SetCardSaints(new[] { 12, 54, 61 });
        var itemsUsable = c.ItemsUsable();
        var saintsUsable = c.SaintsUsable();
        _menu = Menu(c, 0, true);
        _menu.Enable(0, 1, 2, 3, 4, 5, 6);
        _menu[2] = purseTooSmall;
        _menu[4] = itemsUsable;
        _menu[5] = saintsUsable;
        // Without this, a failed talk would leave Next as set elsewhere instead of redisplaying
        // this card.
        c.Next = Number;
        return _menu.Run(
            new MenuLine(() => EatTheHandbills(c), OptionHint.Saying("No problem, feeling hungry?", StalePopupChance)),
            new MenuLine(chance => TalkThemOut(c, chance), () => TalkChance(c)),
            new MenuLine(chance => Bribe(c, chance), () => BribeChance(c)),
            new MenuLine(chance => RunAway(c, chance), () => RunChance(c)),
            new MenuLine(chance => UsePotion(c, chance), OptionHint.Saying("Select a person and a potion."), () => PotionHint(c)),
            new MenuLine(_ => CallUponASaint(c), OptionHint.Saying("Success is assured."), () => SaintHint(c)),
            new MenuLine(() => { Fight(c); c.PassHours(1); }, OptionHint.Saying("Success is assured.")),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.")),
            new MenuLine(() => c.PassHours(0), OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// Used after a failed talk to switch talking and running to Shown for the rest of the
    /// encounter.
    /// </summary>
    private void CloseOption(int option) => _menu[option] = OptionState.Shown;

    private static int StreetForTheHour(CardContext c)
        => c.IsDaylight ? SideStreet : SideStreetAtNight;

    /// <summary>
    /// Renews the truce event at this place with the given length. Fleeing gets 3, most outcomes
    /// 24, and a saint 48.
    /// </summary>
    private static void MakeTruce(CardContext c, int hours)
        => c.Events.Renew(StalePopupChance, c.Here, 0, 28, ThugsTruce, 0, 0, hours, 0, PoliticsTag);

    private static void EatTheHandbills(CardContext c)
    {
        c.Screen.Text(ThugsBeaten, TextFrame.BlankPage);
        MakeTruce(c, 24);
        // Eating the handbills always works but costs an injury and a reputation drop at this
        // place.
        c.Injure(StalePopupChance, 5, SideStreetAtNight, 1);
        c.AdjustReputation(c.Here, -24, -14);
        c.PassHours(1);
    }

    private static OptionHint TalkChance(CardContext c)
    {
        var member = c.Leader;
        // Example: leader attribute 4 of 30 and skill 16 of 20 give 30 + 10 = 40, before the bonus
        // and the 0..100 clamp.
        var chance = c.Attribute(member, 4) + c.Skill(member, 16) / 2;
        // A bonus is added when the ThugsBeaten fact is recorded here.
        if (c.Events.Fact(2, ThugsBeaten, c.Here))
            chance += c.Random(11) + 9;

        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 100), member);
    }

    private void TalkThemOut(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            MakeTruce(c, 24);
            // Skill 16 is practised on success only when twice the leader's attribute 5 is below
            // their skill 10.
            if (c.Attribute(c.Leader, 5) * 2 < c.Skill(c.Leader, SideStreetAtNight))
                c.PracticeSkill(c.Leader, 16, 1, SideStreetAtNight);
            c.Next = c.State.PreviousCard;
            c.PassHours(1);
            return;
        }

        c.Screen.Text(6, TextFrame.OnPicture);
        // A failed talk closes talking and running but not bribing or fighting. Next stays on this
        // card, so the menu comes back.
        CloseOption(TalkOption);
        CloseOption(RunOption);
        c.PracticeSkill(c.Leader, 16, 0, SideStreetAtNight);
        c.PassHours(1);
    }

    private static OptionHint BribeChance(CardContext c)
        => OptionHint.ChanceOf(Math.Clamp(c.Skill(c.Leader, 16) - c.HereQuery(0) + 100, 0, 99));

    private static void PayTheThugs(CardContext c)
    {
        var purse = c.State.Party.Purse.TotalPfennigs;
        // The party keeps nine tenths, truncated. Example: 1000 pfennigs leaves 900, rebuilt as
        // From(3, 15, 0) with 240 and 12 as the unit sizes.
        var kept = (int)(purse * 9 / SideStreetAtNight);
        c.State.Party.Purse = Jalleren.Core.Economy.Money.From(kept / 240, kept % 240 / 12, kept % 12);
    }

    private void Bribe(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            PayTheThugs(c);
            MakeTruce(c, 24);
            c.Screen.Text(7, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 16, 7, 5, -1);
            c.Next = c.State.PreviousCard;
        }
        else
        {
            // The money is taken whether or not the bribe works, and a failure also starts a
            // fight.
            PayTheThugs(c);
            c.Screen.Text(8, TextFrame.OnPicture);
            c.PracticeSkill(c.Leader, 16, 0, 5, -1);
            Fight(c);
        }

        c.PassHours(1);
    }

    private static OptionHint RunChance(CardContext c)
        => OptionHint.ChanceOf(Math.Clamp(c.PartyMinEffectiveAgility(), 0, 99));

    private void RunAway(CardContext c, int chance)
    {
        if (c.Random(100) <= chance)
        {
            c.Screen.Text(9, TextFrame.OnPicture);
            // Escaping gives only a 3-hour truce.
            MakeTruce(c, 3);
            c.Next = StreetForTheHour(c);
        }
        else
        {
            c.PartyMinEffectiveAgility();
            // The best member after the agility check is recorded as the chosen member before the
            // fight.
            c.Variables.Chosen[0] = c.BestMember;
            c.Screen.Text(10, TextFrame.OnPicture);
            Fight(c);
        }

        c.PassHours(1);
    }

    private static OptionHint PotionHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        return c.RatingTheChoice
            ? OptionHint.ChanceOf(PickedPopupChance, c.MenuMember)
            : OptionHint.UnsetChance(StalePopupChance, c.MenuMember);
    }

    private void UsePotion(CardContext c, int chance)
    {
        // The item is removed before the roll, so it is used up even when the potion fails.
        c.TakeItem(c.MenuMember, c.CardItems[c.MenuSlot]);
        if (c.Random(100) <= chance)
        {
            switch (c.MenuSlot)
            {
                case 0: c.Screen.Text(11, TextFrame.OnPicture); break;
                case 1: c.Screen.Text(12, TextFrame.OnPicture); break;
                case 2: c.Screen.Text(13, TextFrame.OnPicture); break;
                case 3: c.Screen.Text(14, TextFrame.OnPicture); break;
            }
            MakeTruce(c, 24);
            c.Next = StreetForTheHour(c);
        }
        else
        {
            c.Screen.Text(15, TextFrame.OnPicture);
            Fight(c);
        }

        c.PassHours(1);
    }

    private static OptionHint SaintHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        // The saint comes from the slot of the menu entry under the cursor. Low and high bounds
        // become a range text instead of a single chance.
        var saint = c.CardSaints[c.MenuEntrySlot];
        var low = c.SaintChanceLow(c.MenuMember, saint);
        var high = c.SaintChanceHigh(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(low, high), c.MenuMember);
    }

    private static void CallUponASaint(CardContext c)
    {
        switch (c.MenuSlot)
        {
            case 0: c.Screen.Text(16, TextFrame.OnPicture); break;
            case 1: case 2: c.Screen.Text(17, TextFrame.OnPicture); break;
        }

        // Calling a saint never rolls. It always gives a 48-hour truce and leaves for the side
        // street.
        MakeTruce(c, 48);
        c.PassHours(1);
        c.Next = StreetForTheHour(c);
    }

    private void Fight(CardContext c)
    {
        // Enemy counts grow with the party's lore level through the random terms. Example: lore
        // level 6 gives 2..3 and 3..6 when the random parts run 0..1 and 0..3.
        int Brawl(int group) => c.RunBattle(group, -1,
            12,
            c.Random(2) + c.PartyLoreLevel() / 4 + 1,
            c.Random(4) + c.PartyLoreLevel() / 3 + 1,
            22, c.PartyLoreLevel() % 3 + 1, 1, -1, 0, 0);

        // Previous cards 6 or 8 set up group 19, 9 or 10 set up group 18, and any other card sets
        // up group 86.
        int outcome = c.State.PreviousCard switch
        {
            6 or 8 => Brawl(ThugsTruce),
            9 or 10 => Brawl(ThugsBeaten),
            _ => Brawl(86),
        };

        switch (outcome)
        {
            // Outcome 0 records ThugsBeaten here for 480. That fact raises TalkChance on later
            // visits, and standing is set to StandingSeen plus 4 or more.
            case 0:
                c.Screen.Text(1, TextFrame.OnPicture);
                MakeTruce(c, 24);
                c.Events.Create(StalePopupChance, c.Here, 0, 28, ThugsBeaten, 99, 0, 480, 0, PoliticsTag);
                c.LocationSet(c.Here, 0, c.Random(6) + c.StandingSeen + 4);
                c.Next = c.State.PreviousCard;
                break;
            case 1:
            case 2:
                // Outcomes 1 and 2 report the party away and move it to the side street without
                // changing purse or items.
                c.ReportAway();
                c.Screen.Text(2, TextFrame.OnPicture);
                c.Events.Create(StalePopupChance, c.Here, 0, 28, ThugsTruce, 0, 0, 24, 0, PoliticsTag);
                c.Next = StreetForTheHour(c);
                break;
            case 3:
                c.Screen.Text(3, TextFrame.OnPicture);
                c.Events.Create(StalePopupChance, c.Here, 0, 28, ThugsTruce, 0, 0, 24, 0, PoliticsTag);
                // Outcome 3 keeps items with 50, writes back a purse whose Florins are zero, and
                // sets standing below StandingSeen.
                c.KeepItems(StalePopupChance, 50);
                var fleeingParty = c.State.Party;
                var remainingPurse = c.State.Party.Purse;
                remainingPurse = remainingPurse with { Florins = 0 };
                fleeingParty.Purse = remainingPurse;
                c.LocationSet(c.Here, 0, -(c.Random(5) - c.StandingSeen) - 2);
                c.Next = StreetForTheHour(c);
                break;
            default:
                c.Screen.Text(4, TextFrame.OnPicture);
                c.Events.Create(StalePopupChance, c.Here, 0, 28, ThugsTruce, 0, 0, 24, 0, PoliticsTag);
                // The default outcome uses 70 for KeepItems and a larger standing drop than
                // outcome 3. Florins are zeroed the same way.
                c.KeepItems(StalePopupChance, 70);
                var capturedParty = c.State.Party;
                var capturedPurse = c.State.Party.Purse;
                capturedPurse = capturedPurse with { Florins = 0 };
                capturedParty.Purse = capturedPurse;
                c.LocationSet(c.Here, 0, -(c.Random(6) - c.StandingSeen) - 4);
                c.Next = StreetForTheHour(c);
                break;
        }
    }
}
