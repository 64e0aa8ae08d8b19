/*
 * Two card scripts for guild locations, both driven by the politics quest's per-location facts.
 * Each Run draws its picture, sets Next to its own card number and builds a menu. It enables or
 * hides options from fact bit tests against its guild bit, then passes menu.Run one MenuLine per
 * option, pairing an action with the chance or hint shown for it. Actions roll against that
 * chance, pass game hours, OR or AND the guild bit into quest facts and pick the following card
 * through Next, sometimes also setting SavedCard and GuildCode. The facts written here are the
 * same ones the next Run reads to decide which options stay open.
 */
using System;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using Jalleren.Core.Economy;
using EventUpdate = Jalleren.Core.Events.EventUpdate;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// Card 80, the Swordsmith's Guild at night: knock to buy from the Master,
/// knock for the Master on quest business, watch the guildhouse, or break in.
/// </summary>
public sealed class SwordsmithsGuildAtNight : Card
{
    /// <summary>
    /// Run assigns this to c.Next first, so an option whose action leaves Next alone keeps the
    /// player on card 80.
    /// </summary>
    public override int Number => ThisCard;

    /// <summary>
    /// The bit that marks this guild in the quest's flag facts (3, 5 and 9 here); fact 23 is also
    /// compared with it for equality.
    /// </summary>
    private const int Guild = 4;
    private const int PoliticsQuest = 2;
    /// <summary>
    /// Passed as the third argument to every Events.Update call in this class.
    /// </summary>
    private const int FactKind = 28;
    private const int Picture = 0;
    private const int CityStreets = 23;
    /// <summary>
    /// After a shop visit the next card follows daylight: 79 by day, this card (80) at night.
    /// </summary>
    private const int GuildByDay = 79;
    private const int ThisCard = 80;

