using Jalleren.Cards;
using Jalleren.Cards.Scripts;
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;

namespace Jalleren.Tests.Cards;

/// <summary>The card jobs: the library's cards, a shop, a menu and a battle set-up (a new game's first card: GameTests).</summary>
public class CardJobTests
{
    [Fact]
    public void EveryCardInTheLibraryHasItsOwnNumber()
    {
        // The registry keys the library's cards by number and throws where two share one: the 360
        // card scripts the build holds (a card file taken into the build adds its own).
        Assert.Equal(360, new Jalleren.Simulation.CardRegistry().Count);
    }

    [Fact]
    public void AShopLineOpensTheShopAndTheCardStays()
    {
        // Screen returns 3 on the first Choose call and 0 on the second.
        var (c, _) = Context(3, 0);
        var screens = new Screens();
        // Without this assignment the card's barter request would not reach the recording Screens.
        c.Screens = screens;
        new MineVillage().Run(c);
        // The string follows the "shop name categories" format that Screens.Barter builds.
        Assert.Equal(["-1 Mine Giftshop 1024"], screens.Barters);
    }

    [Fact]
    public void ChoosingAMenuLineGoesToItsCard()
    {
        var (c, screen) = Context(0);
        // Pick 0 is the only scripted pick, so Chooses equal to 1 also shows the card asked
        // exactly once.
        Assert.Equal(12, new MineVillage().Run(c));
        Assert.Equal(12, c.Next);
        Assert.Equal(1, screen.Chooses);
    }

    [Fact]
    public void EnteringTheMineSetsUpTheBattle()
    {
        var (c, _) = Context(2);
        // Mode is set to a non-zero value first, so reading 0 afterwards shows the card wrote it.
        c.State.BattleOrders.Mode = 5;
        Assert.Equal(-2, new MineVillage().Run(c));
        Assert.Equal(0, c.State.BattleOrders.Mode);
        // Any of these enemies passes, so the test does not depend on the MscRandom roll.
        Assert.Contains(c.State.BattleOrders.Enemy, new[] { 11, 13, 14, 15, 16 });
        // The expected seed is the party's seed plus the card's Here, cut to 16 bits by the short
        // cast.
        Assert.Equal((short)(c.State.Party.Seed + c.Here), c.State.BattleOrders.Seed);
    }

    [Fact]
    public void ADonationTakesAThirdOfALargePurse()
    {
        // 500 florins are 120,000 pfennigs: the cathedral takes 40,000 of them, then the party goes to the church.
        var (c, _) = Context(2, 7);
        // The card reads the current location, so one location at index 0 is added and selected;
        // later tests repeat this pair of lines.
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.Party.Purse = Money.From(500);
        new CathedralByDay().Run(c);
        Assert.Equal(80_000, c.State.Party.Purse.TotalPfennigs);
    }

    [Fact]
    public void AConfessionFineIsTakenFromThePurse()
    {
        // Standing 200 puts the confession between 3 and 5, always a fine, which 100 florins cover.
        var (c, _) = Context(3);
        c.State.Locations.Add(new Location { Index = 0, Reputation = 200 });
        c.State.CurrentLocation = 0;
        c.State.Party.Purse = Money.From(100);
        new BeforeTheMagistrate().Run(c);
        // The expected purse is built from the fine the card left in Variables.Money[0], so the
        // test holds for any fine the roll picks.
        Assert.Equal(Money.From(100).Subtract(c.Variables.Money[0]), c.State.Party.Purse);
    }

    [Fact]
    public void AHeardPrayerRaisesTheStandingWithTheCleric()
    {
        var (c, _) = Context(4);
        c.State.Locations.Add(new Location { Index = 0, Reputation = 10 });
        c.State.CurrentLocation = 0;
        // The stub answers 1 for any saint and favor, the value PrayerOutcome names Succeeded.
        c.SaintPrayer = (_, _) => 1;
        new ConvincingTheCleric().Run(c);
        // A rise of 5, from 10 to 15.
        Assert.Equal(15, c.State.Locations[0].Reputation);
    }

    [Fact]
    public void AnUnhurtPartyAtTheInnGetsTheUnhurtSettlement()
    {
        var (c, _) = Context(1);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.PreviousCard = 0x1D;
        new AlchemyMishap().Run(c);
        // OptionsBlock is the only thing checked, once the card has run with previous card 0x1D.
        Assert.Equal(2, c.OptionsBlock);
    }

