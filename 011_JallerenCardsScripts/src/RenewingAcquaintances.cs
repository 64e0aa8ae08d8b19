/*
 * Holds three location cards that share one pattern. Run shows the picture, sets c.Next to the
 * card's own number, enables menu options and passes a list of actions, each of which sets c.Next
 * to the party's next card. Renewing Acquaintances and City Barracks mostly route to fixed cards,
 * many of them card 98, and choose between day and night targets. The Sally Port offers several
 * ways through the wall. Its climb hints pick a party member into c.Variables.Chosen[0], whom the
 * matching action later practises or injures, and its failures leave events at the place that
 * change which options Run shows on the next visit.
 */
using System.Linq;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

// Card 114: "Renewing Acquaintances".
public sealed class RenewingAcquaintances : Card
{
    private const int CommonPicture = 0;
    private const int NotWorkingYet = 98;

    public override int Number => 114;

    public override int Run(CardContext c)
    {
        Show(c, CommonPicture);
        c.Next = Number;
        c.SetCardItems([95, 96, 101, 97]);
        c.SetCardSaints([0, 89, 97, 128]);

        var menu = Menu(c, 0, true);
        // Option 8 is not enabled, although the list carries a line for it.
        menu.Enable([0, 1, 2, 3, 4, 5, 6, 7, 9]);
        // Line builds a new MenuLine on each call, so the nine entries are separate objects with
        // the same action.
        return menu.Run([
            Line(c), Line(c), Line(c), Line(c), Line(c), Line(c), Line(c), Line(c),
            Line(c),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                // By night Next stays at this card's number, so the party remains here.
                if (c.IsDaylight)
                {
                    c.Next = c.SavedCard;
                }
            }, OptionHint.Saying("Success is assured.", -2)),
        ]);
    }

    private static MenuLine Line(CardContext c) => new(_ =>
    {
        c.PassHours(0);
        c.Next = NotWorkingYet;
    }, OptionHint.Saying("Success is assured.", -2));
}

// Card 117: "City Barracks".
public sealed class CityBarracks : Card
{
    private const int BarracksPicture = 96;
    private const int NotWorkingYet = 98;
    private const int CitySquareByDay = 18;
    private const int CitySquareByNight = 25;
    private const int RecruitCard = 170;

    public override int Number => 117;

    public override int Run(CardContext c)
    {
        Show(c, BarracksPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable([0, 1, 5, 6, 7]);
        if (!c.IsDaylight)
        {
            // At night both barracks options are hidden and the menu's Block is set to 1.
            menu[0] = menu[1] = OptionState.Hidden;
            menu.Block = 1;
        }
        c.SetCardItems([]);
        c.SetCardSaints([]);

        return menu.Run([
            new MenuLine(_ => c.Next = CitySquare(c), Assured),
            new MenuLine(_ =>
            {
                c.SavedCard = Number;
                c.State.SavedCard2 = CitySquareByNight;
                c.Next = RecruitCard;
            }, Assured),
            new MenuLine(_ => LeaveForNotWorking(c), Assured),
            new MenuLine(_ => LeaveForNotWorking(c), Assured),
            new MenuLine(_ => LeaveForNotWorking(c), Assured),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                c.Next = CitySquare(c);
            }, Assured),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                // The day and night targets differ for each exit: 6 or 8 here, 9 or 10 on the next
                // line.
                c.Next = c.IsDaylight ? 6 : 8;
            }, Assured),
            new MenuLine(_ =>
            {
                c.PassHours(1);
                c.Next = c.IsDaylight ? 9 : 10;
            }, Assured),
            new MenuLine(_ => LeaveForNotWorking(c), Assured),
            new MenuLine(_ => LeaveForNotWorking(c), Assured),
        ]);
    }

    private static OptionHint Assured() => OptionHint.Say("Success is assured.", -2);

    private static int CitySquare(CardContext c) => c.IsDaylight ? CitySquareByDay : CitySquareByNight;

    private static void LeaveForNotWorking(CardContext c)
    {
        c.PassHours(0);
        c.Next = NotWorkingYet;
    }
}

// Card 119: "Sally Port in the City Wall".
public sealed class SallyPortInTheCityWall : Card
{
    private const int Stealth = 15;
    private const int RopeItem = 59;
    private const int SewerAttempt = 16;
    private const int BribeRefused = 34;
    private const int Wilderness = 115;

    public override int Number => 119;

