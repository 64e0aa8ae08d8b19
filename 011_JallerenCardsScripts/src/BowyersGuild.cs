/*
 * Runs the daytime guild card: it draws the picture, builds a ten-line menu whose visibility
 * depends on the politics quest facts for this location, and hands each line a hint function and
 * an action. Hints compute the percentage shown for an option; the menu then passes that
 * percentage to the matching action as `chance`. Actions record what was tried through facts of
 * kind 28, adjust skills, time and location values, and set `c.Next` to the card that follows.
 * Several actions return to this card or to the night card (86) depending on daylight after time
 * has passed.
 */
namespace Jalleren.Cards.Scripts;

using System;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Time;

/// <summary>
/// The BOWYER'S GUILD by day.
/// </summary>
public sealed class BowyersGuild : Card
{
    private const int Guild = 8;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int MainPicture = 35;
    private const int CityStreets = 23;

    /// <summary>
    /// Indexed by the secret value `(LocationQuery(Here, 33) + 8) % 7`, so it needs seven entries;
    /// the night card hands out items 120, 121, 124 and 127 for secrets 0, 1, 3 and 5, matching
    /// this table.
    /// </summary>
    private static readonly int[] EvidenceForSecret = { 120, 121, 120, 124, 126, 127, 128 };

    public override int Number => 85;

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        // Option 3 starts disabled and is only enabled below when fact 9 carries the 8 bit.
        menu.Enable(0, 1, 2, 4, 5, 6);
        // Without the quest here, only the shop, leave and fixed lines stay usable.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            menu[1] = menu[3] = menu[4] = menu[5] = OptionState.Hidden;
        }
        else
        {
            if ((Fact(c, 3) & 8) != 0) menu[1] = OptionState.Shown;
            if ((Fact(c, 4) & 8) != 0) menu[2] = OptionState.Shown;
            if ((Fact(c, 5) & 8) != 0) menu[4] = menu[5] = OptionState.Shown;
            if ((Fact(c, 9) & 8) != 0) menu[3] = OptionState.Enabled;

            // When the streets fact equals the guild code, both sneaking options are hidden
            // whatever fact 5 says.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                menu[4] = menu[5] = OptionState.Hidden;
            }
        }

        c.Support[0] = c.SideOf(Guild);
        // Captured by the lambdas below and passed by `ref` to the accusation, so a drop written
        // there is seen by later hint calls.
        int standing = c.LocationQuery(c.Here, 0);

        c.SetCardItems(new[] { 95, 101, 97, 102 });
        // The potion option is only offered when `ItemsUsable` allows it, replacing the Enabled
        // state with its result.
        if (menu[5] == OptionState.Enabled) menu[5] = c.ItemsUsable();

        // Menu lines are matched to option indexes 0 to 9 in order, so reordering them changes
        // which action each option runs.
        int choice = menu.Run(
            new MenuLine(_ => VisitTheShop(c), OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(chance => ListenForGossip(c, menu, chance), () => GossipChance(c, standing), null),
            new MenuLine(chance => SeekAnAudience(c, menu, chance), () => AudienceChance(c), null),
            new MenuLine(chance => AccuseTheGuildLeader(c, ref standing, chance),
                () => AccusationChance(c), null),
            new MenuLine(chance => SneakIn(c, chance), () => SneakChance(c), null),
            new MenuLine(chance => SneakInUnderCover(c, chance), OptionHint.Saying("Select a person and a potion.", -2),
                () => PotionCoverHint(c)),
            new MenuLine(_ => { c.PassHours(0); c.Next = CityStreets; }, OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; },
                () => new OptionHint(100, "Success is assured.", c.Leader), null),
            new MenuLine(_ => { c.PassHours(0); c.Next = 4; }, OptionHint.Saying("Success is assured.", -2), null),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2), null));
        return choice;
    }

    /// <summary>
    /// The sbyte cast makes stored values above 127 read as negative; callers test the 8 bit, which
    /// `NoteFact` sets by OR-ing in the guild code 8.
    /// </summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    private static void NoteFact(CardContext c, int type) => c.Events.Update(-2, c.Here, FactKind, type, Guild, 2, EventUpdate.Or);

    /// <summary>
    /// 86 is the night card's number, so the choice reflects the hour after any time just passed.
    /// </summary>
    private static int StreetCard(CardContext c) => c.IsDaylight ? 85 : 86;

    private void VisitTheShop(CardContext c)
    {
        c.OpenShop(5, null, low: 48, high: 2108);
        ShowPicture(c, MainPicture);
        // Time passes before `StreetCard` so that leaving at dusk goes to the night card.
        c.PassHours(1);
        c.Next = StreetCard(c);
    }

    private static OptionHint GossipChance(CardContext c, int standing)
    {
        int value = c.Skill(c.Leader, (int)Core.Characters.Skill.SpeakCommon) + standing;
        // Speech skill plus standing, capped by the sum of attributes 4 and 3, then clamped to
        // 0–99; with skill 30, standing 5 and attributes 10 and 12, the hint is 22.
        return new OptionHint(Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), value), 0, 99), "", c.Leader);
    }

    private static void ListenForGossip(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        int roll = c.Random(100);
        c.Support[0] = c.SideOf(Guild);

        if (roll < chance)
        {
            // `roll < chance` guarantees the remainder is at least 1, so the division cannot be by
            // zero; chance 60 and roll 10 leave 50, giving 2 hours, while roll 58 leaves 2, giving
            // 50, capped to 4.
            chance -= roll;
            c.PassHours(Math.Min(4, 100 / chance));
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                c.Screen.Text(22, TextFrame.BlankPage);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else if ((Fact(c, 8) & 8) == 0)
            {
                c.Screen.Text(1, TextFrame.BlankPage);
            }
            else
            {
                // C# `%` keeps the sign, so a query below -8 yields a negative value, which the
                // range check skips; a query of 5 gives 13 % 7 = 6 and text 19.
                int secret = (c.LocationQuery(c.Here, 33) + 8) % 7;
                if (secret >= 0 && secret <= 6) c.Screen.Text(13 + secret, TextFrame.BlankPage);
                // Setting fact 9 is what later enables the accusation option.
                NoteFact(c, 9);
                c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 7, 10, 0);
            }
        }
        else
        {
            c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 0, 10, 0);
            c.PassHours(2);
            c.Screen.Text(1, TextFrame.BlankPage);
        }

        // Marked and recorded whether the roll succeeded or not.
        menu[1] = OptionState.Shown;
        NoteFact(c, 3);
    }

    private static OptionHint AudienceChance(CardContext c)
    {
        // This is the same condition under which `SeekAnAudience` goes straight to card 121.
        if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild
            && c.Events.FactValue(PoliticsQuest, 0, c.Here) == -1) return OptionHint.Say("Success is assured.", -2);
        int chance = c.HereQuery(0) + (c.Skill(c.Leader, (int)Core.Characters.Skill.SpeakCommon) + c.Attribute(c.Leader, 5));
        return new OptionHint(Math.Clamp(chance, 1, 99), "", c.Leader);
    }

    private static void SeekAnAudience(CardContext c, CardMenu menu, int chance)
    {
        // Recorded before any branch so the early returns below still mark the attempt.
        menu[2] = OptionState.Shown;
        NoteFact(c, 4);

        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                int fact = c.Events.FactValue(PoliticsQuest, 0, c.Here);
                // Both special fact values clear `GuildCode` and return to the streets afterwards,
                // skipping the roll entirely.
                if (fact == 0) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 116; return; }
                if (fact == -1) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 121; return; }
                c.Screen.Text(22, TextFrame.BlankPage);
                c.Screen.Text(3, TextFrame.BlankPage);
                c.PassHours(1);
                c.Next = StreetCard(c);
                return;
            }

            // Even a successful roll fails when fact 0 is 0.
            if (c.Succeeds(chance) && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 0)
            {
                c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 1, 6, 0);
                c.PassHours(2);
                c.GuildCode = Guild;
                c.SavedCard = StreetCard(c);
                c.Next = 106;
            }
            else
            {
                c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 0, 6, 0);
                c.Screen.Text(3, TextFrame.BlankPage);
                // Waits half the hours until 19, at most 3: six hours to go gives 3, two hours
                // gives 1.
                c.PassHours(Math.Min(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19) / 2, 3));
                c.Next = StreetCard(c);
            }
        }
        else
        {
            OfferAJourneyman(c, menu);
        }
    }

    private static void OfferAJourneyman(CardContext c, CardMenu menu)
    {
        // The ushort cast turns a negative query into a positive value, so the modulo adds between
        // -5 and 9 to query 6.
        int chance = c.HereQuery(6) + ((ushort)c.HereQuery(33) % 15) - 5;
        int noun = ((ushort)(c.State.Party.Seed + c.Here) % 3) switch { 0 => 5, 1 => 4, _ => 6 };
        // The event is only created when none of type 40 with this noun exists here, so repeated
        // visits don't stack them.
        if (!c.EventTypeAtHere(40, noun)) c.Events.Create(-2, c.Here, chance, 40, noun, 50, 0, 168, 0, 0);

        // Whatever the roll, the amount is clamped to between 80 and 150.
        c.Variables.Money[0] = Money.From(0, 0, Math.Clamp(c.Random(chance + 100), 80, 150));
        c.PassHours(1);
        menu[2] = OptionState.Shown;
        c.Screen.Text(CityStreets, TextFrame.OnPicture);
        c.Next = CityStreets;
    }

    private static OptionHint AccusationChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        // Attribute 5, twice the speech skill and the location value; holding the evidence for the
        // current secret doubles it, so 20 + 30 + 5 = 55 becomes 110 and is clamped to 99.
        int chance = c.Attribute(c.Leader, 5) + (c.Skill(c.Leader, (int)Core.Characters.Skill.SpeakCommon) << 1) + c.HereQuery(0);
        if ((Fact(c, 8) & 8) != 0)
        {
            int secret = (c.LocationQuery(c.Here, 33) + 8) % 7;
            if (secret >= 0 && secret <= 6 && c.CountItems(-2, EvidenceForSecret[secret]) != 0) chance <<= 1;
        }
        return new OptionHint(Math.Clamp(chance, 0, 99), "", -2);
    }

    private static void AccuseTheGuildLeader(CardContext c, ref int standing, int chance)
    {
        // Facts 8 and 9 are reduced by 9 and the evidence is taken before the roll, so both are
        // spent even on failure.
        c.Events.Update(-2, c.Here, FactKind, 8, -9, 2, EventUpdate.Add);
        c.Events.Update(-2, c.Here, FactKind, 9, -9, 2, EventUpdate.Add);
        int secret = (c.LocationQuery(c.Here, 33) + 8) % 7;
        if (secret >= 0 && secret <= 6) c.TakeItem(-2, EvidenceForSecret[secret]);

        if (c.Succeeds(chance))
        {
            c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 7, 10, 0);
            // The guild's side becomes `Random(3) - 1` and is stored both in the support slot and
            // via `SetSide`.
            c.Support[0] = c.Random(3) - 1;
            c.SetSide(Guild, c.Support[0]);
            c.Screen.Text(11, TextFrame.OnPicture);
            // Writes through the `ref` to the captured `standing` in `Run` and to location slot 0.
            standing -= 1;
            c.LocationSet(c.Here, 0, standing);
            c.PassHours(3);
            c.Next = CityStreets;
            return;
        }
        else
        {
            c.PracticeSkill(c.Leader, (int)Core.Characters.Skill.SpeakCommon, 0, 10, 0);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = CityStreets;
        }

        // Only reached on the failure path, since success returns early.
        NoteFact(c, 4);
    }

    private static OptionHint SneakChance(CardContext c)
    {
        int shadows = c.PartyMinSkill(15);
        int locks = c.PartyMinSkill(16);
        // Whichever of the two party minimums is lower.
        return new OptionHint(locks > shadows ? shadows : locks, "", -2);
    }

    private static int SneakingSkill(CardContext c, int member)
        => c.Skill(member, 16) > c.Skill(member, 15)
            ? 16 : 15;

    private static void SneakIn(CardContext c, int chance)
    {
        int roll = c.Random(100);
        NoteFact(c, 5);
        // A roll above `chance` leads into the hall; at or below it, text 4 shows when the roll is
        // at most half of `chance`, otherwise text 20.
        if (chance < roll)
        {
            for (int m = 0; m < c.PartySize; m++)
                if (c.Status(m) == CharacterStatus.Able) c.PracticeSkill(-2, SneakingSkill(c, m), 1, 10, 0);
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, setGuildForBoth: false);
        }
        else
        {
            for (int m = 0; m < c.PartySize; m++)
                if (c.Status(m) == CharacterStatus.Able) c.PracticeSkill(-2, SneakingSkill(c, m), 0, 10, 0);
            c.Screen.Text(roll * 2 <= chance ? 4 : 20, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = StreetCard(c);
        }
    }

    private static OptionHint PotionCoverHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        int[] bonus = { 25, 30, 37, 45 };
        // The clamp keeps the slot a valid index into the four bonuses; a party minimum of 20 with
        // slot 2 gives 57.
        int potion = Math.Clamp(c.MenuSlot, 0, 3);
        int chance = c.PartyMinSkill(15, 16) + bonus[potion];
        return new OptionHint(Math.Clamp(chance, 0, 99), "", c.MenuMember);
    }

    private void SneakInUnderCover(CardContext c, int chance)
    {
        int roll = c.Random(100);
        NoteFact(c, 5);
        if (chance < roll)
        {
            // Entering gives each able member a 16-in-100 check for up to 4 points; the other
            // branch uses 8 and 2.
            ImproveSneaking(c, percent: 16, most: 4);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, setGuildForBoth: true);
        }
        else
        {
            ImproveSneaking(c, percent: 8, most: 2);
            if (roll * 2 <= chance)
            {
                switch (c.MenuSlot)
                {
                    case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                    case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                    // Picture 19 is swapped in only for this text, then the main picture is
                    // restored.
                    case 2: ShowPicture(c, 19); c.Screen.Text(9, TextFrame.BlankPage); Show(c, MainPicture); break;
                    case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
                }
            }
            else
            {
                c.Screen.Text(21, TextFrame.BlankPage);
            }
            c.PassHours(1);
            c.Next = StreetCard(c);
        }
    }

    private static void ImproveSneaking(CardContext c, int percent, int most)
    {
        for (int m = 0; m < c.PartySize; m++)
            if (c.Status(m) == CharacterStatus.Able && c.Random(100) <= percent)
            {
                // Each member improves the skill they are better at, not one chosen for the whole
                // party.
                int skill = SneakingSkill(c, m); // each member's own
                c.AddSkill(m, skill, c.ImproveRoll(c.Skill(m, skill), 1, most));
            }
    }

    private static void IntoTheGuildHall(CardContext c, bool setGuildForBoth)
    {
        // With the streets fact on the guild, the party goes to card 95 and `GuildCode` is always
        // set.
        if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
        {
            c.SavedCard = CityStreets;
            c.GuildCode = Guild;
            c.Next = 95;
            return;
        }

        c.SavedCard = CityStreets;
        // Only the covered entry sets `GuildCode` for card 108; a plain sneak leaves it as it was.
        if (setGuildForBoth) c.GuildCode = Guild;
        c.Next = 108;
    }
}
