/*
 * Runs the guild-house card at night through a ten-line menu whose enabled options are knocking to
 * buy, knocking for the master, watching the house, breaking in and leaving for the city streets.
 * This guild's bit (16) is ORed into the politics quest's fact types 3, 5 and 9 to record what the
 * party has tried, and Run reads types 3 and 5 back to change option states on later runs. The
 * standing in location query 0 is read once into a local that knocking to buy lowers and the
 * persuasion hints read. Watching leads on to card 20, the previous card, or card 9 or 10;
 * breaking in leads to card 95, 108 or 20; knocking for the master leads to card 106, 116 or 121.
 */
using Jalleren.Core.Events;
using Jalleren.Core.Time;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The Armorer's Guild at night: knock at the house, knock for the master,
/// watch it, break in.
/// </summary>
public sealed class ArmorersGuildAtNight : Card
{
    private const int Guild = 16;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int Picture = 347;
    private const int CityStreets = 23;
    private const int GuildByDay = 81;
    private const int ThisCard = 82;
    private const int GuildInside = 95;
    private const int GuildHall = 108;
    private const int MasterAllows = 116;
    private const int GuildsWelcome = 121;

    private const int Party = -2;
    private const int Noplace = -2;
    private const int Carried = -1;

    private const int SkillRingingSpeech = 10;
    private const int SkillLockpicking = 14;
    private const int SkillHiding = 15;
    private const int AttrCharisma = 5;

    private const int StandingQuery = 0;
    private const int QuelledGuildQuery = 0;
    private const int SecretForGuildQuery = 33;

    private const int FactKnockOnDoor = 3;
    private const int FactAttemptedBreakIn = 5;
    private const int FactWatchedGuildhouse = 9;

