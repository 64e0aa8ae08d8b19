/*
 * Runs the city council hall. Run decides which options are enabled from hostility and the events
 * at this location. Each option pairs an action with a hint that works out its success chance from
 * location values, the leader's skill and attribute, and active events. A successful audience or
 * errand goes through ReceiveACommission, which either pays for a resolved city-lord quest or
 * starts a new one. Before leaving, it fills Variables and the two saved-card slots that the next
 * card reads. Most actions set a timed event here, such as Refused, Shut or event 65, and these
 * events change later chances or which options are enabled.
 */
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The city council hall: audiences with the clerks, errands for the city lord, saints, prisoners and
/// training with the guard.
/// </summary>
public sealed class CouncilHall : Card
{
    public const int CardNumber = 43;
    private const int Picture = 277;

    private const int ClerkPicture = 40;
    private const int TurnedAwayPicture = 34;
    private const int WaitedOutPicture = 278;
    private const int DeskPicture = 356;
    private const int GuardPicture = 236;
    private const int RefusedPicture = 16;
    private const int PrisonerPicture = 13;

    private const int Challenged = 1;
    private const int SideStreet = 9;
    private const int SideStreetAtNight = 10;
    private const int CitySquare = 18;
    private const int CitySquareAtNight = 25;
    private const int Commission = 144;
    private const int CommissionPaid = 145;
    private const int Errand10Offered = 337;
    private const int Errand10Paid = 338;
    private const int PrisonWindow = 286;

    private const int Shut = 58;
    private const int Refused = 60;
    private const int Welcome = 59;
    private const int SoughtPrisoner = 77;

    private const int Lord = 10;
    private const int CityLordName = 10;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Each option starts shown but not selectable. Only a non-hostile location enables the
        // first three.
        var carrier = OptionState.Shown;
        var clerk = OptionState.Shown;
        var saint = OptionState.Shown;
        var untilVisited = OptionState.Hidden;

        c.Variables.Chosen[0] = c.Leader;
        c.SetCardSaints(5, 112, 134, 129);

        if (!c.Hostile())
        {
            carrier = OptionState.Enabled;
            clerk = OptionState.Enabled;
            saint = c.SaintsUsable();
        }

        // Shut overrides the non-hostile case, so the clerk option is shown but cannot be chosen.
        if (c.EventAtHere(Shut))
        {
            clerk = OptionState.Shown;
        }

        if (c.EventAtHere(SoughtPrisoner))
        {
            untilVisited = OptionState.Enabled;
        }

        var m = Menu(c, 0);
        // Slots 5, 6 and 7 are not enabled, even though menu lines are supplied for them.
        m.Enable(0, 1, 2, 3, 4, 8, 9);
        m[0] = carrier;
        m[1] = clerk;
        m[2] = saint;
        m[3] = untilVisited;
        m[4] = untilVisited;
        // Hints such as SaintChance overwrite Chosen[0] with the member under the cursor, so each
        // choice resets it to the leader first.
        m.OnChoice = () => c.Variables.Chosen[0] = c.Leader;
        m.SaintBox = () => SaintChance(c);

        c.Next = Number;