    [Fact]
    public void TheSentryAtTheWallsCanBeBribed()
    {
        var (c, screen) = Context(0);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        // Ten florins are enough for the bribe, which the next two checks show: option 0 is
        // enabled and the purse has shrunk.
        c.State.Party.Purse = Money.From(10);
        new CityWallsByDay().Run(c);
        Assert.Equal(OptionState.Enabled, screen.Offered[0]);
        Assert.True(c.State.Party.Purse < Money.From(10));
    }

    [Fact]
    public void AnAbleMemberClimbsDownTheDragonsCliff()
    {
        var (c, screen) = Context(2);
        var hans = c.State.Party.Members[0];
        // The chained assignment sets attributes 0 and 1 and their maximums to 40 in one
        // statement.
        hans.Attributes[0] = hans.AttributeMaximums[0] = hans.Attributes[1] = hans.AttributeMaximums[1] = 40;
        hans.Attributes[2] = hans.AttributeMaximums[2] = 99;
        new DragonOnTheCliff().Run(c);
        Assert.Contains("Text 6", screen.Log);
        // Attribute 0 dropping below its maximum shows the member was hurt even on the passing
        // path that logs text block 6.
        Assert.True(hans.Attributes[0] < 40);
    }

    [Fact]
    public void AnAbleMemberDodgingTheBoarsCanBeHurt()
    {
        var (c, _) = Context(0);
        var hans = c.State.Party.Members[0];
        hans.Attributes[0] = hans.AttributeMaximums[0] = hans.Attributes[1] = hans.AttributeMaximums[1] = 40;
        new WildBoarsCharge().Run(c);
        Assert.True(hans.Attributes[0] < 40);
    }

    [Fact]
    public void ThePrayedClimbWithARopeTrainsTheBestClimber()
    {
        // FixedRandom(false) fixes every roll, and the simulation files give the card the world it
        // reads, which Context's null cannot.
        var state = new GameState(new Jalleren.Tests.Core.FixedRandom(false)) { Data = new World() };
        state.Party.Members.Add(new Character { Name = "Hans", ShortName = "Hans", Status = CharacterStatus.Able });
        state.Party.Members.Add(new Character { Name = "Grete", ShortName = "Grete", Status = CharacterStatus.Able });
        state.Roster.Reset(state.Party);
        state.Party.Members[0].Attributes[2] = 10;
        // Grete's attribute 2 is the higher, so she is the member the card is expected to train.
        state.Party.Members[1].Attributes[2] = 30;
        state.Locations.Add(new Location { Index = 0 });
        state.CurrentLocation = 0;
        using var files = new Jalleren.Tests.Simulation.SimulationFiles();
        var c = new CardContext(state, files.World(), new Screen([2])) { SaintPrayer = (_, _) => 1 };
        // Hans carries item 59 while Grete carries nothing.
        c.AddItem(0, 59);
        new SoldiersClosingInAtTheWall().Run(c);
        Assert.Equal(0, c.Skill(0, 15));
        // Skill 15 stays 0 for Hans and rises for Grete.
        Assert.True(c.Skill(1, 15) > 0);
    }

    [Fact]
    public void AlmsToThePilgrimsBlessAHealthyParty()
    {
        var (c, _) = Context(1);
        c.State.Party.Purse = Money.From(10);
        // The maximum of attribute 6 is raised so the blessing's gain has room to show.
        c.State.Party.Members[0].AttributeMaximums[6] = 99;
        new PilgrimsOnTheRoad().Run(c);
        Assert.Equal(4, c.Attribute(0, 6));
    }

    [Fact]
    public void TravellingWithTheCaravanBlessesAHealthyParty()
    {
        var (c, _) = Context(5);
        c.State.Party.Members[0].AttributeMaximums[6] = 99;
        new MerchantCaravanOnTheRoad().Run(c);
        // Numbers[0] holds the amount the card itself drew, so the check needs no fixed roll.
        Assert.True(c.Attribute(0, 6) >= c.Variables.Numbers[0]);
    }

