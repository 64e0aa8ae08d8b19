/*
 * Runs the Clothmakers' street card. Run reads the Politics quest's facts at the current place,
 * where this quest owns bit 64 of each fact value, to decide which menu lines to offer, then hands
 * each choice to its own handler. Handlers record what the party has tried by OR-ing bit 64 into
 * facts: Flag reads the bit back and MarkFact sets it, so the next visit greys or reveals lines.
 * Each handler sets c.Next to the card to go to: this street by day or night, card 26, or a guild
 * or sneaking card. Where the next card needs them, State.SavedCard and the map X are set first.
 */
using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Clothmakers' street, card 37: ask about the guild, request a meeting
/// with its masters, reveal what is held against it, sneak into its home or
/// create a diversion. By night the street is card 38.
/// </summary>
public sealed class ClothmakersStreet_Cloth00 : Card
{
    public const int CardNumber = 37;

    private const int Picture = 69;
    private const int ClothmakersAtNight = 38;           // this same street, by night
    private const int Back = 26;
    private const int GuildMeeting = 106;
    private const int GuildAudience = 116;
    private const int GuildHostile = 121;
    private const int SneakIntoLeadersHome = 95;
    private const int SneakIntoLeadersHomeBy = 108;
    private const int Politics = 2;
    /// <summary>
    /// MarkFact and RevealTheSecret change only this bit and leave the fact's other bits as they
    /// are, and Flag tests only this bit.
    /// </summary>
    private const int GuildBit = 64;                     // this quest's bit in the facts
    private const int Leaning = 0;
    private const int AskedAbout = 3;
    private const int AskedMasters = 4;
    private const int TriedToSneak = 5;
    private const int KnowsSecret = 8;
    private const int HasProof = 9;
    private const int Special = 23;

