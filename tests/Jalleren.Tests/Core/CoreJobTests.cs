/*
 * Runs one test for each game job through the calls the screens and cards make: character
 * creation, time crossing into a month, trading, pack stacking, inn stays, training, calling off a
 * brew, prayer, city politics, quest expiry and temporary boosts. Each test builds its state with
 * CoreWorld.State and a FixedRandom, so every draw is either the lowest or the highest value and
 * the run is repeatable. It then makes the job's call and checks the purse, pack, date, member or
 * event table afterwards.
 */
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Characters.Creation;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Rules;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Tests.Core;

/// <summary>One test per job the rules carry, through the calls the screens and cards make.</summary>
public sealed class CoreJobTests
{
    [Fact]
    public void CreationGoesFromBackgroundThroughACareerToAFinishedCharacter()
    {
        // Occupation rows with blank numbers; the first list holds indices 37 to 42 and the second
        // 0 to 36, followed by 40 blank six-value rows and one name of each kind.
        static Occupation Row(int i) => new(i, $"o{i}", 10, new int[6], new int[19], new int[19], 0);
        var tables = new CreationTables(Enumerable.Range(37, 6).Select(Row).ToList(), Enumerable.Range(0, 37).Select(Row).ToList(),
            Enumerable.Repeat<IReadOnlyList<int>>(new int[6], 40).ToList(), new NameTables(["Hans"], ["Anna"], ["Weber"], ["von Berg"]));
        // FixedRandom(false) makes every draw 0, so the same choices always lead to the same
        // character.
        var creation = new CharacterCreation(tables, [], new FixedRandom(false), 0, () => 0u);

        // The first two choices each open a new stage, which leads to the childhood attributes;
        // two more choices and a choice of 2 then finish the character.
        Assert.Equal(CreationOutcome.NewStage, creation.Choose(1));
        Assert.Equal(CreationOutcome.NewStage, creation.Choose(1));
        Assert.Equal(CreationStage.ChildhoodAttributes, creation.Stage);
        creation.Choose(1);
        creation.Choose(1);
        Assert.Equal(CreationOutcome.Finished, creation.Choose(2));

        var made = creation.Finished!;
        // The finished character is 20.
        Assert.Equal(20, made.Age);
        // Career 0's kit, then the weapon of the best weapon skill.
        Assert.Equal([40, 47, 5], made.Pack.Select(s => s.Code));
    }

    [Fact]
    public void SteppingBackFromTheChildhoodTakesABackgroundAgain()
    {
        static Occupation Row(int i) => new(i, $"o{i}", 10, new int[6], new int[19], new int[19], 0);
        var tables = new CreationTables(Enumerable.Range(37, 6).Select(Row).ToList(), Enumerable.Range(0, 37).Select(Row).ToList(),
            Enumerable.Repeat<IReadOnlyList<int>>(new int[6], 40).ToList(), new NameTables(["Hans"], ["Anna"], ["Weber"], ["von Berg"]));
        var creation = new CharacterCreation(tables, [], new FixedRandom(false), 0, () => 0u);
        creation.Choose(1);
        creation.Choose(1);

        // Stepping back from the childhood stage opens the background choice again, reported as a
        // new stage.
        Assert.Equal(CreationOutcome.NewStage, creation.Back());
        creation.Choose(1);

        // Choosing again lands on the childhood attributes, at age 15.
        Assert.Equal((CreationStage.ChildhoodAttributes, 15), (creation.Stage, creation.Age));
    }

    [Fact]
    public void TimeIntoANewMonthAgesThatMonthsMemberAndCallsTheSabbat()
    {
        var s = CoreWorld.State(new FixedRandom(true));
        s.Party.Seed = 11;
        // Hour 12 on the last day of month 0, so 48 hours cross into month 1.
        s.Date = new GameDate(12, (short)(GameDate.DaysInMonth(0) - 1), 0, 1400);

        TimePassage.Advance(s, 48);

        Assert.Equal(1, s.Date.Month);
        Assert.Equal(1, s.Party.Members[0].Age);
        Assert.True(s.Events.QuestExists(Quests.Sabbat));
    }

