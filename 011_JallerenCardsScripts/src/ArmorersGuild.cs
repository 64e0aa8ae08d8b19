using Jalleren.Core.Characters;
using Jalleren.Core.Events;
using Jalleren.Core.Time;
using Jalleren.Core.Economy;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Armorer's Guild by day: its shop, gossip, an audience, an accusation,
/// and sneaking into the guild house.
/// </summary>
public sealed class ArmorersGuild : Card
{
    private const int Guild = 16;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int MainPicture = 36;
    private const int CityStreets = 23;
    private const int GuildByDay = 81;
    private const int GuildAtNight = 82;
    private const int GuildInside = 95;
    private const int NameTheirGuild = 106;
    private const int GuildHall = 108;
    private const int MasterAllows = 116;
    private const int GuildsWelcome = 121;

    private const int Party = -2;
    private const int Noplace = -2;
    private const int JourneymanEvent = 40;

    private const int SkillRingingSpeech = 10;
    private const int SkillHiding = 15;
    private const int AttrPerception = 3;
    private const int AttrIntelligence = 4;
    private const int AttrCharisma = 5;

    private const int StandingQuery = 0;
    private const int QuelledGuildQuery = 0;
    private const int SecretForGuildQuery = 33;

    private const int FactGossipEvidence = 3;
    private const int FactAudience = 4;
    private const int FactSneaking = 5;
    private const int FactEvidence = 8;
    private const int FactStreetEvidence = 9;

    /// <summary>The evidence that convicts the secret naming another guild.</summary>
    private static readonly int[] EvidenceForSecret = { 120, 121, 120, 124, 126, 127, 128 };