    public override int Run(CardContext c)
    {
        Show(c, Picture);
        // Failed knocks and the empty menu lines do not touch Next, so they fall back to this
        // card.
        c.Next = Number;
        var menu = Menu(c, 0, true);
        menu.Enable(0, 1, 2, 3, 9);
        // Both knock actions OR this guild's bit into fact 3, so after any knock here both knock
        // options are set to Shown instead of Enabled.
        if ((Fact(c, 3) & Guild) != 0) { menu[0] = menu[1] = OptionState.Shown; }
        // BreakIn ORs the guild bit into fact 5, so this holds on every later visit.
        if ((Fact(c, 5) & Guild) != 0) { menu[3] = OptionState.Shown; }   // already broke in
        // With no politics quest at this location, only buying (0) and leaving (9) stay enabled.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            menu[1] = menu[2] = menu[3] = OptionState.Hidden;
        }
        else if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild
                 && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1)
        {
            // When fact 23 names this guild and fact 0 is not 1, only the knock options stay;
            // MasterChance reports "Success is assured." for the same condition.
            menu[2] = menu[3] = OptionState.Hidden;
        }
        // Read once and captured by the lambdas below; KnockToBuy lowers it by ref, so KnockChance
        // and MasterChance see the lower value while this menu stays open.
        int standing = c.HereQuery(0);

        return menu.Run(
            new MenuLine(_ => KnockToBuy(c, ref standing, _), () => KnockChance(c, standing)),
            new MenuLine(_ => KnockForTheMaster(c, _), () => MasterChance(c, standing)),
            new MenuLine(_ => WatchTheGuildhouse(c), OptionHint.Saying("You can always encounter the unknown", -2)),
            new MenuLine(_ => BreakIn(c, menu, _), () => BreakInChance(c)),
            new MenuLine(_ => { }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)),
            new MenuLine(_ => c.Next = CityStreets, OptionHint.Saying("Success is assured.", -2)));
    }

    /// <summary>
    /// The sbyte cast keeps only the low eight bits, sign-extended, so the bit tests still work on
    /// high values: 0x84 becomes -124, and -124 &amp; 4 is 4.
    /// </summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>
    /// Attribute 5 plus half of skill 10, rounded down, plus standing, clamped to 0..90; e.g. 40 +
    /// 31/2 (15) - 5 gives 50.
    /// </summary>
    private static int Persuasion(CardContext c, int standing)
        => Math.Clamp(c.Attribute(c.Leader, 5) + c.Skill(c.Leader, 10) / 2 + standing, 0, 90);

    private static OptionHint KnockChance(CardContext c, int standing) => new(Persuasion(c, standing), "", c.Leader);

    /// <summary>Knock to buy from the Master: a success opens the shop; either
    /// way an hour passes, the knock is noted and standing here drops by one.</summary>
    private static void KnockToBuy(CardContext c, ref int standing, int chance)
    {
        // On success the shop opens and the card follows daylight; on failure only the hour passes
        // and Next stays on this card.
        if (c.Succeeds(chance))
        {
            c.Screen.Text(1, TextFrame.OnPicture);
            c.OpenShop(2, null, 255, 1024);
            ShowPicture(c, Picture);
            c.PassHours(1);
            c.Next = c.IsDaylight ? GuildByDay : ThisCard;
        }
        else
        {
            c.PassHours(1);
            c.Screen.Text(2, TextFrame.BlankPage);
        }
        // Recorded whatever the outcome, so the next Run shows both knock options as Shown.
        c.Events.Update(-2, c.Here, FactKind, 3, Guild, PoliticsQuest, EventUpdate.Or);
        standing -= 1;
        // The lowered standing is stored in location value 0 here, and the captured local is also
        // lowered for the remaining hints.
        c.LocationSet(c.Here, 0, standing);
    }

    private static OptionHint MasterChance(CardContext c, int standing)
    {
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild
            && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 1)
            return OptionHint.Say("Success is assured.", -2);
        int chance = Persuasion(c, standing);
        // Once any knock is recorded in fact 3, knocking for the Master is offered at zero chance.
        if ((Fact(c, 3) & Guild) != 0) chance = 0;
        return new OptionHint(chance, "", c.Leader);
    }

    /// <summary>Knock for the Master on quest business: depending on the quest's
    /// first fact this leads to card 121 or 116, or else to a persuasion check
    /// that opens card 106.</summary>
    private static void KnockForTheMaster(CardContext c, int chance)
    {
        // Read without the sbyte cast, so -1, 0 and other values are told apart as full ints.
        int vip = c.Events.FactValue(PoliticsQuest, 0, c.Here);
        if (vip == -1)
        {
            // Unlike the other branches, this one does not record the knock in fact 3; it stores
            // card 23 in SavedCard, clears GuildCode and jumps to card 121.
            c.SavedCard = CityStreets;
            c.GuildCode = 0;
            c.Next = 121;
        }
        else if (vip == 0)
        {
            c.Events.Update(-2, c.Here, FactKind, 3, Guild, PoliticsQuest, EventUpdate.Or);
            c.GuildCode = 0;
            c.SavedCard = CityStreets;
            c.Next = 116;
        }
        else
        {
            c.Events.Update(-2, c.Here, FactKind, 3, Guild, PoliticsQuest, EventUpdate.Or);
            // The reputation cost is paid before the roll, so a failed knock still lowers it.
            c.AdjustReputation(c.Here, -1, -3);
            if (c.Succeeds(chance))
            {
                c.Screen.Text(1, TextFrame.OnPicture);
                c.PassHours(1);
                c.Next = 106;                              // talk to the Master
            }
            else
            {
                c.PassHours(1);
                c.Screen.Text(2, TextFrame.BlankPage);
            }
        }
    }

    /// <summary>Watch the guildhouse: a skill check may reveal the guild's secret,
    /// chosen by its kind; otherwise a few hours pass in watching.</summary>
    private static void WatchTheGuildhouse(CardContext c)
    {
        // Passes when the roll is at most the sum of the party's average skills 16 and 15;
        // averages 30 and 25 let rolls up to 55 through.
        if (c.Random(100) <= c.PartyAverageSkill(16) + c.PartyAverageSkill(15))
        {
            // The location value picks one of seven clues; value 10 gives (10 + 4) % 7 = 0. A
            // negative value can give a negative remainder in C#, e.g. -5 gives -1, which takes
            // the final else.
            int clue = (c.LocationQuery(c.Here, 33) + 4) % 7;
            // Each clue adds its own second roll: odd for clue 0 (about half), a multiple of 5, 10
            // or 4 for the others. A failed second roll, or clue 6, falls to the plain "saw
            // nothing" ending.
            if (clue == 0 && c.Random(1000) % 2 != 0) { Witnessed(c, 4, 120, 8); }
            else if (clue == 1 && c.Random(1000) % 5 == 0) { Witnessed(c, 8, 121, 9); }
            else if (clue == 2 && c.Random(1000) % 10 == 0)
            {
                // Clue 2 raises reputation without any evidence item and shows two texts before
                // card 20.
                c.AdjustReputation(c.Here, 1, 2);
                NoteWitnessed(c);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.Screen.Text(11, TextFrame.BlankPage);
                c.Next = 20;
            }
            else if (clue == 3 && c.Random(1000) % 4 == 0)
            {
                // Clue 3 is written out rather than calling Witnessed because it shows a second
                // text after the item.
                c.AdjustReputation(c.Here, 4, 4);
                c.AddItem(-1, 124);
                NoteWitnessed(c);
                c.Screen.Text(10, TextFrame.OnPicture);
                c.Screen.Text(12, TextFrame.BlankPage);
                c.Next = 20;
            }
            else if (clue == 4 && c.Random(1000) % 5 == 0)
            {
                // Clue 4 gives no item and returns to the previous card instead of card 20.
                c.AdjustReputation(c.Here, 8, 8);
                NoteWitnessed(c);
                c.Screen.Text(13, TextFrame.OnPicture);
                c.Next = c.PreviousCard;
            }
            else if (clue == 5 && c.Random(1000) % 5 == 0) { Witnessed(c, 4, 127, 14); }
            else
            {
                c.Screen.Text(3, TextFrame.BlankPage);
                c.Next = c.PreviousCard;
            }
        }
        else
        {
            // One more than Random(4), capped by the hours left until 5 o'clock, then clamped to
            // at least 2; at hour 3 with a draw of 3 this is min(4, 2) = 2.
            int hours = Math.Clamp(Math.Min(c.Random(4) + 1, TimeOfDay.HoursUntil(c.State.Date.Hour, 5)), 2, 12);
            // Stored before text 7 is shown; the card number is then chosen by daylight after the
            // hours have passed.
            c.Variables.Numbers[0] = hours;
            c.PassHours(hours);
            c.Screen.Text(7, TextFrame.BlankPage);
            // Card 9 by day, card 10 at night.
            c.Next = c.IsDaylight ? 9 : 10;
        }
    }

    /// <summary>The shared witness ending: reputation, the evidence item, the
    /// note, then card 20.</summary>
    private static void Witnessed(CardContext c, int reputation, int evidence, int text)
    {
        // The same amount is passed as both reputation arguments.
        c.AdjustReputation(c.Here, reputation, reputation);
        c.AddItem(-1, evidence);
        NoteWitnessed(c);
        c.Screen.Text(text, TextFrame.OnPicture);
        c.Next = 20;
    }

    /// <summary>
    /// ORs this guild's bit into fact 9; every successful watch ending calls it.
    /// </summary>
    private static void NoteWitnessed(CardContext c)
        => c.Events.Update(-2, c.Here, FactKind, 9, Guild, PoliticsQuest, EventUpdate.Or);

    /// <summary>
    /// The chance is the lower of the party's average skill 15 and its best skill 14. That best
    /// skill is quartered when the party holds no item 64, e.g. average 40, best 60 without the
    /// item gives min(40, 15) = 15.
    /// </summary>
    private static OptionHint BreakInChance(CardContext c)
    {
        int party = c.PartyAverageSkill(15);
        int guard = c.PartyMaxSkill(14);
        if (c.CountItems(-2, 64) == 0) guard /= 4;
        return new OptionHint(Math.Min(party, guard), "", -2);
    }

    /// <summary>Break in: on success the party practises, an hour passes and it
    /// goes on to card 95 or 108; when caught the best member practises and two
    /// hours pass before card 20.</summary>
    private static void BreakIn(CardContext c, CardMenu menu, int chance)
    {
        // The roll is taken first; the attempt is then recorded in fact 5 and option 3 set to
        // Shown whatever the outcome.
        int roll = c.Random(100);
        c.Events.Update(-2, c.Here, FactKind, 5, Guild, PoliticsQuest, EventUpdate.Or);
        menu[3] = OptionState.Shown;
        // Success here includes a roll equal to the chance.
        if (roll <= chance)
        {
            c.PracticeSkill(-2, 15, 7, 10, 0);
            c.PassHours(1);
            c.SavedCard = c.IsDaylight ? GuildByDay : ThisCard;
            c.Screen.Text(6, TextFrame.BlankPage);
            // Fact 23 naming this guild leads to card 95, anything else to 108; SavedCard ends as
            // card 23 either way.
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild)
            { c.SavedCard = CityStreets; c.Next = 95; }
            else
            { c.SavedCard = CityStreets; c.Next = 108; }
        }
        else
        {
            int party = c.PartyAverageSkill(15);
            // On failure the best member practises skill 14 when the party's best skill 14 is
            // below its average skill 15, otherwise skill 15; the texts differ by branch.
            if (c.PartyMaxSkill(14) < party)
            {
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, 14, 0, 10, 0);
                c.Screen.Text(5, TextFrame.OnPicture);
            }
            else
            {
                c.Variables.Chosen[0] = c.BestMember;
                c.PracticeSkill(c.BestMember, 15, 0, 10, 0);
                c.Screen.Text(4, TextFrame.BlankPage);
            }
            // Being caught always costs two hours and leads to card 20.
            c.PassHours(2);
            c.Next = 20;
        }
    }
}