    public override int Run(CardContext c)
    {
        Show(c, 0);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable([0, 1, 2, 3, 4, 5, 6]);
        menu.Enable(Enumerable.Range(7, 13).ToArray());
        // standing is read once here, but BribeHint rewrites it through ref. The grate and bribe
        // lambdas capture this same local, so they see the refreshed value.
        int standing = c.LocationQuery(c.Here, 0);

        bool ropeCarried = false;
        // ropeCarried is overwritten for each member, and the loop stops at the first member
        // holding at least one rope. It therefore ends true only if someone carries one.
        for (short who = 0; who < c.PartySize; who++)
        {
            ropeCarried = c.CountItems(who, RopeItem) >= 1;
            if (ropeCarried) break;
        }
        // Without a rope, the rope climb is set to Shown rather than Enabled.
        if (!ropeCarried) menu[0] = OptionState.Shown;
        // Events left by an earlier failed grate attempt or a refused bribe set options 2 and 5 to
        // Shown on this visit.
        if (c.EventAtHere(SewerAttempt)) menu[2] = OptionState.Shown;
        if (c.EventAtHere(BribeRefused)) menu[5] = OptionState.Shown;

        // The fee scales with party size and the place's value. Four members and a value of 7 give
        // 4 * (7 / 3 + 1) * 2 = 24.
        int fee = (short)(c.PartySize * (c.LocationQuery(c.Here, 2) / 3 + 1) * 2);
        // With negative standing the fee is replaced by (100 - standing) / 22. Standing -32 gives
        // 132 / 22 = 6.
        if (standing < 0) fee = (short)((100 - standing) / 22);
        var bribe = Money.From(0, 0, fee);
        c.Variables.Money[0] = bribe;
        // If the purse cannot cover the fee, the bribe option is set to Shown.
        if (c.State.Party.Purse < bribe) menu[5] = OptionState.Shown;
        c.SetCardItems([102, 99, 103]);
        c.SetCardSaints([89, 97]);
        menu[3] = c.ItemsUsable();
        menu[4] = c.SaintsUsable();

        return menu.Run([
            new MenuLine(chance => ClimbWithARope(c, chance), () => StrongestClimberHint(c)),
            new MenuLine(chance => ClimbWithoutRopes(c, chance), () => WeakestClimberHint(c)),
            new MenuLine(chance => BreakOpenTheGrate(c, standing, chance), () => StrongestMemberHint(c)),
            new MenuLine(_ => UseAPotion(c), OptionHint.Saying("Select a person and a potion.", -2), () => PotionHint(c)),
            new MenuLine(_ => Pray(c), OptionHint.Saying("Select a person and a saint.", -2), c.SaintPopupHint),
            new MenuLine(_ => BribeAGuard(c, standing, bribe, menu), () => BribeHint(c, ref standing)),
            new MenuLine(_ =>
            {
                c.PassHours(0);
                c.Next = Wilderness;
            }, OptionHint.Saying("Success is assured.", -2), () => PotionHint(c)),
            new MenuLine(() => { }, MenuLine.ScrewedUp, c.SaintPopupHint),
        ]);
    }

    private static int Inside(CardContext c) => c.IsDaylight ? 9 : 10;

    /// <summary>
    /// Agility counts double. Agility 40 and Stealth 30 give (80 + 30) / 2 = 55.
    /// </summary>
    private static int ClimbingScore(CardContext c, int who) =>
        (c.EffectiveAgility(who) * 2 + c.Skill(who, Stealth)) / 2;

    // The strongest climber, with the chance the roll is held against.
    private static OptionHint StrongestClimberHint(CardContext c)
    {
        // Only able members count, and ties keep the earlier member. With nobody able, the chance
        // is 0 and Chosen[0] keeps its old value.
        int best = 0;
        for (short who = 0; who < c.PartySize; who++)
        {
            if (c.Status(who) != CharacterStatus.Able) continue;
            int score = ClimbingScore(c, who);
            if (score > best) { c.Variables.Chosen[0] = who; best = score; }
        }
        return new OptionHint(best, "", c.Variables.Chosen[0]);
    }