    public override int Number => CardNumber;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Every line starts enabled except reveal, which opens only once the HasProof bit is set.
        OptionState ask = OptionState.Enabled, meet = OptionState.Enabled, sneak = OptionState.Enabled, reveal = OptionState.Hidden, items = OptionState.Enabled;
        // Without the Politics quest at this place, every quest line is hidden and only the ways
        // out remain.
        if (!c.Events.QuestAt(Politics, c.Here))
        {
            items = sneak = reveal = meet = ask = OptionState.Hidden;
        }
        else
        {
            // A line whose fact bit is already set goes to the Shown state, the same state the
            // handlers give a line right after it is chosen.
            if (Flag(c, AskedAbout)) ask = OptionState.Shown;
            if (Flag(c, AskedMasters)) meet = OptionState.Shown;
            // A sneak attempt sets both the sneak line and the diversion (items) line to Shown,
            // because SneakIn and CreateADiversion mark the same TriedToSneak fact.
            if (Flag(c, TriedToSneak)) sneak = items = OptionState.Shown;
            if (Flag(c, HasProof)) reveal = OptionState.Enabled;
        }
        // StandingSeen caches place query 0 for AskChance. RevealTheSecret lowers it by one and
        // writes it back.
        c.StandingSeen = c.HereQuery(0);
        c.SetCardItems(new[] { SneakIntoLeadersHome, 101, 97, 102 });
        // Only a still-enabled items line is replaced by ItemsUsable's state, so a Shown or Hidden
        // line keeps the state set above.
        if (items == OptionState.Enabled) items = c.ItemsUsable();
        CardMenu menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 4, 5, 6, 8);
        menu[0] = OptionState.Hidden;
        menu[1] = ask;
        menu[2] = meet;
        menu[3] = reveal;
        menu[4] = sneak;
        menu[5] = items;
        // c.Next starts as this card's number, and a handler that sets nothing else leaves it so.
        c.Next = Number;
        return menu.Run(
            // 0 — barter.
            new MenuLine(choose: () => { c.Barter(8, 67108864L, null); c.PassHours(1); c.Next = ThisStreet(c); }),
            // 1 — ask about the guild.
            new MenuLine(choose: (i) => AskAboutTheGuild(c, menu, i), hint: () => AskChance(c)),
            // 2 — request a meeting with the masters.
            new MenuLine(choose: (i) => RequestMeeting(c, menu, i), hint: () => MeetingChance(c)),
            // 3 — reveal whatever is held against the guild.
            new MenuLine(choose: (i) => RevealTheSecret(c, i), hint: () => RevealChance(c)),
            // 4 — sneak into the guild's home.
            new MenuLine(choose: (i) => SneakIn(c, i), hint: () => SneakChance(c)),
            // 5 — create a diversion.
            new MenuLine(choose: (i) => CreateADiversion(c, i), hint: OptionHint.Saying("Select a person and a potion.", -2), popup: () => DiversionChance(c, c.MenuSlot)),
            // 6 — go away.
            new MenuLine(choose: () => { c.PassHours(0); c.Next = Back; }),
            new MenuLine(choose: () => c.PassHours(0)),
            new MenuLine(choose: () => { c.PassHours(0); c.Next = Back; }));
    }

    /// <summary>
    /// Picks the day or night variant of this street, used wherever a handler keeps the party on
    /// the street.
    /// </summary>
    private static int ThisStreet(CardContext c) => c.IsDaylight ? CardNumber : ClothmakersAtNight;
    /// <summary>
    /// True when bit 64 is set in the fact value: 72 (64 + 8) counts as set, 8 does not.
    /// </summary>
    private static bool Flag(CardContext c, int fact) => (c.Events.FactValue(Politics, fact, c.Here) & GuildBit) != 0;
    /// <summary>
    /// ORs bit 64 into the fact, so marking twice changes nothing further and other bits survive.
    /// </summary>
    private static void MarkFact(CardContext c, int fact) => c.Events.Update(-2, c.Here, 28, fact, GuildBit, Politics, EventUpdate.Or);
    /// <summary>
    /// Copies MapPosition with only X changed. The guild cards are entered with X at 0 or 64.
    /// </summary>
    private static void SetMapX(CardContext c, int x) => c.State.MapPosition = c.State.MapPosition with { X = x };

    /// <summary>
    /// Picks which secret is held. For example, place query 33 of 10 gives (10 + 64) % 7 = 4, which
    /// is proof item 126. A negative sum gives a negative remainder, which ProofItem maps to -1.
    /// </summary>
    private static int SecretKind(CardContext c) => (c.HereQuery(33) + GuildBit) % 7;

    /// <summary>
    /// Maps each secret kind to its proof item. Kinds 0 and 2 share item 120, and any value outside
    /// 0–6 gives -1, meaning no item.
    /// </summary>
    private static int ProofItem(int kind) => kind switch
    {
        0 or 2 => 120,
        1 => 121,      // 0x79
        3 => 124,      // 0x7C
        4 => 126,      // 0x7E
        5 => 127,      // 0x7F
        6 => 128,      // 0x80
        _ => -1,
    };

    /// <summary>The leader's skill 10 plus the standing seen, capped by the sum of attributes 3 and 4.</summary>
    private static OptionHint AskChance(CardContext c)
    {
        // Example: skill 40 and standing 5 give 45 points. Attributes 4 and 3 of 20 and 15 cap
        // that at 35, which already lies within 0–99.
        int points = c.Skill(c.Leader, 10) + c.StandingSeen;
        return OptionHint.ChanceOf(Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), points), 0, 99), c.Leader);
    }

    private void AskAboutTheGuild(CardContext c, CardMenu menu, int chance)
    {
        // Puts the leader in chosen slot 0 before any page is shown.
        c.Variables.Chosen[0] = c.Leader;
        int roll = c.Random(100);
        // Support[0] is filled from the guild's side before the roll, whatever the outcome.
        c.Support[0] = c.SideOf(GuildBit);
        if (roll < chance)
        {
            // The margin is at least 1 because roll < chance, so the division is never by zero.
            // Hours shrink as the margin grows: margin 10 gives min(4, 10) = 4, margin 30 gives 3,
            // margin 50 gives 2.
            chance -= roll;
            c.PassHours(Math.Min(4, 100 / chance));
            // This is an exact comparison: the whole Special fact must equal 64, not just have bit
            // 64 set.
            if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit)
            {
                c.Screen.Text(22, TextFrame.BlankPage);
                ShowPicture(c, Picture);
                c.Screen.Text(2, TextFrame.BlankPage);
                ShowPicture(c, Picture);
                Done(c, menu);
            }
            else if (Flag(c, KnowsSecret))
            {
                // Shows one page per secret kind. A kind outside 0–6 shows no page but still goes
                // on to mark HasProof.
                switch (SecretKind(c))
                {
                    case 0:
                        c.Screen.Text(13, TextFrame.BlankPage);
                        break;
                    case 1:
                        ShowPicture(c, Picture);
                        c.Screen.Text(14, TextFrame.BlankPage);
                        ShowPicture(c, Picture);
                        break;
                    case 2:
                        c.Screen.Text(15, TextFrame.BlankPage);
                        break;
                    case 3:
                        c.Screen.Text(16, TextFrame.BlankPage);
                        break;
                    case 4:
                        c.Screen.Text(17, TextFrame.BlankPage);
                        break;
                    case 5:
                        c.Screen.Text(18, TextFrame.BlankPage);
                        break;
                    case 6:
                        c.Screen.Text(19, TextFrame.BlankPage);
                        break;
                }
                // Setting HasProof enables the reveal line on the next visit. This visit's menu is
                // not changed here.
                MarkFact(c, HasProof);
                c.PracticeSkill(c.Leader, 10, 7, 10, 0);
                Done(c, menu);
            }
            else
            {
                ShowPicture(c, Picture);
                c.Screen.Text(1, TextFrame.BlankPage);
                ShowPicture(c, Picture);
                Done(c, menu);
            }
        }
        else
        {
            // A failed ask still practises the skill, passing 0 where success passed 7 or nothing,
            // and costs a flat 2 hours.
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            c.PassHours(2);
            ShowPicture(c, Picture);
            c.Screen.Text(1, TextFrame.BlankPage);
            ShowPicture(c, Picture);
            Done(c, menu);
        }
    }

    private static void Done(CardContext c, CardMenu menu)
    {
        menu[1] = OptionState.Shown;
        MarkFact(c, AskedAbout);
    }

    private static OptionHint MeetingChance(CardContext c)
    {
        // The hint is assured only when Special is exactly 64 and Leaning is -1, a case
        // RequestMeeting routes to the hostile guild card.
        if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit && c.Events.FactValue(Politics, Leaning, c.Here) == -1)
        {
            return OptionHint.Say("Success is assured.", -2);
        }
        // Example: place query 0 of 5, skill 30 and attribute 5 of 25 give 60%. The result is
        // clamped to 1–99.
        return OptionHint.ChanceOf(Math.Clamp(c.HereQuery(0) + (c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5)), 1, 99), c.Leader);
    }

    private void RequestMeeting(CardContext c, CardMenu menu, int chance)
    {
        // The line is marked used before any outcome, so even a route straight to another card
        // keeps the record.
        menu[2] = OptionState.Shown;
        MarkFact(c, AskedMasters);
        if (c.Events.QuestAt(Politics, c.Here))
        {
            // With Special exactly 64 no roll is made. Leaning 0 leads to the audience, -1 to the
            // hostile guild, and any other value to a refusal that stays on the street.
            if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit)
            {
                if (c.Events.FactValue(Politics, Leaning, c.Here) == 0)
                {
                    // X = 0 and SavedCard = 26 are set before the next card is chosen, for the
                    // guild card to read.
                    SetMapX(c, 0);
                    c.State.SavedCard = Back;
                    c.Next = GuildAudience;
                }
                else if (c.Events.FactValue(Politics, Leaning, c.Here) == -1)
                {
                    SetMapX(c, 0);
                    c.State.SavedCard = Back;
                    c.Next = GuildHostile;
                }
                else
                {
                    c.Screen.Text(22, TextFrame.BlankPage);
                    c.Screen.Text(3, TextFrame.BlankPage);
                    c.PassHours(1);
                    c.Next = ThisStreet(c);
                }
            }
            else if (c.Random(100) <= chance && c.Events.FactValue(Politics, Leaning, c.Here) != 0)
            {
                c.PracticeSkill(c.Leader, 10, 1, 6, 0);
                c.PassHours(2);
                SetMapX(c, 64);
                // SavedCard here is the street itself, by day or night, not card 26 as in the
                // other guild routes.
                c.State.SavedCard = ThisStreet(c);
                c.Next = GuildMeeting;
            }
            else
            {
                c.PracticeSkill(c.Leader, 10, 0, 6, 0);
                c.Screen.Text(3, TextFrame.BlankPage);
                // Waits half of the hours TimeOfDay.HoursUntil gives for hour 19, capped at 3. For
                // example, 6 hours gives 3 and 2 hours gives 1.
                c.PassHours(Math.Min(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19) / 2, 3));
                c.Next = ThisStreet(c);
            }
        }
        else
        {
            // % binds before + and -, so only place query 33 is reduced. Query 9 of 20 and query
            // 33 of 37 give 20 + 7 - 5 = 22.
            int vary = c.HereQuery(9) + c.HereQuery(33) % 15 - 5;
            // The type 40/14 event is created only when none exists here, so repeated requests do
            // not stack events.
            if (!c.EventTypeAtHere(40, 14)) c.Events.Create(-2, c.Here, vary, 40, 14, 50, 0, 168, 0, 0);
            // Money slot 0 gets Random(vary + 100) clamped to 80–150, in the third Money.From
            // field. With vary 22 the draw is Random(122), so any draw below 80 becomes 80.
            c.Variables.Money[0] = Money.From(0, 0, Math.Clamp(c.Random(vary + 100), 80, 150));
            c.PassHours(1);
            c.Screen.Text(23, TextFrame.OnPicture);
            c.Next = Back;
        }
    }

    private static OptionHint RevealChance(CardContext c)
    {
        // The hint sets chosen slot 0 while only computing a chance.
        c.Variables.Chosen[0] = c.Leader;
        // Example: attribute 20, skill 25 and place query 4 give 20 + 50 + 4 = 74. Holding the
        // proof doubles this to 148, which is clamped to 99.
        int points = c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) * 2 + c.HereQuery(0);
        if (Flag(c, KnowsSecret))
        {
            int proof = ProofItem(SecretKind(c));
            // Doubling needs both the KnowsSecret bit and the matching proof item in the party.
            if (proof != -1 && c.CountItems(-2, proof) != 0) points <<= 1;
        }
        return OptionHint.ChanceOf(Math.Clamp(points, 0, 99), -2);
    }

    private void RevealTheSecret(CardContext c, int chance)
    {
        // Both secret bits are cleared (AND with ~64) and the proof item is taken before the roll,
        // so they are spent whether the reveal succeeds or not.
        c.Events.Update(-2, c.Here, 28, KnowsSecret, ~GuildBit, Politics, EventUpdate.And);
        c.Events.Update(-2, c.Here, 28, HasProof, ~GuildBit, Politics, EventUpdate.And);
        int proof = ProofItem(SecretKind(c));
        if (proof != -1) c.TakeItem(-2, proof);
        if (c.Random(100) <= chance)
        {
            c.PracticeSkill(c.Leader, 10, 7, 10, 0);
            // Support[0] becomes Random(3) - 1 and is stored as the guild's side.
            c.Support[0] = c.Random(3) - 1;
            c.SetSide(GuildBit, c.Support[0]);
            c.Screen.Text(11, TextFrame.OnPicture);
            // Standing drops by one and is written back with LocationSet at index 0.
            c.StandingSeen--;
            c.LocationSet(c.Here, 0, c.StandingSeen);
            c.PassHours(3);
            c.Next = Back;
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = Back;
            // A failed reveal marks AskedMasters, so the meeting line shows as used on the next
            // visit.
            MarkFact(c, AskedMasters);
        }
    }

    /// <summary>
    /// The sneak chance is the lower of the party's minimums in skills 15 and 16. It is not
    /// clamped.
    /// </summary>
    private static OptionHint SneakChance(CardContext c) => OptionHint.ChanceOf(Math.Min(c.PartyMinSkill(15), c.PartyMinSkill(16)), -2);
    /// <summary>
    /// Picks the higher of a member's skills 15 and 16. A tie picks 15.
    /// </summary>
    private static int SneakSkill(CardContext c, int member) => c.Skill(member, 16) > c.Skill(member, 15) ? 16 : 15;

    private void SneakIn(CardContext c, int chance)
    {
        int roll = c.Random(100);
        // The attempt is recorded before the roll, so both lines show as used next visit whatever
        // happens.
        MarkFact(c, TriedToSneak);
        // A roll above the chance takes the branch that goes on to the guild-home cards. A roll at
        // or below it stays on the street.
        if (chance < roll)
        {
            for (int i = 0; i < c.PartySize; i++)
            {
                // Only members with status Able practise, across indices 0 to PartySize - 1.
                if (c.Status(i) == CharacterStatus.Able) c.PracticeSkill(-2, SneakSkill(c, i), 1, 10, 0);
            }
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            // If Special is exactly 64, the party goes to card 95 with map X set to 64. Otherwise
            // it goes to card 108 with X unchanged.
            if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit)
            {
                c.State.SavedCard = Back;
                SetMapX(c, 64);
                c.Next = SneakIntoLeadersHome;
            }
            else
            {
                c.State.SavedCard = Back;
                c.Next = SneakIntoLeadersHomeBy;
            }
        }
        else
        {
            for (int i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) == CharacterStatus.Able) c.PracticeSkill(-2, SneakSkill(c, i), 0, 10, 0);
            }
            // A roll at most half the chance picks page 4, otherwise page 20. With chance 40,
            // rolls 0–20 give page 4 and rolls 21–40 give page 20.
            c.Screen.Text(roll * 2 <= chance ? 4 : 20, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = ThisStreet(c);
        }
    }

    private static OptionHint DiversionChance(CardContext c, int slot)
    {
        // The hint also puts the member picked in the popup into chosen slot 0.
        c.Variables.Chosen[0] = c.MenuMember;
        // There is one offset for each menu slot, so MenuSlot must be 0 to 3.
        int[] offset = { 25, 30, 37, 45 };
        // Example: a lowest party skill of 30 in slot 2 gives 30 + 37 = 67%.
        return OptionHint.ChanceOf(Math.Clamp(c.PartyMinSkill(15, 16) + offset[slot], 0, 99), c.MenuMember);
    }

    private void CreateADiversion(CardContext c, int chance)
    {
        int roll = c.Random(100);
        // Records the same fact as sneaking, since TriedToSneak covers both lines.
        MarkFact(c, TriedToSneak);
        if (chance < roll)
        {
            for (int i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) != CharacterStatus.Able) continue;
                // This is the same choice as SneakSkill: skill 16 only when it is strictly higher.
                int skill = c.Skill(i, 15) < c.Skill(i, 16) ? 16 : 15;
                // Each able member gets ImproveRoll(skill, 1, 4) added when a Random(100) draw is
                // 16 or less. The other branch uses 8 and ImproveRoll(skill, 1, 2).
                if (c.Random(100) <= 16) c.AddSkill(i, skill, c.ImproveRoll(c.Skill(i, skill), 1, 4));
            }
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            if (c.Events.FactValue(Politics, Special, c.Here) == GuildBit)
            {
                c.State.SavedCard = Back;
                SetMapX(c, 64);
                c.Next = SneakIntoLeadersHome;
            }
            else
            {
                c.State.SavedCard = Back;
                // Unlike SneakIn, both routes here set map X to 64.
                SetMapX(c, 64);
                c.Next = SneakIntoLeadersHomeBy;
            }
        }
        else
        {
            for (int i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) != CharacterStatus.Able) continue;
                int skill = c.Skill(i, 15) < c.Skill(i, 16) ? 16 : 15;
                if (c.Random(100) <= 8) c.AddSkill(i, skill, c.ImproveRoll(c.Skill(i, skill), 1, 2));
            }
            // Uses the same half-chance test as SneakIn. Pages 7–10 follow MenuSlot, and page 21
            // is shown otherwise.
            if (roll * 2 <= chance)
            {
                switch (c.MenuSlot)
                {
                    case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                    case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                    case 2: c.Screen.Text(9, TextFrame.BlankPage); break;
                    case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
                }
            }
            else
            {
                c.Screen.Text(21, TextFrame.BlankPage);
            }
            c.PassHours(1);
            c.Next = ThisStreet(c);
        }
    }
}