/// <summary>
/// Card 87, the Artificer's Guild: shop, listen for gossip, seek an audience
/// (or take on a job when no quest is here), accuse the guild leader, sneak
/// in, or sneak in under cover with a chosen potion.
/// </summary>
public sealed class ArtificersGuild : Card
{
    /// <summary>
    /// StreetCard returns 87 by day and 88 at night, so this number is also the daytime return
    /// point.
    /// </summary>
    public override int Number => 87;

    /// <summary>
    /// This guild's bit in the quest flag facts (3, 4, 5, 8 and 9); fact 23 equal to it means the
    /// quest names this guild.
    /// </summary>
    private const int Guild = 32;
    private const int PoliticsQuest = 2;
    private const int FactKind = 28;
    private const int MainPicture = 347;
    /// <summary>
    /// Card number used for leaving, and stored in SavedCard before the jumps to cards 95, 108, 116
    /// and 121.
    /// </summary>
    private const int CityStreets = 26;

    /// <summary>The evidence item for each of the seven kinds of secret.</summary>
    private static readonly int[] EvidenceForSecret = { 120, 121, 120, 124, 126, 127, 128 };

    public override int Run(CardContext c)
    {
        Show(c, MainPicture);
        // Options whose actions leave Next alone keep the player on card 87.
        c.Next = Number;
        var menu = Menu(c, 0, true);
        // Accuse (3) is left out here and is enabled only below, once fact 9 holds the guild bit.
        menu.Enable(0, 1, 2, 4, 5, 6);
        // Without the quest, seeking an audience stays enabled, and its action then offers a job
        // through OfferAJourneyman.
        if (!c.Events.QuestAt(PoliticsQuest, c.Here)) { menu[1] = menu[3] = menu[4] = menu[5] = OptionState.Hidden; }
        else
        {
            if ((Fact(c, 3) & Guild) != 0) menu[1] = OptionState.Shown;    // Listen
            if ((Fact(c, 4) & Guild) != 0) menu[2] = OptionState.Shown;    // Seek
            // SneakIn and SneakInUnderCover both record fact 5, so after either attempt both sneak
            // options are Shown.
            if ((Fact(c, 5) & Guild) != 0) { menu[4] = menu[5] = OptionState.Shown; }
            if ((Fact(c, 9) & Guild) != 0) menu[3] = OptionState.Enabled;  // accuse
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == 2) { menu[4] = menu[5] = OptionState.Hidden; }
        }
        // ListenForGossip later replaces this with the side for the guild bit.
        c.Support[0] = c.SideOf(PoliticsQuest);
        // Read once and shared by the lambdas; AccuseTheGuildLeader lowers it by ref.
        int standing = c.LocationQuery(c.Here, 0);
        // Four items, matching the four MenuSlot values that PotionCoverHint and SneakInUnderCover
        // handle.
        c.SetCardItems(95, 101, 97, 102);
        // Only an option still Enabled is handed to ItemsUsable; Shown or Hidden options stay as
        // set above.
        if (menu[5] == OptionState.Enabled) menu[5] = c.ItemsUsable();