    private void ClimbWithARope(CardContext c, int chance)
    {
        // The rope climb uses the member picked by StrongestClimberHint; that member gets the
        // Stealth practice and, on a fall, the injury.
        bool gotIn = c.Random(100) < chance;
        c.PracticeSkill(c.Variables.Chosen[0], Stealth, gotIn ? 1 : 0, 10, 0);
        if (gotIn)
        {
            c.Screen.Text(1, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = Inside(c);
        }
        else
        {
            c.Screen.Text(2, TextFrame.BlankPage);
            c.Injure(c.Variables.Chosen[0], 0, 0, 10);
            c.PassHours(0);
            c.Next = Number;
        }
    }

    // The weakest climber decides the climb without a rope.
    private static OptionHint WeakestClimberHint(CardContext c)
    {
        // Starting from 999, the lowest score among able members wins. With nobody able, the hint
        // stays at 999.
        int chance = 999;
        for (short who = 0; who < c.PartySize; who++)
        {
            if (c.Status(who) != CharacterStatus.Able) continue;
            int score = ClimbingScore(c, who);
            if (score < chance) { c.Variables.Chosen[0] = who; chance = score; }
        }
        return new OptionHint(chance, "", -2);
    }

    private void ClimbWithoutRopes(CardContext c, int chance)
    {
        bool gotIn = c.Random(100) < chance;
        // Practice goes to -2 rather than to one member, while a fall still injures the weakest
        // climber stored by WeakestClimberHint.
        c.PracticeSkill((short)-2, Stealth, gotIn ? 1 : 0, 10, 0);
        if (gotIn)
        {
            c.Screen.Text(3, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = Inside(c);
        }
        else
        {
            c.Screen.Text(4, TextFrame.BlankPage);
            c.Injure(c.Variables.Chosen[0], 0, 0, 10);
            c.PassHours(0);
            c.Next = Number;
        }
    }

    // The strongest member, Strength x16/10.
    private static OptionHint StrongestMemberHint(CardContext c)
    {
        // Status is not checked here, so any member may be picked; ties keep the earlier one.
        // Strength 50 gives (50 << 4) / 10 = 80.
        int chance = 0;
        for (short who = 0; who < c.PartySize; who++)
        {
            if (c.Attribute(who, 1) > chance)
            {
                chance = c.Attribute(who, 1);
                c.Variables.Chosen[0] = who;
            }
        }
        return new OptionHint((short)(chance << 4) / 10, "", c.Variables.Chosen[0]);
    }

    private void BreakOpenTheGrate(CardContext c, int standing, int chance)
    {
        if (c.Random(100) < chance)
        {
            c.Screen.Text(5, TextFrame.OnPicture);
            // Forcing the grate costs reputation only where standing is positive. It also takes a
            // third of the place's value in hours.
            if (standing > 0) c.AdjustReputation(c.Here, -2, -4);
            c.PassHours(c.LocationQuery(c.Here, 2) / 3);
            c.Next = Inside(c);
        }
        else
        {
            // The failed attempt leaves a SewerAttempt event here, which Run reads on the next
            // visit to set option 2 to Shown.
            c.Events.Create(c.Variables.Chosen[0], c.Here, 0,
                SewerAttempt, 3, 99, 0, 500, 0, 0);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(0);
            c.Next = Number;
        }
    }

    private static OptionHint PotionHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int levels = c.LocationQuery(c.Here, 2);
        switch (c.MenuSlot)
        {
            case 0:
                // This works out to (45 - levels) * 2, so ten levels give 70; slot 1 gives 80 - 3
                // * levels, so ten levels give 50.
                return new OptionHint((short)(-(levels - 45) << 1), "", c.MenuMember);
            case 1:
                return new OptionHint(80 - levels * 3, "", c.MenuMember);
            default:
                return new OptionHint(-1, "You can always encounter the unknown", c.MenuMember);
        }
    }

    private void UseAPotion(CardContext c)
    {
        // Event 19 is renewed at this place before any branch, so using a potion leaves it in
        // either outcome.
        c.Events.Renew(-2, c.Here, 0, 19, 1, 99, 0, 24, 0, 0);
        c.MenuSlot = 2;
        int chance = 100;
        if (c.Random(100) > chance)
        {
            c.Screen.Text(7, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = Wilderness;
            return;
        }
        switch (c.MenuSlot)
        {
            case 0:
                c.Screen.Text(8, TextFrame.BlankPage);
                break;
            case 1:
                c.Screen.Text(9, TextFrame.BlankPage);
                break;
            case 2:
                c.Screen.Text(10, TextFrame.BlankPage);
                c.Injure(-2, 0, 0, 5);
                break;
        }
        c.PassHours(1);
        c.Next = Inside(c);
    }

    private void Pray(CardContext c)
    {
        int outcome = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        // An outcome of -1 returns before any time passes and without changing Next.
        if (outcome == -1) return;
        // The saint's name is placed by slot: 89 for slot 0, 97 otherwise.
        c.NameToSlot(1, c.MenuSlot == 0 ? 89 : 97, 0);
        if (outcome != 0)
        {
            c.Screen.Text(11, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = c.IsDaylight ? 6 : 8;
        }
        else
        {
            c.Screen.Text(12, TextFrame.BlankPage);
            c.Next = Number;
        }
    }

    private static OptionHint BribeHint(CardContext c, ref int standing)
    {
        // Through ref this refreshes the standing local captured in Run, which BribeAGuard and
        // BreakOpenTheGrate then read.
        standing = c.LocationQuery(c.Here, 0);
        return new OptionHint(standing <= -10 ? 0 : 100, "", -2);
    }

    private void BribeAGuard(CardContext c, int standing, Money bribe, CardMenu menu)
    {
        // Paying needs standing above -10 and no event 17 at the place. The hint shows 0 or 100 on
        // the same -10 line.
        if (standing > -10 && !c.EventAtHere(17))
        {
            // The purse is reduced by the fee that Run computed and placed on the card.
            c.State.Party.Purse = c.State.Party.Purse.Subtract(bribe);
            c.Screen.Text(13, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = Inside(c);
        }
        else
        {
            c.Screen.Text(14, TextFrame.BlankPage);
            // The refusal creates a BribeRefused event here and sets option 5 to Shown now and,
            // through Run's check, on later visits.
            c.Events.Create(-2, c.Here, 0,
                BribeRefused, 1, 99, 0, 48, 0, 0);
            menu[5] = OptionState.Shown;
            c.PassHours(3);
            c.Next = Wilderness;
        }
    }
}
