/*
 * Runs the night gate card. It computes a bribe from a location query and the party size, and
 * marks as Shown any menu line the party was already refused here, judged by events recorded at
 * this location. Each of the six lines pairs an action with a hint function that computes the
 * displayed chance; the let-in, talk and potion actions roll c.Random(100) against the chance they
 * receive. Failures record events here and call the local Fail closure to switch lines to Shown.
 * Outcomes send the party to the main street at night, a side street, this card or the day gate
 * depending on the hour, or the outskirts.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Economy;
namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 3: the city gate at night -- knock to be let in, talk to or bribe the watch, try a potion,
/// call upon a saint, or wait outside.
/// </summary>
public sealed class CityGateAtNight : Card
{
    public const int CardNumber = 3;
    private const int Picture = 4, GuardPicture = 10, OtherGatePicture = 6;
    private const int RefusedAtNight = 12, RefusedTalk = 13, PotionPanic = 14, Banned = 17;
    private const int DayGate = 2, CityOutskirts = 4, MainStreetAtNight = 8, SideStreet = 9, SideStreetAtNight = 10;
    private const int SleepingPotion = 102;
    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        c.PlayMusic(6);
        Show(c, Picture);
        c.StandingSeen = c.Reputation(c.Here);
        // Integer division throughout; for example, a query value of 7 gives 7/3+1 = 3, and with a
        // party of 4 the bribe is 4*3*18/10 = 21 pfennigs.
        int bribeGold = c.HereQuery(2) / 3 + 1;
        int bribe = c.PartySize * bribeGold * 18 / 10;
        // A negative standing replaces the bribe entirely rather than adding to it; standing -50
        // gives (100+50)/33 = 4.
        if (c.StandingSeen < 0) bribe = (100 - c.StandingSeen) / 33;
        var bribeMoney = Money.FromPfennigs(bribe);
        c.Variables.Money[0] = bribeMoney;
        var flags = new OptionState[] { OptionState.Enabled, OptionState.Enabled, OptionState.Enabled };
        if (c.State.Party.Purse < bribeMoney) flags[2] = OptionState.Shown;
        if (c.EventAtHere(RefusedAtNight)) flags[0] = OptionState.Shown;
        if (c.EventAtHere(RefusedTalk)) flags[1] = OptionState.Shown;
        c.SetCardItems(new[] { SleepingPotion, 99 });
        c.SetCardSaints(new[] { 89, 97 });
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5);
        menu[0] = flags[0]; menu[1] = flags[1]; menu[2] = flags[2];
        menu[3] = c.ItemsUsable(); menu[4] = c.SaintsUsable();

        // Closure over menu, handed to the actions as close, so a failed attempt can switch lines
        // to Shown without the action methods holding the menu.
        void Fail(params int[] lines) { foreach (int l in lines) menu[l] = OptionState.Shown; }

        // If an action returns without setting Next, as CallUponASaint does on outcome -1, the
        // party stays on this card.
        c.Next = Number;
        return menu.Run(new MenuLine[]
        {
            new(chance => AskToBeLetIn(c, chance, Fail), () => LetInChance(c)),
            new(chance => TalkToTheWatch(c, chance, Fail), () => TalkChance(c)),
            new(_ => BribeTheWatch(c, bribeMoney, Fail), () => BribeChance(c)),
            new(chance => UseAPotion(c, chance), OptionHint.Saying("Select a person and a potion.", -2), () => PotionChance(c, c.MenuSlot)),
            new(_ => CallUponASaint(c), OptionHint.Saying("Select a person and a saint.", -2), () => SaintChance(c)),
            new(() => WaitOutside(c), OptionHint.Saying("No risk.", -2)),
        });
    }

    /// <summary>The gate card that fits the time of day.</summary>
    private static int GateForTheHour(CardContext c) => c.IsDaylight ? DayGate : CardNumber;

    /// <summary>
    /// Worked: standing 30 and party value 4 of 120, clamped to 100, give 30/2+100 = 115, which is
    /// passed on unclamped. Standing -8 with no bonus gives -4, raised to 0. Standing -10 or lower,
    /// or a hostile city, gives 0.
    /// </summary>
    private static OptionHint LetInChance(CardContext c)
    {
        int standing = c.HereQuery(0);
        int bonus = Math.Clamp(c.PartyGet(4), 0, 100);
        return OptionHint.ChanceOf(standing > -10 && !c.Hostile() ? Math.Max(0, standing / 2 + bonus) : 0, -2);
    }

    /// <summary>Knock and ask the guards to open up.</summary>
    private static void AskToBeLetIn(CardContext c, int chance, Action<int[]> close)
    {
        // Repeats the eligibility test from LetInChance, so an ineligible party gets the guard
        // scene instead of a roll.
        if (c.HereQuery(0) > -10 && !c.Hostile())
        {
            if (c.Random(100) < chance) { c.Screen.Text(1, TextFrame.BlankPage); c.PassHours(0); c.Next = MainStreetAtNight; return; }
            c.ExtendEventHere(RefusedAtNight, RefusedAtNight);
            c.Screen.Text(2, TextFrame.BlankPage);
            close(new[] { 0 });
            c.PassHours(1);
            // An hour has just passed, so the hour is checked again to pick the day gate or this
            // card.
            c.Next = c.IsDaylight ? DayGate : CardNumber;
            return;
        }
        // The guard picture is shown only for text 3, then the gate picture is restored.
        ShowPicture(c, GuardPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        close(new[] { 0, 1, 2 });
        c.PassHours(0);
        c.Next = CardNumber;
    }

    private static OptionHint TalkChance(CardContext c)
    {
        c.StandingSeen = c.HereQuery(0);
        // Also stores the standing in StandingSeen as a side effect. Worked: attribute 4 at 30 and
        // skill 10 at 20 give (60+20)/2 = 40; standing -40 or lower gives 0.
        return OptionHint.ChanceOf(c.StandingSeen <= -40 ? 0 : (c.Attribute(c.Leader, 4) * 2 + c.Skill(c.Leader, 10)) / 2, c.Leader);
    }

    /// <summary>Talk your way past the watch.</summary>
    private static void TalkToTheWatch(CardContext c, int chance, Action<int[]> close)
    {
        // The -40 threshold matches TalkChance, so a 0 chance there means this branch is skipped.
        if (c.HereQuery(0) > -40 && !c.Hostile())
        {
            if (c.Random(100) < chance) { c.Screen.Text(4, TextFrame.BlankPage); c.PracticeSkill(c.Leader, 10, 7, 10, 0); c.PassHours(1); c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight; return; }
            c.ExtendEventHere(RefusedTalk, RefusedAtNight);
            c.Screen.Text(2, TextFrame.BlankPage);
            close(new[] { 1 });
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            c.PassHours(1);
            c.Next = GateForTheHour(c);
            return;
        }
        c.Screen.Text(3, TextFrame.BlankPage);
        close(new[] { 0, 1, 2 });
        c.PassHours(0);
        c.Next = CardNumber;
    }

    /// <summary>
    /// Also updates StandingSeen; the bribe either always works or cannot work, with no roll in
    /// between.
    /// </summary>
    private static OptionHint BribeChance(CardContext c)
    {
        c.StandingSeen = c.HereQuery(0);
        return OptionHint.ChanceOf(c.StandingSeen <= -10 ? 0 : 100, -2);
    }

    /// <summary>Pay the watch to open up.</summary>
    private static void BribeTheWatch(CardContext c, Money bribe, Action<int[]> close)
    {
        c.StandingSeen = c.HereQuery(0);
        if (c.StandingSeen > -10)
        {
            c.State.Party.Purse = c.State.Party.Purse.Subtract(bribe);
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
            return;
        }
        c.Screen.Text(3, TextFrame.BlankPage);
        close(new[] { 0, 1, 2 });
        c.PassHours(0);
        c.Next = CardNumber;
    }

    /// <summary>
    /// The card offers two items, so slots above 1 get the fallback text. Worked: skill 15 at 40
    /// gives 60 for slot 0 and 53 for slot 1; after event 14 a chance of 60 drops to 24. The result
    /// is clamped to 0..100.
    /// </summary>
    private static OptionHint PotionChance(CardContext c, int slot)
    {
        if (slot > 1) return OptionHint.Say("screwed up.", -2);
        c.Variables.Chosen[0] = c.MenuMember;
        int skill = c.Skill(c.MenuMember, 15);
        int chance = slot == 0 ? skill * 3 / 2 : skill * 4 / 3;
        if (c.EventAtHere(PotionPanic)) chance = chance * 4 / 10;
        return OptionHint.ChanceOf(Math.Clamp(chance, 0, 100), c.MenuMember);
    }

    /// <summary>Use one of the card's potions on the watch.</summary>
    private static void UseAPotion(CardContext c, int chance)
    {
        // The item is taken before the roll, so it is used up whether or not the attempt works.
        int item = c.CardItems[c.MenuSlot];
        c.TakeItem(c.MenuMember, item);
        if (c.Random(100) < chance)
        {
            // Sleeping potion success goes to the side street at night whatever the hour and
            // lowers this location's reputation; other potions cost an hour and follow the
            // daylight check.
            if (item == SleepingPotion) { c.Screen.Text(7, TextFrame.BlankPage); c.PracticeSkill(c.MenuMember, 15, 7, 10, 0); c.AdjustReputation(c.Here, -2, -6); c.PassHours(0); c.Next = SideStreetAtNight; return; }
            c.Screen.Text(8, TextFrame.BlankPage);
            c.PracticeSkill(c.MenuMember, 15, 7, 10, 1);
            c.PassHours(1);
            c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
            return;
        }
        // Failure records events 14 and 17 here; event 14 is what cuts later potion chances in
        // PotionChance to 40 percent.
        c.ExtendEventHere(PotionPanic, 30);
        c.ExtendEventHere(Banned, 240);
        c.Screen.Text(9, TextFrame.BlankPage);
        c.PracticeSkill(c.MenuMember, 15, 0, 10, 0);
        c.PassHours(1);
        c.Next = GateForTheHour(c);
    }

    /// <summary>
    /// Shows a low-to-high text range from the two saint chance calls instead of a single
    /// percentage.
    /// </summary>
    private static OptionHint SaintChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int saint = c.CardSaints[c.MenuEntrySlot];
        int chanceLow = c.SaintChanceLow(c.MenuMember, saint);
        return OptionHint.Say(c.ChanceText(chanceLow, c.SaintChanceHigh(c.MenuMember, saint)), -2);
    }

    /// <summary>Call upon one of the card's saints.</summary>
    private static void CallUponASaint(CardContext c)
    {
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // Outcome -1 leaves Next as Run set it, so the party stays at the gate.
        if (outcome == -1) return;
        if (outcome != 0)
        {
            c.Screen.Text(10, TextFrame.OnPicture);
            // A success raises reputation here only if it is above -10; otherwise it lowers it
            // further.
            if (c.Reputation(c.Here) > -10) c.AdjustReputation(c.Here, 2, 6); else c.AdjustReputation(c.Here, -2, -6);
            c.PassHours(0);
            c.Next = MainStreetAtNight;
            return;
        }
        c.Screen.Text(11, TextFrame.BlankPage);
        c.PassHours(1);
        c.Next = GateForTheHour(c);
    }

    /// <summary>Wait outside the walls and go back to the outskirts.</summary>
    private static void WaitOutside(CardContext c)
    {
        // Random(1000) % 2 picks one of the two gate pictures; the value of RefusedAtNight is
        // passed as the text index.
        ShowPicture(c, c.Random(1000) % 2 != 0 ? Picture : OtherGatePicture);
        c.Screen.Text(RefusedAtNight, TextFrame.OnPicture);
        ShowPicture(c, Picture);
        c.PassHours(1);
        c.Next = CityOutskirts;
    }
}