        return menu.Run(
            new MenuLine(_ => VisitTheShop(c), OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => ListenForGossip(c, menu, _), () => GossipChance(c, standing)),
            new MenuLine(_ => SeekAnAudience(c, menu, _), () => AudienceChance(c)),
            new MenuLine(_ => AccuseTheGuildLeader(c, ref standing, _), () => AccusationChance(c)),
            new MenuLine(_ => SneakIn(c, _), () => SneakChance(c)),
            new MenuLine(_ => SneakInUnderCover(c, _), OptionHint.Saying("Select a person and a potion.", -2), () => PotionCoverHint(c)),
            new MenuLine(_ => { c.PassHours(0); c.Next = CityStreets; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { c.Screen.Text(0, TextFrame.OnPicture); c.PassHours(0); c.Next = 4; },
                () => new OptionHint(100, "Success is assured.", c.Leader)),
            new MenuLine(_ => { c.PassHours(0); c.Next = 4; }, OptionHint.Saying("Success is assured.", -2)),
            new MenuLine(_ => { }, OptionHint.Saying("screwed up.", -2)));
    }

    /// <summary>
    /// Same sign-extended byte read as the other card, so bit 32 is tested on the low eight bits.
    /// </summary>
    private static int Fact(CardContext c, int type) => (sbyte)c.Events.FactValue(PoliticsQuest, type, c.Here);