        return m.Run(
            Option(c, () => AskForAnAudience(c, AudienceChance(c).Chance), () => AudienceChance(c)),
            Option(
                c,
                () => AskForAnErrand(c, ErrandChance(c).Chance),
                () => ErrandChance(c)),
            Option(
                c,
                () => CallUponASaint(c),
                OptionHint.Saying("Select a person and a saint.")),
            Option(c, () => InquireAboutPrisoners(c), InquireChance(c)),
            Option(c, () => VisitPrisoners(c), VisitChance(c)),
            Option(
                c,
                () => TrainWithTheGuard(c, TrainingChance(c).Chance),
                () => TrainingChance(c)),
            Option(c, () => LetNothingHappen(c), OptionHint.Saying("Success is assured.")),
            Option(c, () => LetNothingHappen(c), () => OptionHint.ChanceOf(100, c.Leader)),
            Option(c, () => c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight,
                OptionHint.Saying("Success is assured.")),
            Option(c, () => c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight,
                OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// Wraps an action and a lazily built hint into a MenuLine, so chances are worked out when the
    /// menu draws rather than once in Run.
    /// </summary>
    private static MenuLine Option(CardContext c, System.Action choose, System.Func<OptionHint> hint) =>
        new(choose, hint);

    /// <summary>
    /// Averages HereQuery(0), half the skill and the attribute, then clamps the result to 1..70.
    /// For example, (20 + 15 + 25) / 2 = 30. Standing at or below −40 gives 0, and AskForAnAudience
    /// turns a 0 into a challenge. Welcome is checked after Refused, so Welcome wins. Either
    /// resolved quest also raises the chance to 99, and the final clamp keeps it within 1..99.
    /// </summary>
    private static OptionHint AudienceChance(CardContext c)
    {
        if (c.HereQuery(0) <= -40)
        {
            return OptionHint.ChanceOf(0);
        }

        var chance = (c.HereQuery(0) + c.Skill(-1, 10) / 2 + c.Attribute(-1, 5)) / 2;
        chance = System.Math.Clamp(chance, 1, 70);

        if (c.EventAtHere(Refused))
        {
            chance = 1;
        }

        if (c.EventAtHere(Welcome))
        {
            chance = 99;
        }

        if (c.Events.ResolvedQuestAt(3, 10, c.Here) || c.Events.ResolvedQuestAt(10, 10, c.Here))
        {
            chance = 99;
        }

        return OptionHint.ChanceOf(System.Math.Clamp(chance, 1, 99));
    }

    /// <summary>
    /// Uses the same formula as AudienceChance but has no 1..70 cap, and its final clamp allows 0.
    /// A Refused event lowers the chance to 1 and a Welcome event raises it to 99.
    /// </summary>
    private static OptionHint ErrandChance(CardContext c)
    {
        if (c.HereQuery(0) <= -40)
        {
            return OptionHint.ChanceOf(0);
        }

        var chance = (c.HereQuery(0) + c.Skill(-1, 10) / 2 + c.Attribute(-1, 5)) / 2;

        if (c.EventAtHere(Refused))
        {
            chance = 1;
        }

        if (c.EventAtHere(Welcome))
        {
            chance = 99;
        }

        return OptionHint.ChanceOf(System.Math.Clamp(chance, 0, 99));
    }

    /// <summary>
    /// When the location is hostile the chance is half the party's average skill 15. Otherwise
    /// success is certain.
    /// </summary>
    private static System.Func<OptionHint> InquireChance(CardContext c) => () => c.Hostile()
        ? OptionHint.ChanceOf(c.PartyAverageSkill(15) / 2)
        : OptionHint.Say("Success is assured.");

    /// <summary>
    /// When the location is hostile the chance is a quarter of the party's average attribute 4 plus
    /// average skill 15.
    /// </summary>
    private static System.Func<OptionHint> VisitChance(CardContext c) => () => c.Hostile()
        ? OptionHint.ChanceOf((c.PartyAverageAttribute(4) + c.PartyAverageSkill(15)) / 4)
        : OptionHint.Say("Success is assured.");

    private static OptionHint TrainingChance(CardContext c)
    {
        // The threshold t is three times HereQuery(2) plus 10 to 20, taken from the low 16 bits of
        // HereQuery(33) modulo 11. A leader whose best weapon skill exceeds t gets a chance of 0.
        // The chance is then capped at HereQuery(0).
        var t = c.HereQuery(2) * 3 + (c.HereQuery(33) & 0xFFFF) % 11 + 10;
        var chance = c.Skill(-1, 10) / 4 + (c.HereQuery(0) / 2 + c.Attribute(-1, 5) / 2);
        if (c.BestWeaponSkill(c.Leader) > t)
        {
            chance = 0;
        }

        chance = System.Math.Min(c.HereQuery(0), chance);
        return OptionHint.ChanceOf(System.Math.Clamp(chance, 0, 99), c.Leader);
    }

    private static OptionHint SaintChance(CardContext c)
    {
        // Shows the invoked saint's chance as a low–high range for the member under the cursor.
        c.Variables.Chosen[0] = c.MenuMember;

        var slot = c.CardSaints[c.MenuEntrySlot];
        var low = c.SaintChanceLow(c.MenuMember, slot);
        return OptionHint.Say(c.ChanceText(low, c.SaintChanceHigh(c.MenuMember, slot)));
    }

    private void ReceiveACommission(CardContext c, int text)
    {
        // The branches are tried in order: a resolved quest 3 pays 7 × HereQuery(2), a resolved
        // quest 10 pays 3 × HereQuery(2), and otherwise a roll under 50 starts quest 3 and any
        // other roll starts quest 10. Each branch fills SavedCard and SavedCard2 differently for
        // the card it sets next.
        c.Variables.Named[0] = CardContext.PatronNames[Lord];
        var roll = c.Random(100);
        var tile = c.State.Locations[c.Here];

        if (c.Events.ResolvedQuestAt(3, 10, c.Here))
        {
            var pay = c.HereQuery(2) * 7;
            c.State.Party.Purse = c.State.Party.Purse.Add(pay);
            c.Variables.Money[0] = Money.From(c.HereQuery(2) * 7);
            c.RandomName(c.City.Ordinal + 12);
            c.Variables.Location = c.NearestLocationOfType(tile.X, tile.Y, 2);
            c.State.SavedCard = c.IsDaylight ? CitySquare : CitySquareAtNight;
            c.Next = CommissionPaid;
            c.State.SavedCard2 = Lord;

            // Both paid branches add the 72-hour event from MarkLordBusy before leaving.
            MarkLordBusy(c);
            return;
        }

        if (c.Events.ResolvedQuestAt(10, 10, c.Here))
        {
            c.Variables.Money[0] = Money.From(c.HereQuery(2) * 3);
            c.State.Party.Purse = c.State.Party.Purse.Add(c.HereQuery(2) * 3);
            MarkLordBusy(c);
            c.State.SavedCard = c.Events.Find(36, -1, c.Here, 10, 10);
            c.State.SavedCard2 = c.IsDaylight ? CitySquare : CitySquareAtNight;
            c.RandomName(c.City.Ordinal + 12);
            c.Next = Errand10Paid;
            return;
        }

        if (roll < 50)
        {
            c.Variables.Money[0] = Money.From(c.HereQuery(2) * 7);
            c.RandomName(c.City.Ordinal + 12);
            // A text of 0 means no extra screen text is shown before the quest starts.
            if (text != 0)
            {
                c.Screen.Text(text);
            }

            c.Variables.Location = c.NearestLocationOfType(tile.X, tile.Y, 2);
            c.StartQuest3(
                10,
                c.Variables.Location,
                c.City.Ordinal + 98,
                15,
                2,
                0);
            c.PassHours(1);
            c.State.SavedCard = c.IsDaylight ? CitySquare : CitySquareAtNight;
            c.State.SavedCard2 = c.Variables.Location;
            c.Next = Commission;
            return;
        }

        c.PassHours(1);
        c.Variables.Money[0] = Money.From(c.HereQuery(2) * 3);
        if (text != 0)
        {
            c.Screen.Text(text);
        }

        c.State.SavedCard = c.StartQuest10(10);
        c.State.SavedCard2 = c.IsDaylight ? CitySquare : CitySquareAtNight;
        c.Next = Errand10Offered;
    }

    private static void MarkLordBusy(CardContext c)
    {
        // Adds a 72-hour event at this location with fixed parameters.
        c.Events.Create(-2, c.Here, 95, 7, 10, 0, 0, 72);
    }

    private void AskForAnAudience(CardContext c, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;

        // A chance of 0, meaning standing at or below −40, goes straight to the challenged card.
        if (chance == 0)
        {
            c.Next = Challenged;
            return;
        }

        // While Shut is active, screen text 1 is shown and the party returns to the square without
        // a roll.
        if (c.EventAtHere(Shut))
        {
            c.Screen.Text(Challenged);
        }
        else
        {
            var roll = c.Random(100);

            if (roll <= chance)
            {
                int text;

                // A higher HereQuery(0), plus a tenth of PartyGet(4), makes it likelier that the
                // audience comes after one hour. Otherwise the party waits 2 to 4 hours, capped at
                // the hours left until 18.
                if (c.HereQuery(0) + c.PartyGet(4) / 10 >= roll)
                {
                    c.PassHours(1);
                    Card.ShowPicture(c, ClerkPicture);
                    text = 4;
                }
                else
                {
                    c.Variables.Numbers[0] = System.Math.Min(c.Random(3) + 2, TimeOfDay.HoursUntil((int)c.State.Date.Hour, 18));
                    c.PassHours(c.Variables.Numbers[0]);
                    Card.ShowPicture(c, ClerkPicture);
                    text = 2;
                }

                // Setting Refused for a week means a later audience in that week is rated 1,
                // unless Welcome or a resolved quest raises it.
                c.EventHere(Refused, 7 * 24);
                ReceiveACommission(c, text);
                return;
            }
            else
            {
                c.EventHere(Refused, 7 * 24);
                // A roll above twice the chance, such as chance 30 and roll 70, lowers standing by
                // 10 and sends the party to the side street. Smaller misses wait until 19 and
                // lower standing by only 1.
                if (chance * 2 < roll)
                {
                    c.LocationSet(c.Here, 0, c.HereQuery(0) - 10);

                    Card.ShowPicture(c, TurnedAwayPicture);
                    c.Screen.Text(5);
                    c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
                    return;
                }

                c.PassHours(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19));
                c.LocationSet(c.Here, 0, c.HereQuery(0) - 1);
                Card.ShowPicture(c, WaitedOutPicture);
                c.Screen.Text(3);
            }

            c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
            return;
        }

        c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
    }

    private void AskForAnErrand(CardContext c, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;

        if (chance == 0)
        {
            c.Next = Challenged;
            return;
        }

        if (c.EventAtHere(Shut))
        {
            c.Screen.Text(Challenged);
        }
        else
        {
            var roll = c.Random(100);

            if (roll <= chance)
            {
                // The quick path is harder than the audience's: a third of HereQuery(0) and a
                // twentieth of PartyGet(4). Otherwise two hours pass, Shut is added for the hours
                // until hour 18 (the CitySquare value), and the method returns without setting
                // Next.
                if (c.HereQuery(0) / 3 + c.PartyGet(4) / 20 >= roll)
                {
                    c.PassHours(1);
                    Card.ShowPicture(c, ClerkPicture);
                    ReceiveACommission(c, 4);
                    return;
                }
                else
                {
                    c.PassHours(2);
                    c.Events.Create(-2, c.Here, 90, Shut, 0, 99, 4, TimeOfDay.HoursUntil((int)c.State.Date.Hour, CitySquare));
                    Card.ShowPicture(c, DeskPicture);
                    c.Screen.Text(7);
                    Card.ShowPicture(c, Picture);
                    return;
                }
            }
            else
            {
                c.EventHere(Refused, 7 * 24);
                // The party is turned away only when the roll is above twice the chance and
                // HereQuery(0) is below 10. Standing that is not negative is clamped to 0..99
                // after dropping by 10, so it cannot go below 0, while negative standing keeps
                // falling.
                if (chance * 2 < roll && c.HereQuery(0) < 10)
                {
                    if (c.HereQuery(0) >= 0)
                    {
                        c.LocationSet(c.Here, 0, System.Math.Clamp(c.HereQuery(0) - 10, 0, 99));
                    }
                    else
                    {
                        c.LocationSet(c.Here, 0, c.HereQuery(0) - 10);
                    }

                    Card.ShowPicture(c, TurnedAwayPicture);
                    c.Screen.Text(5);
                    c.Next = c.IsDaylight ? SideStreet : SideStreetAtNight;
                    return;
                }

                Card.ShowPicture(c, DeskPicture);
                c.Screen.Text(6);
            }

            c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
            return;
        }

        c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
    }

    private void CallUponASaint(CardContext c)
    {
        // A result of −1 returns without setting Next. A result of 1 grants quest 3 directly, with
        // no audience roll. Any other result shows text 11 and reopens the hall.
        var custodian = c.InvokeSaint(c.MenuMember, c.CardSaints[c.MenuEntrySlot]);
        if (custodian == -1)
        {
            return;
        }

        c.Variables.Chosen[1] = c.MenuMember;

        if (custodian - 1 == 0)
        {
            // Menu slots 0 to 2 share text 9, and slot 3 uses text 10.
            switch (c.MenuSlot)
            {
                case 0:
                case 1:
                case 2:
                {
                    Card.ShowPicture(c, DeskPicture);
                    c.Screen.Text(9);
                    Card.ShowPicture(c, ClerkPicture);
                    c.Screen.Text(8);
                    break;
                }

                case 3:
                {
                    Card.ShowPicture(c, DeskPicture);
                    c.Screen.Text(10);
                    Card.ShowPicture(c, ClerkPicture);
                    c.Screen.Text(8);
                    break;
                }
            }

            var tile = c.State.Locations[c.Here];
            c.Variables.Location = c.NearestLocationOfType(tile.X, tile.Y, 2);
            c.StartQuest3(
                10,
                c.Variables.Location,
                c.City.Ordinal + 98,
                15,
                2,
                0);
            c.PassHours(1);
            c.State.SavedCard = c.IsDaylight ? CitySquare : CitySquareAtNight;
            c.State.SavedCard2 = c.Variables.Location;
            c.Next = Commission;
            return;
        }

        Card.ShowPicture(c, RefusedPicture);
        c.Screen.Text(11);
        Card.ShowPicture(c, Picture);
        c.Next = CardNumber;
    }

    private void InquireAboutPrisoners(CardContext c)
    {
        // With a party average skill 15 of 40, a roll below 20 succeeds. The second Hostile check
        // covers a hostile location where that roll failed.
        if (c.Hostile() && c.PartyAverageSkill(15) / 2 > c.Random(100))
        {
            Card.ShowPicture(c, ClerkPicture);
            c.Screen.Text(14);
            c.Next = PrisonWindow;
        }
        else if (c.Hostile())
        {
            Card.ShowPicture(c, GuardPicture);
            c.Screen.Text(15);
            c.Next = Challenged;
        }
        else
        {
            Card.ShowPicture(c, ClerkPicture);
            c.Screen.Text(16);
            // At a non-hostile location only the clerk's text is shown, and Next is left
            // unchanged.
            Card.ShowPicture(c, Picture);
        }
    }

    private void VisitPrisoners(CardContext c)
    {
        // This check fails when the roll is above the chance that VisitChance reports. A
        // non-hostile location always leads to the prison window.
        if (c.Hostile() && (c.PartyAverageSkill(15) + c.PartyAverageAttribute(4)) / 4 < c.Random(100))
        {
            Card.ShowPicture(c, GuardPicture);
            c.Screen.Text(15);
            c.Next = Challenged;
        }
        else
        {
            Card.ShowPicture(c, PrisonerPicture);
            c.Screen.Text(17);
            Card.ShowPicture(c, Picture);
            c.Next = PrisonWindow;
        }
    }

    private void TrainWithTheGuard(CardContext c, int chance)
    {
        c.PassHours(1);

        if (c.Random(100) <= chance)
        {
            // A success adds five week-long events keyed by the value 40, with sub-values 0, 1, 2,
            // 3 and 6. The pay uses the same rolled term as TrainingChance, plus 20 instead of 10.
            c.Events.Create(-2, c.Here, 50, ClerkPicture, 0, 50, 0, 7 * 24);
            c.Events.Create(-2, c.Here, 50, ClerkPicture, 1, CitySquareAtNight, 0, 7 * 24);
            c.Events.Create(-2, c.Here, 50, ClerkPicture, 2, CitySquareAtNight, 0, 7 * 24);
            c.Events.Create(-2, c.Here, 50, ClerkPicture, 3, CitySquareAtNight, 0, 7 * 24);
            c.Events.Create(-2, c.Here, 50, ClerkPicture, 6, CitySquareAtNight, 0, 7 * 24);

            var earned = c.HereQuery(2) * 3 + (c.HereQuery(33) & 0xFFFF) % 11 + 20;
            c.Variables.Money[0] = Money.From(0, earned);

            Card.ShowPicture(c, GuardPicture);
            c.Screen.Text(12);
        }
        else
        {
            c.AdjustReputation(c.Here, -1, -1);

            Card.ShowPicture(c, GuardPicture);
            c.Screen.Text(PrisonerPicture);
        }

        // Both outcomes add event 65 for the hours until hour 5 plus a full day.
        c.EventHere(65, TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5) + 24);
        c.Next = c.IsDaylight ? CitySquare : CitySquareAtNight;
    }

    /// <summary>
    /// Shows text 0, passes no time and sets card 4 as next.
    /// </summary>
    private static void LetNothingHappen(CardContext c)
    {
        c.Screen.Text(0);
        c.PassHours(0);
        c.Next = 4;
    }
}