    [Fact]
    public void PrayersBoughtAtTheMonasteryBlessAHealthyParty()
    {
        var (c, _) = Context(0);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.Party.Purse = Money.From(10);
        // Attribute 5 and its maximum at 99 put Hans well above whatever level the card checks.
        c.State.Party.Members[0].Attributes[5] = c.State.Party.Members[0].AttributeMaximums[5] = 99;
        c.State.Party.Members[0].AttributeMaximums[6] = 99;
        new MonasteryAtNight().Run(c);
        Assert.Equal(1, c.Attribute(0, 6));
    }

    [Fact]
    public void APrayerToTheWurmsTakesNoPotion()
    {
        var (c, _) = Context(3);
        c.AddItem(0, 101);
        c.SaintPrayer = (_, _) => 1;
        new TatzelwurmPack().Run(c);
        // The potion count is unchanged after a successful prayer.
        Assert.Equal(1, c.CountItems(0, 101));
    }

    [Fact]
    public void AFightAfterTheTowerIsFiredLeavesTheTower()
    {
        // The fire always catches, the fight follows and is won, so the tower falls and the party
        // goes on to card 12.
        var (c, _) = Context(1);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        // Skill 14 at 99 makes the fire's skill check pass, as the comment above relies on.
        c.State.Party.Members[0].Skills[14] = 99;
        c.Events.Update(-2, 0, 28, 4, 7, 3, Jalleren.Core.Events.EventUpdate.Add);
        Assert.Equal(12, new InsideTheRobberKnightsTower().Run(c));
    }

    [Fact]
    public void LosingToTheVulcansTakesOnlyTheMemberWhoFled()
    {
        // Here 40 meets the Vulcans; Grete flees and the battle is lost, so only she is gone.
        using var files = new Jalleren.Tests.Simulation.SimulationFiles();
        var (bare, screen) = Context(1);
        // A new CardContext over the same state and screen, now with the simulation world in place
        // of null.
        var c = new CardContext(bare.State, files.World(), screen);
        // Locations 0 to 40 are added so that index 40 exists and each Index matches its list
        // position.
        for (int i = 0; i <= 40; i++)
            c.State.Locations.Add(new Location { Index = i });
        c.State.CurrentLocation = 40;
        c.State.Party.Members.Add(new Character { Name = "Grete", ShortName = "Grete", Status = CharacterStatus.Able });
        c.Events.Create(-2, 40, 95, 8, 0, 0, 0, 9999, 0, 10);
        // The battle stub marks Grete as away and returns 3, the result the comment above treats
        // as a lost battle.
        c.Battle = (_, _, _) => { c.State.Party.Members[1].Status = CharacterStatus.Away; return 3; };
        new LonelyMountainLake().Run(c);
        // Only members whose IsPresent is true are named, so Grete's absence is what the check
        // sees.
        Assert.Equal(["Hans"], c.State.Party.Members.Where(m => m.IsPresent).Select(m => m.Name));
    }

    [Fact]
    public void ABribeThePurseCannotCoverIsGreyed()
    {
        var (c, screen) = Context(9);
        c.State.Locations.Add(new Location());
        c.State.CurrentLocation = 0;
        new LeavingByTheWall().Run(c);
        Assert.Equal(OptionState.Shown, screen.Offered[2]);
    }

    [Fact]
    public void TheMarketSneakNamesTheLeastStealthyMember()
    {
        // Stealth 40 and 60: the chance is 40 + 30, and the member with 40 is the one named.
        var (c, _) = Context(0);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.Party.Members.Add(new Character { Name = "Grete", ShortName = "Grete", Status = CharacterStatus.Able });
        // The roster is reset again so it takes in Grete as well as Hans.
        c.State.Roster.Reset(c.State.Party);
        c.State.Party.Members[0][Skill.Stealth] = 40;
        c.State.Party.Members[1][Skill.Stealth] = 60;
        new MarketAtNight().Run(c);
        // Chosen[0] holds the member's index, 0 being Hans with stealth 40.
        Assert.Equal(0, c.Variables.Chosen[0]);
    }

    [Fact]
    public void TheSquareSneakAddsItsStepOnceToTheLowestStealth()
    {
        // Stealth 10 and 90, side street step 65, alert 20: 10 + 65 - 20 = 55.
        var (c, _) = Context(6);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.Party.Members.Add(new Character { Name = "Grete", ShortName = "Grete", Status = CharacterStatus.Able });
        c.State.Roster.Reset(c.State.Party);
        c.State.Party.Members[0][Skill.Stealth] = 10;
        c.State.Party.Members[1][Skill.Stealth] = 90;
        c.Events.Create(-2, 0, 0, 20, 1, 99, 0, 32, 0, 0);
        new CitySquareAtNight().Run(c);
        // The option's handler is called directly, so its hint's Chance is read without choosing
        // the line.
        Assert.Equal(55, c.OptionHandlers[6]().Chance);
    }