    public override int Number => ThisCard;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 9);

        // Only this guild's bit counts here. These lines turn Enabled into Shown, and the quest
        // checks below run afterwards, so Hidden overrides them.
        if ((Fact(c, FactKnockOnDoor) & Guild) != 0) menu[0] = menu[1] = OptionState.Shown;
        if ((Fact(c, FactAttemptedBreakIn) & Guild) != 0) menu[3] = OptionState.Shown;
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
            menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        else if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild &&
            c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here) != 1)
            menu[2] = menu[3] = OptionState.Hidden;

        // The lambdas below capture this one variable, so the decrement KnockToBuy makes through
        // ref is what the hint functions read afterwards.
        var standing = c.HereQuery(StandingQuery);
        return menu.Run(
            new MenuLine(chance => KnockToBuy(c, ref standing, chance), () => KnockChance(c, standing)),
            new MenuLine(chance => KnockForTheMaster(c, chance), () => MasterChance(c, standing)),
            new MenuLine(_ => WatchTheGuildhouse(c), OptionHint.Saying("You can always encounter the unknown")),
            new MenuLine(chance => BreakIn(c, menu, chance), () => BreakInChance(c)),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.")),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.")),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.")),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.")),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.")),
            new MenuLine(_ => c.Next = CityStreets, OptionHint.Saying("Success is assured.")));
    }

    /// <summary>
    /// The sbyte cast keeps only the low byte, sign-extended; callers test it with &amp; Guild.
    /// </summary>
    private static int Fact(CardContext c, int type) =>
        (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>
    /// Example: charisma 40, speech 30 and standing -5 give 40 + 15 - 5 = 50; the result never
    /// exceeds 90.
    /// </summary>
    private static int Persuasion(CardContext c, int standing) =>
        Math.Clamp(c.Attribute(c.Leader, AttrCharisma) + c.Skill(c.Leader, SkillRingingSpeech) / 2 + standing, 0, 90);

    /// <summary>The leader's persuasion.</summary>
    private static OptionHint KnockChance(CardContext c, int standing) => new(Persuasion(c, standing), "", c.Leader);

    /// <summary>
    /// Knocking to buy: a success opens the shop. Either way the knock is noted
    /// and the standing drops by one.
    /// </summary>
    private static void KnockToBuy(CardContext c, ref int standing, int chance)
    {
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.OpenShop(3);
            ShowPicture(c, Picture);
            c.PassHours(1);
            c.Next = c.IsDaylight ? GuildByDay : ThisCard;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
        // This runs on both branches, so every knock to buy sets the knock bit. The next Run turns
        // that bit into Shown for options 0 and 1, and MasterChance turns it into a zero chance.
        c.Events.Update(Noplace, c.Here, FactKind, FactKnockOnDoor, Guild,
            PoliticsQuest, EventUpdate.Or);
        standing--;
        c.LocationSet(c.Here, StandingQuery, standing);
    }

    /// <summary>
    /// Assured when this guild is the one in question and not yet settled;
    /// else the leader's persuasion, nothing once a knock has been made.
    /// </summary>
    private static OptionHint MasterChance(CardContext c, int standing)
    {
        if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild &&
            c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here) != 1)
            return OptionHint.Say("Success is assured.");
        var chance = Persuasion(c, standing);
        if ((Fact(c, FactKnockOnDoor) & Guild) != 0) chance = 0;
        return new OptionHint(chance, "", c.Leader);
    }

    private static void WatchTheGuildhouse(CardContext c)
    {
        int hours;
        // Success needs a Random(100) draw no higher than the sum of the party's average skill 16
        // and average hiding; no hours pass on any branch of a successful watch.
        if (c.Random(100) <= c.PartyAverageSkill(Guild) + c.PartyAverageSkill(SkillHiding))
        {
            // This is the same formula as the day card's secret index, whose evidence table holds
            // items 120, 121, 124 and 127 at indices 0, 1, 3 and 5, the items handed out below. A
            // value of 6, or a negative one from a negative query, matches no case and falls
            // through to text 3.
            var secret = (c.LocationQuery(c.Here, SecretForGuildQuery) + Guild) % 7;
            // Each secret has its own odds on a fresh Random(1000) draw: an odd draw for 0, a
            // multiple of 5 for 1, 4 and 5, a multiple of 10 for 2 and a multiple of 4 for 3.
            if (secret == 0 && c.Random(1000) % 2 != 0)
            {
                Witnessed(c, 4, 120, 8);
                return;
            }
            if (secret == 1 && c.Random(1000) % 5 == 0)
            {
                Witnessed(c, 8, 121, 9);
                return;
            }
            if (secret == 2 && c.Random(1000) % 10 == 0)
            {
                c.AdjustReputation(c.Here, 1, 2);
                NoteWitnessed(c); c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(11, TextFrame.BlankPage); c.Next = 20; return;
            }
            if (secret == 3 && c.Random(1000) % 4 == 0)
            {
                c.AdjustReputation(c.Here, 4, 4); c.AddItem(Carried, 124);
                NoteWitnessed(c); c.Screen.Text(10, TextFrame.OnPicture); c.Screen.Text(12, TextFrame.BlankPage); c.Next = 20; return;
            }
            if (secret == 4 && c.Random(1000) % 5 == 0)
            {
                c.AdjustReputation(c.Here, 8, 8);
                // Secret 4 gives no item and returns to the previous card instead of card 20.
                NoteWitnessed(c); c.Screen.Text(13, TextFrame.OnPicture); c.Next = c.PreviousCard; return;
            }
            if (secret == 5 && c.Random(1000) % 5 == 0)
            {
                Witnessed(c, 4, 127, 14);
                return;
            }
            // The watch succeeded but turned up nothing, so no fact is noted and the party returns
            // to the previous card.
            c.Screen.Text(3, TextFrame.BlankPage); c.Next = c.PreviousCard;
            return;
        }
        hours = c.Random(4) + 1;
        // Example: a draw of 0 gives 1 hour, which the clamp raises to 2. The hours left until
        // hour 5 cap the count, but never below 2.
        hours = Math.Clamp(Math.Min(hours, TimeOfDay.HoursUntil((int)c.State.Date.Hour, 5)), 2, 12);
        c.Variables.Numbers[0] = hours;
        c.PassHours(hours);
        c.Screen.Text(7, TextFrame.BlankPage);
        c.Next = c.IsDaylight ? 9 : 10;
    }

    /// <summary>Something seen while watching: reputation, a piece of evidence and its text.</summary>
    private static void Witnessed(CardContext c, int reputation, int evidence, int text)
    {
        c.AdjustReputation(c.Here, reputation, reputation);
        c.AddItem(Carried, evidence);
        NoteWitnessed(c);
        c.Screen.Text(text, TextFrame.OnPicture);
        c.Next = 20;
    }

    /// <summary>
    /// Fact type 9 is the one ArmorersGuild reads as street evidence, and its Guild bit there
    /// enables the accusation option.
    /// </summary>
    private static void NoteWitnessed(CardContext c) =>
        c.Events.Update(Noplace, c.Here, FactKind, FactWatchedGuildhouse, Guild,
            PoliticsQuest, EventUpdate.Or);

    /// <summary>
    /// The lower of the party's average stealth and best lockpicking, the latter
    /// quartered without the tool item.
    /// </summary>
    private static OptionHint BreakInChance(CardContext c)
    {
        var stealth = c.PartyAverageSkill(SkillHiding);
        var lowest = c.PartyMaxSkill(SkillLockpicking);
        // Example: best lockpicking 60 without item 64 becomes 15, so with average hiding 40 the
        // chance is 15.
        if (c.CountItems(Party, 64) == 0) lowest /= 4;
        return new OptionHint(Math.Min(stealth, lowest), "", Party);
    }

    /// <summary>
    /// Breaking in. The attempt is noted first, so the menu keeps the option
    /// shown even on a failure. A failure is blamed on the weaker of lockpicking
    /// and stealth.
    /// </summary>
    private static void BreakIn(CardContext c, CardMenu menu, int chance)
    {
        var roll = c.Random(100);
        // The attempt is noted before the roll is judged, so a failed attempt still sets the
        // break-in bit that Run reads later.
        c.Events.Update(Noplace, c.Here, FactKind, FactAttemptedBreakIn, Guild,
            PoliticsQuest, EventUpdate.Or);
        menu[3] = OptionState.Shown;
        if (roll <= chance)
        {
            c.PracticeSkill(Party, SkillHiding, 7, 10);
            c.PassHours(1);
            c.SavedCard = c.IsDaylight ? GuildByDay : ThisCard;
            c.Screen.Text(6, TextFrame.BlankPage);
            // Only when the politics quest names this guild does the party go inside with
            // GuildCode 16; otherwise it goes to the guild hall card. SavedCard ends as
            // CityStreets on both branches.
            if (c.Events.FactValue(PoliticsQuest, CityStreets, c.Here) == Guild)
            {
                c.SavedCard = CityStreets;
                c.GuildCode = Guild;
                c.Next = GuildInside;
            }
            else
            {
                c.SavedCard = CityStreets;
                c.Next = GuildHall;
            }
        }
        else
        {
            chance = c.PartyAverageSkill(SkillHiding);
            // The failure is pinned on whichever is lower: best lockpicking below the average
            // hiding means the lock, otherwise the hiding. Either way c.BestMember is the member
            // named and practised.
            if (c.PartyMaxSkill(SkillLockpicking) < chance)
            {
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, SkillLockpicking, 0, 10);
                c.Screen.Text(5, TextFrame.OnPicture);
            }
            else
            {
                c.PartyMinSkill(SkillHiding);
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, SkillHiding, 0, 10);
                c.Screen.Text(4, TextFrame.BlankPage);
            }
            c.PassHours(2);
            c.Next = 20;
        }
    }

    /// <summary>
    /// Knocking for the guild master. When this guild has already answered, the
    /// party goes straight in; otherwise the knock is noted, the reputation
    /// suffers and a success leads on to the master.
    /// </summary>
    private static void KnockForTheMaster(CardContext c, int chance)
    {
        // Fact 0 of the politics quest decides the path. -1 sends the party to the welcome card
        // without noting a knock; 0 notes the knock and goes to card 116 with GuildCode 0; any
        // other value costs reputation and needs a roll.
        var answer = c.Events.FactValue(PoliticsQuest, QuelledGuildQuery, c.Here);
        if (answer == -1)
        {
            c.SavedCard = CityStreets;
            c.Next = GuildsWelcome;
            return;
        }
        if (answer == 0)
        {
            c.Events.Update(Noplace, c.Here, FactKind, FactKnockOnDoor, Guild,
                PoliticsQuest, EventUpdate.Or);
            c.GuildCode = 0;
            c.SavedCard = CityStreets;
            c.Next = MasterAllows;
            return;
        }
        c.Events.Update(Noplace, c.Here, FactKind, FactKnockOnDoor, Guild,
            PoliticsQuest, EventUpdate.Or);
        c.AdjustReputation(c.Here, -1, -3);
        // A failure does not set c.Next, so it keeps whatever value it already holds.
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.PassHours(1);
            c.Next = 106;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
    }
}
