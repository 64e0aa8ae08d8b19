/*
 * Runs a monastery visit as a menu loop. Each choice either leaves for another card or redraws the
 * menu after rechecking the gate. The Round wrappers turn a handler's Next of this card into the
 * Redraw sentinel, which makes Run loop instead of returning. Every pass recomputes the prayer
 * gift and turns away a party with low standing or low skill. Events at this place remember
 * prayers, tutor and library refusals, and same-day visits, and they decide which options start
 * closed. Options 5, 6, 7 and 9 start hidden.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Cards;
using Jalleren.Core.World;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 54: a monastery. The party may pay for prayers, ask about tutors, the library or healing,
/// visit the abbot, or leave. Low standing turns the party away at the gate.
/// </summary>
public sealed class Monastery_CityM00 : Card
{
    /// <summary>Card number.</summary>
    public const int CardNumber = 54;
    public override int Number => CardNumber;

    private const int Picture = 37;
    private const int GatePicture = 292;
    private const int LibrarianPicture = 302;
    private const int PrayerRoomPicture = 259;
    private const int MonkPicture = 263;
    private const int TutorPicture = 262;
    private const int MonkOfficePicture = 299;
    private const int AbbotPicture = 243;
    private const int DeniedPicture = 310;
    private const int DeniedFriendlyPicture = 297;
    private const int HealingDeniedPicture = 295;
    private const int Church = 19;
    private const int Learn = 57;
    private const int Healer = 180;
    private const int Cleric = 111;
    private const int NoWay = 98;
    private const int MonasteryByDay = 54;
    private const int MonasteryAtNight = 56;
    private const int PrayersGiven = 48;
    private const int TutorsAsked = 40;
    private const int TutorsRefused = 51;
    private const int LibraryRefused = 52;
    private const int HealingAsked = 49;
    private const int SeenToday = 50;
    private const int TeacherOffer = 40;
    /// <summary>
    /// Sentinel returned by the menu when a handler kept this card as Next. Run loops on it instead
    /// of returning it as a card number.
    /// </summary>
    private const int Redraw = int.MinValue;
    private const int PrayersOption = 0;
    private const int TutorsOption = 1;
    private const int LibraryOption = 2;
    private const int HealingOption = 3;
    /// <summary>
    /// Shared by Run and the handlers so CloseOption can change states between redraws of the same
    /// menu.
    /// </summary>
    private CardMenu _menu;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.StandingSeen = c.HereQuery(0);
        // Ten states, one per Round entry below.
        var status = new[]
        {
            OptionState.Enabled, OptionState.Enabled, OptionState.Enabled,
            OptionState.Enabled, OptionState.Enabled, OptionState.Hidden,
            OptionState.Hidden, OptionState.Hidden, OptionState.Enabled, OptionState.Hidden,
        };
        if (c.EventAtHere(PrayersGiven)) status[PrayersOption] = OptionState.Shown;
        if (c.EventAtHere(TutorsAsked)) status[TutorsOption] = OptionState.Shown;
        if (c.EventAtHere(TutorsRefused)) status[TutorsOption] = OptionState.Shown;
        if (c.EventAtHere(LibraryRefused)) status[LibraryOption] = OptionState.Shown;
        if (c.EventAtHere(HealingAsked)) status[HealingOption] = OptionState.Shown;
        // Money[0] holds the prayer gift. The gift is computed before the menu exists so that a
        // purse below it can set the prayers option to Shown.
        c.Variables.Money[0] = Gift(c);
        if (c.State.Party.Purse < c.Variables.Money[0])
            status[PrayersOption] = OptionState.Shown;
        _menu = Menu(c, 0, true);
        _menu.Enable(0, 1, 2, 3, 4, 5, 6, 7, 8, 9);
        for (int i = 0; i < status.Length; i++)
            _menu[i] = status[i];

        // Set to 5 on a repeat visit the same day and 0 otherwise, then handed to the menu's
        // Block.
        var blocked = 0;
        var round = new[]
        {
            Round(c, () =>
            {
                PayForPrayers(c);
            }, () => OptionHint.Say("No risk.", c.Leader)),
            Round(c, chance =>
            {
                AskAboutTutors(c, chance);
            }, () => TutorsChance(c)),
            Round(c, chance =>
            {
                AskForTheLibrary(c, chance);
            }, () => LibraryChance(c)),
            Round(c, chance =>
            {
                AskForHealing(c, chance);
            }, () => HealingChance(c)),
            Round(c, () =>
            {
                Card.ShowPicture(c, MonkOfficePicture);
                c.Screen.Text(12, TextFrame.OnPicture);
                c.Next = Church;
            }, () => OptionHint.Say("No risk.", c.Leader)),
            Round(c, () => { c.State.SavedCard = Church; }, () => OptionHint.Say("Success is assured.", c.Leader)),
            Round(c, () =>
            {
                // Without the quest here and a nonzero fact value, nothing is shown. Next stays on
                // this card and the menu redraws.
                if (c.Events.QuestAt(2, c.Here) && c.Events.FactValue(2, 0, c.Here) != 0)
                {
                    Card.ShowPicture(c, AbbotPicture);
                    c.Screen.Text(9, TextFrame.OnPicture);
                    c.State.SavedCard = Number;
                    c.Next = Cleric;
                }
            }, OptionHint.Saying("No risk.")),
            Round(c, () => { c.Next = c.State.PreviousCard; }, OptionHint.Saying("Success is assured.")),
            Round(c, () => { c.Next = Church; }, OptionHint.Saying("Success is assured.")),
            Round(c, () => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = NoWay; }, OptionHint.Saying("Success is assured.")),
        };
        while (true)
        {
            c.Variables.Money[0] = Gift(c);
            // The gate test runs on every pass. Standing of -40 or lower, or a max skill 9 plus
            // PartyGet(4)/20 of 15 or less, ends the visit at Church.
            if (c.StandingSeen <= -40 || c.PartyMaxSkill(9) + c.PartyGet(4) / 20 <= 15)
            {
                Card.ShowPicture(c, GatePicture);
                c.Screen.Text(1, TextFrame.OnPicture);
                return c.Next = Church;
            }
            // The first pass records SeenToday with a span of 12. Later passes, or later visits
            // while the event holds, get a Block of 5.
            if (c.EventAtHere(SeenToday)) blocked = 5;
            else
            {
                blocked = 0;
                c.EventHere(SeenToday, 12);
            }
            _menu.Block = blocked;
            c.Next = Number;
            var result = _menu.Run(round);
            if (result != Redraw)
                return result;
        }
    }


    /// <summary>
    /// Example: a party of 4 gives From(0, 0, 240), sized by PartySize rather than by living
    /// members.
    /// </summary>
    private static Money Gift(CardContext c) => Money.From(0, 0, c.PartySize * 60);

    /// <summary>
    /// Wraps a handler so that leaving Next on this card becomes Redraw. The menu then returns the
    /// sentinel and Run shows the menu again.
    /// </summary>
    private static MenuLine Round(CardContext c, Action action, Func<OptionHint> hint)
        => new(() => { action(); if (c.Next == CardNumber) c.Next = Redraw; }, hint);

    private static MenuLine Round(CardContext c, Action<int> action, Func<OptionHint> hint)
        => new(chance => { action(chance); if (c.Next == CardNumber) c.Next = Redraw; }, hint);

    private void CloseOption(int option) => _menu[option] = OptionState.Shown;
    /// <summary>
    /// By day this is 54, this card, which Round turns into a redraw. At night it is 56, which
    /// leaves.
    /// </summary>
    private int ThisCardForTheHour(CardContext c)
        => c.IsDaylight ? MonasteryByDay : MonasteryAtNight;

    private void PayForPrayers(CardContext c)
    {
        Card.ShowPicture(c, LibrarianPicture);
        c.Screen.Text(2, TextFrame.OnPicture);
        c.PassHours(c.Random(2) + 1);
        c.Variables.Money[0] = Gift(c);
        c.State.Party.Purse = c.State.Party.Purse.Subtract(c.Variables.Money[0]);
        // Each non-empty member gains attribute 6 of skill 8 / 9 + 1. Example: skill 27 gives +4.
        for (int m = 0; m < c.PartySize; m++)
            if (c.Status(m) != CharacterStatus.Empty)
                c.AddAttribute(m, 6, c.Skill(m, 8) / 9 + 1);
        Card.ShowPicture(c, PrayerRoomPicture);
        c.Screen.Text(3, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        // The PrayersGiven event keeps the option closed on return and adds 25 to LibraryChance.
        c.EventHere(PrayersGiven, 168);
        CloseOption(PrayersOption);
        c.Next = ThisCardForTheHour(c);
    }

    private static OptionHint TutorsChance(CardContext c)
    {
        // The party figure is average skill 9 plus standing plus PartyGet(4)/50, and -2 stands for
        // no named member. The best member's skill 9 plus attribute 5 replaces it only when
        // larger.
        int partyReason = c.PartyAverageSkill(9) + c.HereQuery(0) + c.PartyGet(4) / 50, member = -2;
        int strongest = c.PartyMaxSkill(9) + c.PartyMaxAttribute(5);
        if (strongest > partyReason)
        {
            partyReason = strongest;
            member = c.BestMember;
        }
        return OptionHint.ChanceOf(Math.Clamp(partyReason, 1, 99), member);
    }
    private void AskAboutTutors(CardContext c, int chance)
    {
        Card.ShowPicture(c, MonkPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        c.PassHours(2);
        if (c.Random(100) <= chance)
        {
            // The tithe is the purse in pfennigs divided by 150, cast to short. Example: 3000
            // gives 20.
            short tithe = (short)(c.State.Party.Purse.TotalPfennigs / 150);
            // With HereQuery(2) of 40 and tithe 20, the fee is 60 / 12 = 5. The clamp keeps it
            // between 1 and 15 per head.
            int perHead = Math.Clamp((int)(short)(c.HereQuery(2) + tithe), 12, Healer) / 12;
            c.Variables.Money[0] = Money.From(0, perHead, 0);
            // The three teacher offers are events with 168 as their length.
            c.Events.Create(-2, c.Here, SeenToday, TeacherOffer, 8, SeenToday, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, SeenToday, TeacherOffer, 11, 25, 0, 168, 0, 0);
            c.Events.Create(-2, c.Here, SeenToday, TeacherOffer, 12, 25, 0, 168, 0, 0);
            Card.ShowPicture(c, TutorPicture);
            c.Screen.Text(8, TextFrame.OnPicture);
            Card.ShowPicture(c, Picture);
            CloseOption(TutorsOption);
            c.Next = Number;
            return;
        }
        // On failure the TutorsRefused event is recorded with 55. Both paths close the option and
        // redraw the menu.
        c.EventHere(TutorsRefused, 55);
        Card.ShowPicture(c, TutorPicture);
        c.Screen.Text(6, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        CloseOption(TutorsOption);
        c.Next = Number;
    }
    private static OptionHint LibraryChance(CardContext c)
    {
        // The best sum of record bytes 11 and 12 is the base, credited to BestMember.
        int reason = MaxOfRecordBytes(c, 11, 12), member = c.BestMember;
        // Negative standing costs half its size. Positive standing adds nothing.
        if (c.StandingSeen < 0) reason += c.StandingSeen / 2;
        if (c.EventAtHere(PrayersGiven)) reason += 25;
        reason = Math.Clamp(reason, 0, 99);
        // A chance of 75 or more is raised to certainty.
        if (reason >= 75) reason = 100;
        return OptionHint.ChanceOf(reason, member);
    }

    private static int MaxOfRecordBytes(CardContext c, int first, int second)
    {
        // Indices 0..6 read attributes, 7..13 read attribute maximums, and 14 and up read skills.
        int Byte(Character m, int k)
            => k < 7 ? m.Attributes[k] : k < 14 ? m.AttributeMaximums[k - 7] : m.Skills[k - 14];

        // The result is written into the party's Last query, so Value and Member there change as a
        // side effect.
        PartyQueryResult answer = c.State.Party.Last;
        answer.Value = 0;
        for (int m = 0; m < c.PartySize; m++)
        {
            Character person = c.State.Party.Members[m];
            if (person.Status != CharacterStatus.Empty && Byte(person, first) + Byte(person, second) > answer.Value)
            {
                // Strict greater-than keeps the earlier slot and party order on ties.
                answer.Value = (byte)(c.State.Behaviour.FixAttributeSums
                    ? Byte(person, first) + Byte(person, second)
                    : Byte(person, first) * 2);
                answer.Member = m;
            }
        }
        return answer.Value;
    }
    private void AskForTheLibrary(CardContext c, int chance)
    {
        // The option closes before the roll, so a failed attempt cannot be retried this visit.
        CloseOption(LibraryOption);
        if (c.Random(100) <= chance)
        {
            Card.ShowPicture(c, MonkPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PassHours(1);
            // LibraryRefused is recorded for 1440 even on success, and 720 on failure. That keeps
            // the option closed on later visits.
            c.EventHere(LibraryRefused, 1440);
            c.State.SavedCard = Church;
            c.Next = Learn;
            return;
        }
        c.PassHours(1);
        c.EventHere(LibraryRefused, 720);
        // The refusal scene depends on whether prayers were paid here.
        if (!c.EventAtHere(PrayersGiven))
        {
            Card.ShowPicture(c, MonkPicture);
            c.Screen.Text(4, TextFrame.OnPicture);
            c.PassHours(1);
            Card.ShowPicture(c, DeniedPicture);
            c.Screen.Text(7, TextFrame.OnPicture);
        }
        else
        {
            c.PassHours(1);
            Card.ShowPicture(c, DeniedFriendlyPicture);
            c.Screen.Text(16, TextFrame.OnPicture);
        }
        Card.ShowPicture(c, Picture);
        c.Next = ThisCardForTheHour(c);
    }

    private static bool NobodyHurt(CardContext c)
    {
        bool healthy = true;
        for (int m = 0; m < c.PartySize; m++)
            if (c.Status(m) != CharacterStatus.Empty && c.Attribute(m, 1) * 10 <= c.AttributeMaximum(m, 1) * 9)
                healthy = false;
        return healthy;
    }
    private static OptionHint HealingChance(CardContext c)
    {
        int reason = c.PartyAverageSkill(9) + 20;
        // With nobody hurt the chance is 0, so the roll succeeds only when Random returns 0 or
        // less.
        if (NobodyHurt(c)) reason = 0;
        return OptionHint.ChanceOf(Math.Clamp(reason, 0, 100));
    }
    private void AskForHealing(CardContext c, int chance)
    {
        Card.ShowPicture(c, MonkPicture);
        c.Screen.Text(4, TextFrame.OnPicture);
        Card.ShowPicture(c, Picture);
        c.PassHours(1);
        if (c.Random(100) <= chance)
        {
            // Success hands over to the healer card with Church saved as the card to come back to.
            c.State.SavedCard = Church;
            c.Next = Healer;
            return;
        }
        // Failure closes healing and always leaves for Church.
        CloseOption(HealingOption);
        if (NobodyHurt(c))
        {
            Card.ShowPicture(c, MonkOfficePicture);
            c.Screen.Text(10, TextFrame.OnPicture);
        }
        else
        {
            Card.ShowPicture(c, HealingDeniedPicture);
            c.Screen.Text(11, TextFrame.OnPicture);
            Card.ShowPicture(c, Picture);
        }
        c.Next = Church;
    }
}