    [Fact]
    public void ASkilledSearchInTheFourthSceneFindsTheEvidence()
    {
        // City 0 and guild fact 4 pick scene 4; with every skill and attribute at 99 each check passes.
        var (c, _) = Context(0);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.GuildCode = 1;
        c.GuildFact = 4;
        c.Events.Update(-2, 0, 28, 8, 1, 2, Jalleren.Core.Events.EventUpdate.Or);
        var hans = c.State.Party.Members[0];
        // Skills 12, 14 and 15 and attribute 3 at 99 let each check in the scene pass.
        hans.Skills[12] = hans.Skills[14] = hans.Skills[15] = 99;
        hans.Attributes[3] = hans.AttributeMaximums[3] = 99;
        new NightInTheGuildLeadersHouse().Run(c);
        Assert.Equal(1, c.Events.FactValue(2, 10, 0));
    }

    [Fact]
    public void EvidenceFoundInTheGuildLeadersHouseIsFiledUnderTheGuild()
    {
        // City 0 picks scene 0; attribute 3 at 99 finds the evidence, filed with the guild's bit.
        var (c, _) = Context(0);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.GuildCode = 8;
        c.Events.Update(-2, 0, 28, 8, 8, 2, Jalleren.Core.Events.EventUpdate.Or);
        var hans = c.State.Party.Members[0];
        hans.Skills[12] = hans.Skills[15] = 99;
        hans.Attributes[3] = hans.AttributeMaximums[3] = 99;
        new NightInTheGuildLeadersHouse().Run(c);
        // The stored value 8 is the GuildCode set above, which is how the test sees the evidence
        // filed under the guild.
        Assert.Equal(8, c.Events.FactValue(2, 9, 0));
    }

    [Fact]
    public void WatchingACaveTheBanditsGuardShowsTheBandits()
    {
        // Location 60 with the quest gives challenge 60: bandits, whose watch text is 13.
        var state = new GameState(new MscRandom()) { Data = new World() };
        state.Party.Members.Add(new Character { Name = "Hans", ShortName = "Hans", Status = CharacterStatus.Able });
        state.Roster.Reset(state.Party);
        var screen = new Screen([1, 9]);
        using var files = new Simulation.SimulationFiles();
        var c = new CardContext(state, files.World(), screen);
        // Locations 0 to 60 are added so that index 60 exists.
        for (int i = 0; i <= 60; i++) c.State.Locations.Add(new Location { Index = i });
        c.State.CurrentLocation = 60;
        c.Events.Create(0, 60, 0, 8, 0, 0, 0, 999, 0, 10);
        new SmallCaveUnderTheLedge().Run(c);
        Assert.Contains("Text 13", screen.Log);
    }

    [Fact]
    public void ARichPartyIsAskedTheCappedBribe()
    {
        var (c, _) = Context(7);
        c.State.Party.Purse = Money.From(200);
        new NightAssaultOnTheKeep().Run(c);
        // The bribe the card asks for ends up in Variables.Money[0].
        Assert.Equal(Money.From(0, 212), c.Variables.Money[0]);
    }

    [Fact]
    public void PickingTheDwarfsBoxLockOpensIt()
    {
        var (c, _) = Context(2);
        Assert.Equal(-3, new DwarfStoneBox_MineB01().Run(c));
    }

    [Fact]
    public void ATakenBribeIsPaidAndTheWatchLetsThePartyGo()
    {
        var (c, _) = Context(3);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        // Run returning 9, the previous card, shows the watch let the party go; the purse falls
        // from 10 to 9 florins.
        c.State.PreviousCard = 9;
        c.State.Party.Members[0].Attributes[5] = c.State.Party.Members[0].AttributeMaximums[5] = 99;
        c.State.Party.Purse = Money.From(10);
        Assert.Equal(9, new ChallengedByTheWatch().Run(c));
        Assert.Equal(Money.From(9), c.State.Party.Purse);
    }

