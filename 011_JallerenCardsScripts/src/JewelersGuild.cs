/*
 * Runs card 93, the guild by day. It builds a menu whose options depend on the politics quest's
 * facts for the current city, then hands the chosen line to a helper that rolls against the chance
 * from its matching hint method. The facts work as bitfields, and Guild (128) is the bit this card
 * sets through NoteFact and tests with & -128, so what was tried on earlier visits changes which
 * options appear. The local standing, read from location slot 0, is shared by the hint lambdas and
 * the accusation handler. Outcomes stay here, move to street card 93 or 94, or pass to card 106 or
 * 108 through SavedCard.
 */
using System;
using Jalleren.Cards;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>Card 93 — The Jeweler's Guild by day.</summary>
public sealed class JewelersGuild : Card
{
    public override int Number => 93;

    private const int Guild = 128, PoliticsQuest = 2, FactKind = 28, MainPicture = 1, CityStreets = 23;

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        c.Next = Number; // coming back returns to this card.

        var evening = Menu(c, 0);
        // Option 3 is left out here; only the gossip fact 9 below can enable it.
        evening.Enable(0, 1, 2, 4, 5, 6);
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            // Without the politics quest in this city, options 1 to 5 are hidden, leaving option 0
            // and options 6 to 9.
            evening[1] = evening[2] = evening[3] = evening[4] = evening[5] = OptionState.Hidden;
        }
        else
        {
            // Fact sign-extends each byte, so & -128 is non-zero exactly when bit 128, the Guild
            // bit that NoteFact writes, is set.
            if ((Fact(c, 3) & -128) != 0) { evening[1] = OptionState.Shown; }
            if ((Fact(c, 4) & -128) != 0) { evening[2] = OptionState.Shown; }
            if ((Fact(c, 5) & -128) != 0) { evening[4] = evening[5] = OptionState.Shown; }
            if ((Fact(c, 9) & -128) != 0) { evening[3] = OptionState.Enabled; }
            // A city streets fact equal to Guild hides both sneaking options again, overriding
            // fact 5 above.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild) { evening[4] = evening[5] = OptionState.Hidden; }
        }

        // The lambdas below capture this local, and AccuseTheGuildLeader lowers it by ref, so
        // hints read afterwards in this Run see the new value.
        int standing = c.LocationQuery(c.Here, 0);
        c.SetCardItems(95, 101, 97, 102);
        c.SetCardSaints(0, 89, 97, Guild);
        // ItemsUsable decides option 5's state only while it is still Enabled; a Hidden or Shown
        // state set above is kept.
        if (evening[5] == OptionState.Enabled) { evening[5] = c.ItemsUsable(); }

        // The entries map to option indices 0 to 9 in order. Each pairs an action that receives
        // the chance with the hint that computes it.
        return evening.Run(
            new MenuLine(_ => { c.PassHours(1); c.Next = StreetCard(c); }, OptionHint.Saying("Success is assured.")),
            new MenuLine(chance => ListenForGossip(c, evening, chance), () => GossipChance(c, standing)),
            new MenuLine(chance => RequestAnAudience(c, evening, chance), () => AudienceChance(c, standing)),
            new MenuLine(chance => AccuseTheGuildLeader(c, ref standing, chance), () => AccusationChance(c, standing)),
            new MenuLine(chance => SneakIn(c, chance), () => SneakChance(c)),
            new MenuLine(chance => SneakInUnderCover(c, chance), OptionHint.Saying("Select a person and a potion."), () => PotionCoverHint(c)),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; }, () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => { c.PassHours(0); c.Next = CityStreets; }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.")));
    }

    /// <summary>The politics quest's fact of this type for this city, read as a signed byte.</summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>Notes a fact of this type for the guild here.</summary>
    private static void NoteFact(CardContext c, int type)
        => c.Events.Update(-2, c.Here, FactKind, type, Guild, PoliticsQuest, EventUpdate.Or);

    /// <summary>Where the street leads from the guild: back to this card by day, to the guild at night after dark.</summary>
    private static int StreetCard(CardContext c) => c.IsDaylight ? 93 : 94;

    private static OptionHint GossipChance(CardContext c, int standing)
    {
        // Skill 10 plus standing is capped by the sum of attributes 4 and 3, then clamped to
        // 0..99. For example, skill 40, standing 5 and attributes 20 and 15 give min(35, 45) = 35.
        int chance = c.Skill(c.Leader, 10) + standing;
        return new OptionHint(Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), chance), 0, 99), "", c.Leader);
    }

    private static void ListenForGossip(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        int roll = c.Random(100);
        if (roll < chance)
        {
            // A roll under the chance leaves a margin of at least 1, so the division cannot be by
            // zero. Hours are min(4, 100 / margin): chance 90 with roll 10 gives 100 / 80 = 1
            // hour, and any margin of 25 or less gives 4.
            chance -= roll;
            c.PassHours(Math.Min(4, 100 / chance));
            // The sum is negative if the query is, and C# % keeps that sign, so the range check
            // skips the text then. Otherwise one of texts 13 to 17 is shown.
            int line = (c.LocationQuery(c.Here, 33) + Guild) % 5;
            if (line is >= 0 and <= 4) { c.Screen.Text(13 + line, TextFrame.BlankPage); }
            // Fact 9 is what enables the accusation option on later visits.
            NoteFact(c, 9);
            c.PracticeSkill(c.Leader, 10, 7, 10);
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10);
            c.PassHours(2);
            c.Screen.Text(1, TextFrame.BlankPage);
        }
        // Both outcomes mark the gossip option Shown for the rest of this menu and record fact 3,
        // which the menu setup reads on the next visit.
        menu[1] = OptionState.Shown;
        NoteFact(c, 3);
    }

    private static OptionHint AudienceChance(CardContext c, int standing)
        => new(Math.Clamp(c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5) + standing, 0, 99), "", c.Leader);

    private static void RequestAnAudience(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        // The Shown state and fact 4 are recorded before the roll, so either outcome counts as
        // tried.
        menu[2] = OptionState.Shown;
        NoteFact(c, 4);
        if (c.Random(100) < chance)
        {
            c.PracticeSkill(c.Leader, 10, 1, 6);
            c.PassHours(2);
            // SavedCard and GuildCode are filled in before moving to card 106.
            c.SavedCard = StreetCard(c);
            c.GuildCode = Guild;
            c.Next = 106;
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 6);
            c.Screen.Text(3, TextFrame.BlankPage);
            // Waits half of HoursUntil from the current hour to 19, at most 3 hours: a result of 6
            // gives 3, and a result of 4 gives 2.
            c.PassHours(Math.Min(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19) / 2, 3));
        }
    }

    private static OptionHint AccusationChance(CardContext c, int standing)
    {
        c.Variables.Chosen[0] = c.Leader;
        // Skill 10 counts twice: attribute 30, skill 20 and standing 0 give 70.
        return new OptionHint(Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) * 2 + standing, 0, 99), "", -2);
    }

    private static void AccuseTheGuildLeader(CardContext c, ref int standing, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(c.Leader, 10, 7, 10);
            c.Random(9);
            c.Screen.Text(11, TextFrame.OnPicture);
            // The decrement and the write to location slot 0 keep the in-menu standing and the
            // stored value equal.
            standing -= 1;
            c.LocationSet(c.Here, 0, standing);
            c.PassHours(3);
            c.Next = CityStreets;
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = CityStreets;
            // A failed accusation clears this guild's bit in facts 8 and 9. Fact 9 is the gossip fact that enables
            // option 3.
            c.Events.Update(-2, c.Here, FactKind, 8, -129, 2, EventUpdate.And);
            c.Events.Update(-2, c.Here, FactKind, 9, -129, 2, EventUpdate.And);
            // Fact 4 is noted again, so the audience option shows as Shown on later visits.
            NoteFact(c, 4);
        }
    }

    private static OptionHint SneakChance(CardContext c)
    {
        int skill = c.PartyMinSkill(15);
        int stealth = c.PartyMinSkill(16);
        // The chance is the lower of the two PartyMinSkill results for skills 15 and 16.
        return new OptionHint(stealth > skill ? skill : stealth, "", -2);
    }

    /// <summary>The member's better of the two sneaking skills.</summary>
    private static int SneakingSkill(CardContext c, int member)
        => c.Skill(member, 16) > c.Skill(member, 15) ? 16 : 15;

    private static void SneakIn(CardContext c, int chance)
    {
        int roll = c.Random(100);
        // Fact 5 is noted before either outcome. A roll above the chance leads to card 108 with
        // SavedCard set, and each member practises their better sneaking skill with 1. Otherwise
        // the party is sent back to the street card after two hours.
        NoteFact(c, 5);
        if (roll > chance)
        {
            for (int member = 0; member < c.PartySize; member++) { c.PracticeSkill(-2, SneakingSkill(c, member), 1, 10); }
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            c.SavedCard = StreetCard(c);
            c.Next = 108;
        }
        else
        {
            for (int member = 0; member < c.PartySize; member++) { c.PracticeSkill(-2, SneakingSkill(c, member), 0, 10); }
            c.Screen.Text(4, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = StreetCard(c);
        }
    }

    private static OptionHint PotionCoverHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int[] potions = [25, 30, 37, 45];
        // The menu slot is clamped to 0..3 before it indexes the potion bonuses: slot 2 with a
        // skill of 30 gives 30 + 37 = 67.
        int drunk = Math.Clamp(c.MenuSlot, 0, 3);
        return new OptionHint(Math.Clamp(c.PartyMinSkill(15, 16) + potions[drunk], 0, 99), "", c.MenuMember);
    }

    private static void SneakInUnderCover(CardContext c, int chance)
    {
        int roll = c.Random(100);
        NoteFact(c, 5);
        // The outcomes split as in SneakIn. The failure text (7 to 10) follows the chosen slot,
        // and the improvement odds are lower there, 8 against 16, with 2 in place of 4.
        if (roll > chance)
        {
            ImproveSneaking(c, 16, 4);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            c.SavedCard = StreetCard(c);
            c.Next = 108;
        }
        else
        {
            ImproveSneaking(c, 8, 2);
            switch (c.MenuSlot)
            {
                case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                case 2: c.Screen.Text(9, TextFrame.BlankPage); break;
                case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
            }
            c.PassHours(1);
            c.Next = StreetCard(c);
        }
    }

    /// <summary>Gives each member a chance to improve the better of the two sneaking skills.</summary>
    private static void ImproveSneaking(CardContext c, int percent, int most)
    {
        for (int member = 0; member < c.PartySize; member++)
        {
            int skill = SneakingSkill(c, member);
            // Each member rolls separately. A roll at or below percent adds an ImproveRoll based
            // on the current level of their better sneaking skill, called with 1 and most.
            if (c.Random(100) <= percent) { c.AddSkill(member, skill, c.ImproveRoll(c.Skill(member, skill), 1, most)); }
        }
    }
}