    public override int Number => 81;

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 4, 5, 6);

        // Without the political quest here, gossip, accusation and both sneaking options are
        // hidden whatever the facts hold.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
            menu[1] = menu[3] = menu[4] = menu[5] = OptionState.Hidden;
        else
        {
            // Quest facts are bit sets read as a signed byte, and bit 16 is this guild. A noted
            // fact lowers its option to Shown, while street evidence raises the accusation to
            // Enabled.
            if ((Fact(c, FactGossipEvidence) & Guild) != 0) menu[1] = OptionState.Shown;
            if ((Fact(c, FactAudience) & Guild) != 0) menu[2] = OptionState.Shown;
            if ((Fact(c, FactSneaking) & Guild) != 0) menu[4] = menu[5] = OptionState.Shown;
            if ((Fact(c, FactStreetEvidence) & Guild) != 0) menu[3] = OptionState.Enabled;
            // This check runs last, so when the streets fact names this guild both sneaking
            // options are hidden even after an earlier sneak.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
                menu[4] = menu[5] = OptionState.Hidden;
        }

        c.Support[0] = c.SideOf(Guild);
        // The accusation takes this by ref and lowers it. The gossip hint captures the same
        // variable, so it sees the lowered value.
        var standing = c.LocationQuery(c.Here, StandingQuery);

        c.SetCardItems(95, 101, 97, 102);
        // Only an enabled potion option is rechecked, so Hidden or Shown from above is kept.
        if (menu[5] == OptionState.Enabled) menu[5] = c.ItemsUsable();

        return menu.Run(
            new MenuLine(_ => VisitTheShop(c), OptionHint.Saying("Success is assured.")),
            new MenuLine(chance => ListenForGossip(c, menu, chance),
                () => GossipChance(c, standing)),
            new MenuLine(chance => SeekAnAudience(c, menu, chance),
                () => AudienceChance(c)),
            new MenuLine(chance => AccuseTheGuildLeader(c, ref standing, chance),
                () => AccusationChance(c)),
            new MenuLine(chance => SneakIn(c, chance),
                () => SneakChance(c)),
            new MenuLine(chance => SneakInUnderCover(c, chance),
                OptionHint.Saying("Select a person and a potion."), () => PotionCoverHint(c)),
            new MenuLine(_ => { c.PassHours(0); c.Next = CityStreets; },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; },
                () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => { c.PassHours(0); c.Next = 4; },
                OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { },           OptionHint.Saying("screwed up.")));
    }

    private static int Fact(CardContext c, int type) =>
        (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    private static void NoteFact(CardContext c, int type) =>
        c.Events.Update(Noplace, c.Here,
            FactKind, type, Guild, PoliticsQuest, EventUpdate.Or);

    /// <summary>The guild by day in daylight, the guild at night otherwise.</summary>
    private static int StreetCard(CardContext c) => c.IsDaylight ? GuildByDay : GuildAtNight;

    /// <summary>Opens the guild's shop.</summary>
    private void VisitTheShop(CardContext c)
    {
        c.OpenShop(3);
        ShowPicture(c, MainPicture);
        c.PassHours(1);
        c.Next = StreetCard(c);
    }

    /// <summary>
    /// The leader's intelligence and perception, capped by speech plus the
    /// standing here.
    /// </summary>
    private static OptionHint GossipChance(CardContext c, int standing)
    {
        // Example: intelligence 20 plus perception 15 is 35, and speech 10 plus standing 5 is 15,
        // so the chance is 15. A negative standing can bring it to 0.
        var sway = c.Skill(c.Leader, SkillRingingSpeech) + standing;
        return new OptionHint(Math.Clamp(
            Math.Min(c.Attribute(c.Leader, AttrIntelligence) +
                c.Attribute(c.Leader, AttrPerception), sway), 0, 99), "", c.Leader);
    }

    /// <summary>
    /// Listening for gossip: a good roll takes fewer hours the better it is and
    /// may reveal which guild a secret points to; a bad one takes two hours.
    /// </summary>
    private static void ListenForGossip(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        var roll = c.Random(100);
        c.Support[0] = c.SideOf(Guild);
        if (roll < chance)
        {
            // The margin is at least 1 here, so the division is safe. A margin of 60 takes 1 hour,
            // 30 takes 3, and 25 or less takes 4.
            chance -= roll;
            c.PassHours(Math.Min(4, 100 / chance));
            // When the streets fact names this guild, texts 22 and 2 show and no evidence is
            // noted.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                c.Screen.Text(22, TextFrame.OnPicture);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else if ((Fact(c, FactEvidence) & Guild) == 0)
                c.Screen.Text(1, TextFrame.BlankPage);
            else
            {
                // Indexes the seven texts 13 to 19. A query below -16 gives a negative remainder,
                // and the range check skips it.
                var guild = (c.LocationQuery(c.Here, SecretForGuildQuery) + Guild) % 7;
                if (guild is >= 0 and <= 6) c.Screen.Text(13 + guild, TextFrame.OnPicture);
                NoteFact(c, FactStreetEvidence);
                c.PracticeSkill(c.Leader, SkillRingingSpeech, 7, 10);
            }
        }
        else
        {
            c.PracticeSkill(c.Leader, SkillRingingSpeech, 0, 10);
            c.PassHours(2);
            c.Screen.Text(1, TextFrame.BlankPage);
        }
        // Noted whatever the roll, so the next visit lowers gossip to Shown.
        menu[1] = OptionState.Shown;
        NoteFact(c, FactGossipEvidence);
    }

    /// <summary>
    /// Assured when this guild is the one in question and has welcomed the
    /// party; else the standing plus speech and charisma.
    /// </summary>
    private static OptionHint AudienceChance(CardContext c)
    {
        if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild &&
            c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here) == -1)
            return OptionHint.Say("Success is assured.");
        // Example: standing 10, speech 20 and charisma 25 give 55. The floor is 1, so this chance
        // never shows 0.
        return new OptionHint(Math.Clamp(
            c.HereQuery(StandingQuery) +
            (c.Skill(c.Leader, SkillRingingSpeech) + c.Attribute(c.Leader, AttrCharisma)), 1, 99), "", c.Leader);
    }

    /// <summary>
    /// Seeking an audience with the guild master. Without the political quest
    /// here, journeymen are offered instead.
    /// </summary>
    private static void SeekAnAudience(CardContext c, CardMenu menu, int chance)
    {
        // Noted before branching, so even the journeymen route marks the audience.
        menu[2] = OptionState.Shown;
        NoteFact(c, FactAudience);
        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                // 0 leads to the master's permission and -1 to the guilds' welcome. Any other
                // value turns the party away for an hour.
                switch (c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here))
                {
                    case 0:
                        c.GuildCode = 0;
                        c.SavedCard = CityStreets;
                        c.Next = MasterAllows;
                        return;
                    case -1:
                        c.GuildCode = 0;
                        c.SavedCard = CityStreets;
                        c.Next = GuildsWelcome;
                        return;
                    default:
                        c.Screen.Text(22, TextFrame.BlankPage);
                        c.Screen.Text(3, TextFrame.BlankPage);
                        c.PassHours(1);
                        c.Next = StreetCard(c);
                        return;
                }
            }
            // Reached only when the streets fact names another guild. A quelled value of 0 fails
            // whatever the roll.
            if (c.Succeeds(chance) && c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here) != 0)
            {
                c.PracticeSkill(c.Leader, SkillRingingSpeech, 1, 6);
                c.PassHours(2);
                c.GuildCode = Guild;
                c.SavedCard = StreetCard(c);
                c.Next = NameTheirGuild;
            }
            else
            {
                c.PracticeSkill(c.Leader, SkillRingingSpeech, 0, 6);
                c.Screen.Text(3, TextFrame.BlankPage);
                // Half the hours until 19:00, at most 3. At 13:00 that is 3 hours, at 17:00 it is
                // 1.
                c.PassHours(Math.Min(TimeOfDay.HoursUntil((int)c.State.Date.Hour, 19) / 2, 3));
                c.Next = StreetCard(c);
            }
        }
        else OfferJourneymen(c);
    }

    /// <summary>
    /// Places the journeyman events here if missing and offers weapon skills
    /// for a random fee.
    /// </summary>
    private static void OfferJourneymen(CardContext c)
    {
        // % binds before + and -, so the day is query 7, plus query 33 mod 15, minus 5. Query 7 at
        // 100 and query 33 at 37 give 102. The ushort cast keeps the remainder from going
        // negative.
        var day = c.HereQuery(7) + (ushort)c.HereQuery(33) % 15 - 5;
        // Each event is created only when none of its type is here, so repeat visits add no
        // duplicates.
        if (!c.EventTypeAtHere(JourneymanEvent, 0))
            c.Events.Create(Noplace, c.Here, day, JourneymanEvent, 0, 50, 0, 168, 0, 0);
        if (!c.EventTypeAtHere(JourneymanEvent, 14))
            c.Events.Create(Noplace, c.Here, day, JourneymanEvent, 14, 50, 0, 168, 0, 0);
        c.Variables.Texts[0] = "Weapon Skills";
        c.Variables.Money[0] = Money.From(0, 0, c.Random(120));
        c.PassHours(1);
        c.Screen.Text(CityStreets, TextFrame.OnPicture);
        c.Next = CityStreets;
    }

    /// <summary>
    /// Charisma plus twice the speech skill plus the standing, doubled when the
    /// party carries the evidence that convicts the secret.
    /// </summary>
    private static OptionHint AccusationChance(CardContext c)
    {
        c.Variables.Chosen[0] = c.Leader;
        // Example: charisma 20, speech 15 doubled to 30 and standing 5 give 55. With the matching
        // evidence it doubles to 110 and is clamped to 99.
        var roll = c.Attribute(c.Leader, AttrCharisma) +
            (c.Skill(c.Leader, SkillRingingSpeech) << 1) + c.HereQuery(StandingQuery);
        if ((Fact(c, FactEvidence) & Guild) != 0)
        {
            var guild = (c.LocationQuery(c.Here, SecretForGuildQuery) + Guild) % 7;
            // Only the evidence item for this guild's secret counts, picked from the seven-entry
            // table.
            if (guild is >= 0 and <= 6 && c.CountItems(Party, EvidenceForSecret[guild]) != 0)
                roll <<= 1;
        }
        return new OptionHint(Math.Clamp(roll, 0, 99), "", Party);
    }

    /// <summary>
    /// Accusing the guild leader. The evidence facts are cleared and the carried
    /// evidence is spent; a success shifts the guild's side and lowers the
    /// standing, a failure notes the audience.
    /// </summary>
    private static void AccuseTheGuildLeader(CardContext c, ref int standing, int chance)
    {
        // -17 is every bit but 16, this guild's, and it is applied to both evidence facts.
        c.Events.Update(Noplace, c.Here, FactKind, FactEvidence, -17,
            PoliticsQuest, EventUpdate.And);
        c.Events.Update(Noplace, c.Here, FactKind, FactStreetEvidence, -17,
            PoliticsQuest, EventUpdate.And);
        // the carried evidence is spent either way
        var guild = (c.LocationQuery(c.Here, SecretForGuildQuery) + Guild) % 7;
        if (guild is >= 0 and <= 6) c.TakeItem(Party, EvidenceForSecret[guild]);
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(c.Leader, SkillRingingSpeech, 7, 10);
            c.Support[0] = c.Random(3) - 1;
            c.SetSide(Guild, c.Support[0]);
            c.Screen.Text(11, TextFrame.OnPicture);
            // Stored, and through the ref also written to the card's local, so later hints this
            // visit use the lower standing.
            standing--;
            c.LocationSet(c.Here, StandingQuery, standing);
            c.PassHours(3);
            c.Next = CityStreets;
            return;
        }
        c.PracticeSkill(c.Leader, SkillRingingSpeech, 0, 10);
        c.Screen.Text(12, TextFrame.OnPicture);
        c.PassHours(3);
        c.Next = CityStreets;
        // Noted after Next is set, so a failed accusation lowers the audience option on the next
        // visit.
        NoteFact(c, FactAudience);
    }

    /// <summary>The lower of the party's weakest stealth and weakest guild skill.</summary>
    private static OptionHint SneakChance(CardContext c)
    {
        var stealth = c.PartyMinSkill(SkillHiding);
        var guildSkill = c.PartyMinSkill(Guild);
        // Example: weakest stealth 30 and weakest guild skill 45 give 30.
        return new OptionHint(guildSkill > stealth ? stealth : guildSkill, "", Party);
    }

    /// <summary>
    /// Whichever of the two skills is the member's better one.
    /// </summary>
    private static int SneakingSkill(CardContext c, int member) =>
        c.Skill(member, Guild) > c.Skill(member, SkillHiding) ? Guild : SkillHiding;

    /// <summary>Sneaking into the guild house.</summary>
    private static void SneakIn(CardContext c, int chance)
    {
        var roll = c.Random(100);
        NoteFact(c, FactSneaking);
        if (chance < roll)
        {
            for (var i = 0; i < c.PartySize; i++)
            {
                // Only members in normal status practise.
                if (c.Status(i) != CharacterStatus.Able) continue;
                c.PracticeSkill(Party, SneakingSkill(c, i), 1, 10);
            }
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c);
        }
        else
        {
            for (var i = 0; i < c.PartySize; i++)
            {
                if (c.Status(i) != CharacterStatus.Able) continue;
                c.PracticeSkill(Party, SneakingSkill(c, i), 0, 10);
            }
            // Here the roll is at most the chance. A roll at or below half of it shows text 4, and
            // any other roll shows text 20.
            c.Screen.Text(roll * 2 <= chance ? 4 : 20, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = StreetCard(c);
        }
    }

    /// <summary>
    /// The chance for the chosen member and potion: the party's weakest sneaking
    /// skill plus a bonus by the potion chosen.
    /// </summary>
    private static OptionHint PotionCoverHint(CardContext c)
    {
        c.Variables.Chosen[0] = c.MenuMember;
        var bonus = new[] { 25, 30, 37, 45 };
        // Clamped so the bonus index stays within the four entries. Slot 2 with a weakest skill of
        // 30 gives 30 + 37 = 67.
        var slot = Math.Clamp(c.MenuSlot, 0, 3);
        return new OptionHint(Math.Clamp(c.PartyMinSkill(SkillHiding, Guild) + bonus[slot], 0, 99), "",
            c.MenuMember);
    }

    /// <summary>
    /// Sneaking in under cover of a potion; a failure is told by the potion used.
    /// </summary>
    private void SneakInUnderCover(CardContext c, int chance)
    {
        var roll = c.Random(100);
        NoteFact(c, FactSneaking);
        if (chance < roll)
        {
            ImproveSneaking(c, Guild, 4);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c);
        }
        else
        {
            ImproveSneaking(c, 8, 2);
            // Only a roll at or below half the chance tells which potion failed. A slot outside 0
            // to 3 shows no text.
            if (roll * 2 <= chance)
                switch (c.MenuSlot)
                {
                    case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                    case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                    case 2:
                        // Picture 19 goes with text 9, and the main picture is restored
                        // afterwards.
                        ShowPicture(c, 19);
                        c.Screen.Text(9, TextFrame.BlankPage);
                        Show(c, MainPicture);
                        break;
                    case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
                }
            else
                c.Screen.Text(21, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = StreetCard(c);
        }
    }

    /// <summary>
    /// Each able member may improve his sneaking skill by a percentage chance.
    /// </summary>
    private static void ImproveSneaking(CardContext c, int percent, int most)
    {
        for (var i = 0; i < c.PartySize; i++)
        {
            if (c.Status(i) != CharacterStatus.Able) continue;
            var skill = SneakingSkill(c, i);
            // Each able member rolls separately, and only the skill SneakingSkill picks is raised,
            // by at most most.
            if (c.Random(100) <= percent)
                c.AddSkill(i, skill, c.ImproveRoll(c.Skill(i, skill), 1, most));
        }
    }

    /// <summary>
    /// Inside the guild house, which card depending on whether this guild is the
    /// one in question.
    /// </summary>
    private static void IntoTheGuildHall(CardContext c)
    {
        // Either hall card returns to the city streets.
        c.SavedCard = CityStreets;
        c.Next = c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild ? GuildInside : GuildHall;
    }
}