    [Fact]
    public void PayingTheHandbillThugsKeepsNineTenthsOfALargePurse()
    {
        var (c, _) = Context(2);
        c.State.Locations.Add(new Location { Index = 0 });
        c.State.CurrentLocation = 0;
        c.State.Party.Purse = Money.From(400);
        new HandbillThugs_Polit01().Run(c);
        // 360 is nine tenths of 400.
        Assert.Equal(Money.From(360), c.State.Party.Purse);
    }

    [Fact]
    public void ThreateningTheDwarfAgainAfterAFailedThreatMakesHimAttack()
    {
        // A high roll fails the first threat; the second goes to the dwarf's attack, so the party
        // never picks line 3, the fight.
        var state = new GameState(new Jalleren.Tests.Core.FixedRandom(true)) { Data = new World() };
        state.Party.Members.Add(new Character { Name = "Hans", ShortName = "Hans", Status = CharacterStatus.Able });
        state.Roster.Reset(state.Party);
        state.Locations.Add(new Location { Index = 0 });
        state.CurrentLocation = 0;
        // The third pick, 3, is left unused when the second threat leads to the attack.
        var c = new CardContext(state, null!, new Screen([1, 1, 3]));
        Assert.Equal(-4, new DwarfWantsPotions_MineB00().Run(c));
        Assert.Equal(1, c.BattleMode);
        Assert.Equal(11, c.BattleEnemy);
    }

    internal static (CardContext, Screen) Context(params int[] picks)
    {
        // Each call builds a fresh state, so tests never share a party, purse or location list.
        var state = new GameState(new MscRandom()) { Data = new World() };
        state.Party.Members.Add(new Character { Name = "Hans", ShortName = "Hans", Status = CharacterStatus.Able });
        // Reset is called after Hans is added; tests that add another member call it again.
        state.Roster.Reset(state.Party);
        var screen = new Screen(picks);
        // The files are null, so a card that reads the world files needs a context built over
        // SimulationFiles instead.
        return (new CardContext(state, null!, screen), screen);
    }

    /// <summary>A world with blank items and blank cities.</summary>
    internal sealed class World : IGameData
    {
        /// <summary>
        /// A zero-filled record of the full size, so every field the rules read is 0.
        /// </summary>
        public CityRecord LoadCity(int city) => new(city, new byte[CityRecord.Size]);
        /// <summary>
        /// Definitions 0 to 255, so an item number between 0 and 255 finds a blank definition at
        /// its own index.
        /// </summary>
        public IReadOnlyList<ItemDefinition> ItemDefinitions { get; } =
            [.. Enumerable.Range(0, 256).Select(i => new ItemDefinition(i, "", "", 0, 0, 0, 0, 0))];
    }

    /// <summary>A card screen that logs what it is shown and picks the given lines in turn.</summary>
    internal sealed class Screen(int[] picks) : ICardScreen
    {
        public List<string> Log { get; } = [];
        public int Chooses { get; private set; }
        public IReadOnlyList<OptionState> Offered { get; private set; } = [];
        public void Show(string cardName, string picture) => Log.Add("Show " + picture);
        public void ShowPicture(string picture) => Log.Add("Picture " + picture);
        public void Text(int block, TextFrame frame = TextFrame.OnPicture) => Log.Add("Text " + block);
        public int Choose(int block, IReadOnlyList<OptionState> options, Func<int, OptionHint>? hint = null)
        {
            // A copy of the options, so tests can inspect what the last Choose call offered.
            Offered = [.. options];
            // Picks are used in order; a card that asks more times than picks were given throws an
            // IndexOutOfRangeException.
            return picks[Chooses++];
        }
        public void Tell(string message, int member = -2) => Log.Add(message);
        public void PassTime(int hours) { }
    }

    /// <summary>The game's screens, recording the barters asked for.</summary>
    internal sealed class Screens : IGameScreens
    {
        public List<string> Barters { get; } = [];
        /// <summary>
        /// Records each request as one string of shop, name and category bits.
        /// </summary>
        public void Barter(int shop, string name, long categories) => Barters.Add($"{shop} {name} {categories}");
        public void Camp(int mode) { }
        public void Alchemy(int member, int place) { }
        public void ItemStore() { }
        public void CharacterSheet(int member) { }
        public void PartyInfo() { }
        public void Loot(IList<ItemStack> items, Money money) { }
        /// <summary>
        /// Every battle asked through the screens returns 0.
        /// </summary>
        public int Battle(BattleRequest request) => 0;
    }
}