    /// <summary>Marks a guild-page fact for this guild here.</summary>
    private static void NoteFact(CardContext c, int type)
        => c.Events.Update(-2, c.Here, FactKind, type, Guild, PoliticsQuest, EventUpdate.Or);

    /// <summary>The way back: this card by day, the night card otherwise.</summary>
    private static int StreetCard(CardContext c) => c.IsDaylight ? 87 : 88;

    private void VisitTheShop(CardContext c)
    {
        c.OpenShop(6, null, 32782, 0);
        ShowPicture(c, MainPicture);
        c.PassHours(1);
        c.Next = StreetCard(c);
    }

    /// <summary>
    /// The lower of attributes 4 plus 3 and skill 10 plus standing, clamped to 0..99; 30 + 25
    /// against 20 + 10 gives 30.
    /// </summary>
    private static OptionHint GossipChance(CardContext c, int standing)
    {
        int chance = c.Skill(c.Leader, 10) + standing;
        return new OptionHint(Math.Clamp(Math.Min(c.Attribute(c.Leader, 4) + c.Attribute(c.Leader, 3), chance), 0, 99), "", c.Leader);
    }

    private static void ListenForGossip(CardContext c, CardMenu menu, int chance)
    {
        c.Variables.Chosen[0] = c.Leader;
        int roll = c.Random(100);
        c.Support[0] = c.SideOf(Guild);
        // Strictly below, so the margin left by chance -= roll is at least 1 and 100 / chance
        // cannot divide by zero.
        if (roll < chance)
        {
            chance -= roll;
            // Hours fall as the margin grows: a margin of 10 gives min(4, 10) = 4, 40 gives 2, 60
            // gives 1.
            c.PassHours(Math.Min(4, 100 / chance));
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild)
            {
                c.Screen.Text(22, TextFrame.BlankPage);
                c.Screen.Text(2, TextFrame.OnPicture);
            }
            else if ((Fact(c, 8) & Guild) == 0)
            {
                c.Screen.Text(1, TextFrame.BlankPage);           // nothing
            }
            else
            {
                // The range check drops the negative remainders C# gives for negative location
                // values. A found secret marks fact 9, which enables accusing on the next Run.
                int secretionType = (c.LocationQuery(c.Here, 33) + Guild) % 7;
                if (secretionType is >= 0 and <= 6)
                    c.Screen.Text(13 + secretionType, TextFrame.BlankPage);
                NoteFact(c, 9);
                c.PracticeSkill(c.Leader, 10, 7, 10, 0);
            }
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            c.PassHours(2);
            c.Screen.Text(1, TextFrame.BlankPage);               // nothing heard
        }
        // Listening is recorded in fact 3 and the option Shown whatever the roll.
        menu[1] = OptionState.Shown;
        NoteFact(c, 3);
    }

    private static OptionHint AudienceChance(CardContext c)
    {
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild
            && c.Events.FactValue(PoliticsQuest, 0, c.Here) == -1)
            return OptionHint.Say("Success is assured.", -2);
        // Standing plus skill 10 plus attribute 5, clamped to 1..99.
        return new OptionHint(Math.Clamp(c.HereQuery(0) + (c.Skill(c.Leader, 10) + c.Attribute(c.Leader, 5)), 1, 99), "", c.Leader);
    }

    private static void SeekAnAudience(CardContext c, CardMenu menu, int chance)
    {
        // Recorded before branching, so the no-quest job offer also marks fact 4.
        menu[2] = OptionState.Shown;
        NoteFact(c, 4);
        if (c.Events.QuestAt(PoliticsQuest, c.Here))
        {
            // When the quest names this guild no roll is used: fact 0 of 0 or -1 jumps to card 116
            // or 121, any other value shows texts 22 and 3 and returns to the street card.
            if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild)
            {
                int vip = c.Events.FactValue(PoliticsQuest, 0, c.Here);
                if (vip == 0) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 116; }
                else if (vip == -1) { c.GuildCode = 0; c.SavedCard = CityStreets; c.Next = 121; }
                else { c.Screen.Text(22, TextFrame.BlankPage); c.Screen.Text(3, TextFrame.BlankPage); c.PassHours(1); c.Next = StreetCard(c); }
            }
            else if (c.Succeeds(chance) && c.Events.FactValue(PoliticsQuest, 0, c.Here) != 0)
            {
                c.PracticeSkill(c.Leader, 10, 1, 6, 0);
                c.PassHours(2);
                // GuildCode carries this guild's bit into card 106, and SavedCard holds the
                // daylight-dependent return card.
                c.GuildCode = Guild;
                c.SavedCard = StreetCard(c);
                c.Next = 106;
            }
            else
            {
                c.PracticeSkill(c.Leader, 10, 0, 6, 0);
                c.Screen.Text(3, TextFrame.BlankPage);
                // Half the hours left until 19 o'clock, at most 3; at hour 14 that is 5 / 2 = 2.
                c.PassHours(Math.Min(TimeOfDay.HoursUntil(c.State.Date.Hour, 19) / 2, 3));
                c.Next = StreetCard(c);
            }
            // Keeps the quest case from also making a job offer.
            return;
        }
        OfferAJourneyman(c);
    }

    private static void OfferAJourneyman(CardContext c)
    {
        // The ushort cast makes the remainder 0..14, so the offset is -5..+9; value 37 gives 7,
        // and -1 becomes 65535, whose remainder is 0.
        int value = c.HereQuery(8) + (unchecked((ushort)c.HereQuery(33)) % 15) - 5;
        c.Events.Create(-2, c.Here, value, 40, 14, 50, 0, 168, 0, 0);
        // The draw over value + 100 is clamped into 80..150, so a value of 52 draws from
        // Random(152) and still lands in that range.
        c.Variables.Money[0] = Money.From(0, 0, Math.Clamp(c.Random(value + 100), 80, 150));
        c.PassHours(1);
        c.Screen.Text(23, TextFrame.OnPicture);
        c.Next = CityStreets;
    }

    private static OptionHint AccusationChance(CardContext c)
    {
        // Computing this hint also sets Chosen[0] to the leader.
        c.Variables.Chosen[0] = c.Leader;
        // Attribute 5 plus twice skill 10 plus standing; it doubles only when fact 8 holds the
        // guild bit and the party carries the matching evidence, so 30 + 40 + 5 = 75 becomes 150
        // and clamps to 99.
        int chance = c.Attribute(c.Leader, 5) + (c.Skill(c.Leader, 10) << 1) + c.HereQuery(0);
        if ((Fact(c, 8) & Guild) != 0)
        {
            int secretionType = (c.LocationQuery(c.Here, 33) + Guild) % 7;
            if (secretionType is >= 0 and <= 6 && c.CountItems(-2, EvidenceForSecret[secretionType]) != 0)
                chance <<= 1;
        }
        return new OptionHint(Math.Clamp(chance, 0, 99), "", -2);
    }

    private static void AccuseTheGuildLeader(CardContext c, ref int standing, int chance)
    {
        // ANDing with -33 clears bit 32 from facts 8 and 9 before the roll, so accusing is not
        // enabled again and the doubling stops. The evidence item is taken whatever the outcome.
        c.Events.Update(-2, c.Here, FactKind, 8, -33, PoliticsQuest, EventUpdate.And);
        c.Events.Update(-2, c.Here, FactKind, 9, -33, PoliticsQuest, EventUpdate.And);
        int secretionType = (c.LocationQuery(c.Here, 33) + Guild) % 7;
        if (secretionType is >= 0 and <= 6) c.TakeItem(-2, EvidenceForSecret[secretionType]);
        if (c.Succeeds(chance))
        {
            c.PracticeSkill(c.Leader, 10, 7, 10, 0);
            // The guild's new side is one less than a Random(3) draw, stored in Support[0] and set
            // through SetSide.
            c.Support[0] = c.Random(3) - 1;
            c.SetSide(Guild, c.Support[0]);
            c.Screen.Text(11, TextFrame.OnPicture);
            standing -= 1;
            c.LocationSet(c.Here, 0, standing);
            c.PassHours(3);
            c.Next = CityStreets;
        }
        else
        {
            c.PracticeSkill(c.Leader, 10, 0, 10, 0);
            c.Screen.Text(12, TextFrame.OnPicture);
            c.PassHours(3);
            c.Next = CityStreets;
            // Only a failed accusation records fact 4, which turns the audience option to Shown on
            // the next Run.
            NoteFact(c, 4);
        }
    }

    private static OptionHint SneakChance(CardContext c)
    {
        int party = c.PartyMinSkill(15);
        int guard = c.PartyMinSkill(16);
        // The lower of the party's weakest skill 15 and weakest skill 16.
        return new OptionHint(guard > party ? party : guard, "", -2);
    }

    /// <summary>The member's better of the two sneaking skills.</summary>
    private static int SneakingSkill(CardContext c, int member)
        => c.Skill(member, 16) > c.Skill(member, 15) ? 16 : 15;

    private static void SneakIn(CardContext c, int chance)
    {
        int roll = c.Random(100);
        NoteFact(c, 5);
        // The branch that gets into the hall runs when the chance is below the roll; with chance
        // 30, rolls of 31 and up take it.
        if (chance < roll)
        {
            // Each able member practises whichever of skills 16 and 15 they hold higher.
            for (int i = 0; i < c.PartySize; i++)
                if (c.Status(i) == CharacterStatus.Able) c.PracticeSkill(-2, SneakingSkill(c, i), 1, 10, 0);
            c.Screen.Text(5, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, false);
        }
        else
        {
            for (int i = 0; i < c.PartySize; i++)
                if (c.Status(i) == CharacterStatus.Able) c.PracticeSkill(-2, SneakingSkill(c, i), 0, 10, 0);
            // Text 20 when twice the roll exceeds the chance, else text 4; with chance 60, roll 40
            // gives 20 and roll 20 gives 4.
            c.Screen.Text(roll * 2 > chance ? 20 : 4, TextFrame.BlankPage);
            c.PassHours(2);
            c.Next = StreetCard(c);
        }
    }

    private static OptionHint PotionCoverHint(CardContext c)
    {
        // Chosen[0] is set to the selected member while the hint is built.
        c.Variables.Chosen[0] = c.MenuMember;
        int[] penalty = { 25, 30, 37, 45 };                           // by selected potion
        // Slots outside 0..3 are clamped, so slot 5 uses the last penalty; the weakest skill 20
        // with slot 2 gives 20 + 37 = 57.
        int slot = Math.Clamp(c.MenuSlot, 0, 3);
        return new OptionHint(Math.Clamp(c.PartyMinSkill(15, 16) + penalty[slot], 0, 99), "", c.MenuMember);
    }

    private void SneakInUnderCover(CardContext c, int chance)
    {
        int roll = c.Random(100);
        NoteFact(c, 5);
        // The same roll test as SneakIn; entering improves sneaking more often and by more than
        // failing does.
        if (chance < roll)
        {
            ImproveSneaking(c, 16, 4);
            c.Screen.Text(6, TextFrame.BlankPage);
            c.PassHours(1);
            IntoTheGuildHall(c, true);
        }
        else
        {
            ImproveSneaking(c, 8, 2);
            // Only rolls with twice the roll at or below the chance get a text for the chosen
            // potion slot; slot 2 briefly shows picture 19, then redraws the main picture. Other
            // rolls get text 21.
            if (roll * 2 <= chance)
                switch (c.MenuSlot)
                {
                    case 0: c.Screen.Text(7, TextFrame.BlankPage); break;
                    case 1: c.Screen.Text(8, TextFrame.BlankPage); break;
                    case 2: ShowPicture(c, 19); c.Screen.Text(9, TextFrame.BlankPage); Show(c, MainPicture); break;
                    case 3: c.Screen.Text(10, TextFrame.BlankPage); break;
                }
            else c.Screen.Text(21, TextFrame.BlankPage);
            c.PassHours(1);
            c.Next = StreetCard(c);
        }
    }

    private static void ImproveSneaking(CardContext c, int percent, int most)
    {
        // Each able member, with a roll at or under the given percent, gains an ImproveRoll
        // amount, capped by most, in their better sneaking skill.
        for (int i = 0; i < c.PartySize; i++)
            if (c.Status(i) == CharacterStatus.Able)
            {
                int skill = SneakingSkill(c, i);
                if (c.Random(100) <= percent) c.AddSkill(i, skill, c.ImproveRoll(c.Skill(i, skill), 1, most));
            }
    }

    /// <summary>Past the gate: card 95 with the guild set when the quest names
    /// this guild, otherwise card 108, setting the guild only when under cover.</summary>
    private static void IntoTheGuildHall(CardContext c, bool setGuildForBoth)
    {
        // SavedCard is card 26 on both paths; on the plain sneak to card 108, GuildCode keeps
        // whatever value it already had.
        if (c.Events.FactValue(PoliticsQuest, 23, c.Here) == Guild)
        { c.SavedCard = CityStreets; c.GuildCode = Guild; c.Next = 95; }
        else
        { c.SavedCard = CityStreets; if (setGuildForBoth) c.GuildCode = Guild; c.Next = 108; }
    }
}