    [Fact]
    public void SellingPaysThePurseAndBuyingNeedsTheMoney()
    {
        // Item 1 is worth 400, and member 0 carries one of it.
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1, value: 400));
        Inventory.Add(s, 0, 1);

        // Sell returns 0, and the purse then holds exactly SellPrice for item 1 at 25.
        Assert.Equal(0, Trading.Sell(s, 0, 0));
        Assert.Equal(Trading.SellPrice(s, 1, 25), (int)s.Party.Purse.TotalPfennigs);
        Assert.True(s.Party.Purse.TotalPfennigs > 0);

        var shop = Trading.Open(s, 0, null, -1);
        Assert.Equal(-1, Trading.Buy(s, shop, 0, 1));
    }

    [Fact]
    public void PacksJoinLikeStacksAndEmptyThemOneByOne()
    {
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1));
        Inventory.AddMany(s, 0, 1, 2);
        // The three added copies of item 1 join the existing stack, so the count reaches 5.
        Assert.Equal(1, Inventory.AddMany(s, 0, 1, 3));
        Assert.Equal(5, Inventory.Count(s, 0, 1));

        // TakeAt removes one from slot 0 and returns it, leaving 4.
        Assert.Equal(1, Inventory.TakeAt(s, 0, 0));
        Assert.Equal(4, s.Party.Members[0].Pack[0].Count);
    }

    [Fact]
    public void AStayAtTheInnPaysTheLodgingAndPassesTheNight()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Locations.Add(new Location { Index = 0, Name = "Town" });
        s.CurrentLocation = 0;
        s.City.CitySize = 4;
        s.Party.Purse = Money.From(1, 0, 0);
        var stay = new CampStay(s, CampPlace.Inn);
        // The lodging price is read before the stay so the purse can be checked against it
        // afterwards.
        int price = stay.LodgingPrice;

        Assert.Equal(StayEnd.None, stay.SpendDay());

        Assert.Equal(Money.From(1, 0, 0).TotalPfennigs - price, s.Party.Purse.TotalPfennigs);
        // The clock started at hour 12, and the spent day ends at hour 5.
        Assert.Equal((short)5, s.Date.Hour);
        Assert.Equal(1, stay.Days);
    }

    [Fact]
    public void ATeacherHereIsListedAfterOneElsewhereAndTrainingTakesItsSkill()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Locations.Add(new Location { Index = 0, Name = "Town" });
        s.CurrentLocation = 0;
        // Bows is taught at location 1 and Stealth at location 0; only the one at the current
        // location is listed.
        s.Events.Create(Owners.Any, 1, 60, 40, (int)Skill.Bows, 5, 0, 100);
        s.Events.Create(Owners.Any, 0, 60, 40, (int)Skill.Stealth, 5, 0, 100);
        var stay = new CampStay(s, CampPlace.Inn);

        Assert.Equal([(int)Skill.Stealth], stay.TeacherList());
        stay.Train(0, []);
        Assert.Equal((int)Skill.Stealth, stay.Gain[0]);
    }

    [Fact]
    public void CallingOffABrewGivesItsIngredientsBack()
    {
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1), CoreWorld.Item(2));
        // With this fix on, CallOff looks at every event, so it finds the brew; CoreRuleTests
        // covers the unfixed case.
        s.Behaviour = new OriginalBehaviour { FixCallOffScansEveryEvent = true };
        var formula = new Formula(3, "Brew", "B", "", 1, 0, [new Ingredient(2, 1), new Ingredient(1, 2), default]);
        s.Events.Create(0, -1, 2, 29, 3, 0, 0, 100, 0, 0);
        Assert.Equal(2, Brewing.BatchesBrewing(s, 0));

        Brewing.CallOff(s, [formula], 0);

        Assert.Equal(0, Brewing.BatchesBrewing(s, 0));
        // The ingredients read as two of item 1 and one of item 2 per batch, so two batches give
        // back 4 and 2.
        Assert.Equal(4, Inventory.Count(s, 0, 1));
        Assert.Equal(2, Inventory.Count(s, 0, 2));
    }

    [Fact]
    public void AHeardPrayerToASaintOutsideTheListRenewsTheTravelBlessing()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        var prayer = new SaintPrayer(s, 0, 200, PrayerMode.Normal);

        Assert.True(prayer.Pray(0, NoSaintEffects.Instance));

        // The prayer is heard, which starts event 75, yet the outcome still reports Failed.
        Assert.True(s.Events.Started(75));
        Assert.Equal(PrayerOutcome.Failed, prayer.Outcome(true));
    }

    [Fact]
    public void ACitysPoliticsRunADailyRoundWhenTheirEventExpires()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Locations.Add(new Location { Index = 0, Name = "Town" });
        s.CurrentLocation = 0;
        // Hour 4 on day 10.
        s.Date = new GameDate(4, 10, 0, 1400);
        CityPolitics.SetUpCity(s, 0);
        Assert.True(s.Events.QuestAt(Quests.Politics, 0));

        TimePassage.Advance(s, 2);

        // The round event found two hours later ends exactly 24 hours after the new time.
        int round = s.Events.Find(28, 12, 0, -1, Quests.Politics, -1);
        Assert.Equal(s.Date.AddHours(24), s.Events[round]!.End);
    }

    [Fact]
    public void WhenTheShutAtAQuestsTargetRunsOutTheQuestIsOverAtTheGiversPlace()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Locations.AddRange([new Location { Index = 0 }, new Location { Index = 1 }]);
        s.CurrentLocation = 0;
        Quests.StartQuest3(s, 10, 1, 0, 5, 2, 0, 1);
        // The council hall's Shut (kind 58) at the target, with the cards' expiry handler 4.
        s.Events.Create(-2, 1, 90, 58, 0, 99, 4, 2);

        // After three hours the Shut at location 1 has run out, and its handler closes the quest
        // at location 0.
        TimePassage.Advance(s, 3);

        Assert.True(s.Events.ResolvedQuestAt(3, 10, 0));
        // Location 0 ends up with reputation 5.
        Assert.Equal(5, s.Locations[0].Reputation);
    }

    [Fact]
    public void AnExpiredBoostIsTakenBack()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        // Intelligence 20 is raised by 5 for 24 hours; 30 hours later it is back to 20 and no
        // event remains.
        MemberRules.RaiseAttributeTemporarily(s, 0, (int)Attribute.Intelligence, 5, 24);
        Assert.Equal(25, s.Party.Members[0][Attribute.Intelligence]);

        TimePassage.Advance(s, 30);

        Assert.Equal(20, s.Party.Members[0][Attribute.Intelligence]);
        Assert.Empty(s.Events.All());
    }
}
