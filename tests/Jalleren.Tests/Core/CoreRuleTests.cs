/*
 * Tests the branches and error paths beneath the jobs. It covers rewards by difficulty, both
 * behaviours of event adding and brew call-off, a full event table, an unpaid inn stay, a
 * hireling's end, inn caches and their line limit, overnight strength and re-reading a city after
 * a battle. Each test builds its state with CoreWorld.State; most use FixedRandom(false), while
 * the strength test uses MscRandom for a seeded draw.
 */
using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;
using Jalleren.Core.Items;
using Jalleren.Core.Randomness;
using Jalleren.Core.Rules;
using Jalleren.Core.World;
using Attribute = Jalleren.Core.Characters.Attribute;

namespace Jalleren.Tests.Core;

/// <summary>The branches and error paths the jobs rest on.</summary>
public sealed class CoreRuleTests
{
    [Theory]
    [InlineData(Difficulty.Basic, 16)]
    [InlineData(Difficulty.Standard, 25)]
    [InlineData(Difficulty.Expert, 37)]
    public void TheRewardFollowsTheDifficulty(Difficulty difficulty, int fame)
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Difficulty = difficulty;
        Assert.Equal(fame, Practice.GiveReward(s, 3));
    }

    [Theory]
    [InlineData(false, 10)]
    [InlineData(true, 5)]
    public void ANewEventAddedToStartsAtTheValueOnlyWhenMended(bool mended, int value)
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Behaviour = new OriginalBehaviour { FixNewEventAddDoubles = mended };
        // Adds 5 to a new event: without the fix the value doubles to 10, and with it the value
        // stays 5.
        int slot = s.Events.Update(-2, 0, 28, 3, 5, 2, EventUpdate.Add);
        Assert.Equal(value, s.Events[slot]!.Value);
    }

    [Fact]
    public void AFullEventTableRefusesTheNextEventAndSaysSo()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        // Fills every one of Capacity slots; the next create returns -1 and logs a single message.
        for (int i = 0; i < EventLog.Capacity; i++) s.Events.CreateHere(50, 10);

        Assert.Equal(-1, s.Events.CreateHere(50, 10));
        Assert.Equal(["EVENT Failure"], ((GameMessageLog)s.Messages).Lines);
    }

    [Fact]
    public void AsOriginallyWrittenCallingOffSkipsTheBrewsInTheFirstSlots()
    {
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1));
        // One batch sits in the first event slot; the original call-off skips it, so the batch
        // stays and no ingredient comes back.
        s.Events.Create(0, -1, 1, 29, 3, 0, 0, 100, 0, 0);

        Brewing.CallOff(s, [new Formula(3, "Brew", "B", "", 1, 0, [new Ingredient(1, 1)])], 0);

        Assert.Equal(1, Brewing.BatchesBrewing(s, 0));
        Assert.Equal(0, Inventory.Count(s, 0, 1));
    }

    [Fact]
    public void AStayTheInnCannotBePaidForPassesNoTime()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Locations.Add(new Location { Index = 0 });
        s.CurrentLocation = 0;
        var before = s.Date;

        // The purse was never filled, so the stay is refused before any time passes.
        new CampStay(s, CampPlace.Inn).SpendDay();

        Assert.Equal(before, s.Date);
        Assert.Equal(["Not Enough Money"], ((GameMessageLog)s.Messages).Lines);
    }

    [Fact]
    public void AnEndedHirelingTermTellsThatTheMemberLeft()
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.Events.Create(-2, -1, 0, 67, 1, 3, (int)ExpiryHandler.HirelingTerm, 10, 1, 0);

        // After 12 hours the kind 67 event is gone, and an event of kind 71 with value 1 is
        // present.
        TimePassage.Advance(s, 12);

        Assert.Equal(0, s.Events.Count(67));
        Assert.True(s.Events.HasType(71, 1));
    }

    [Fact]
    public void CachesLeftAtInnsComeBackAndMoveUpWhenOneEmpties()
    {
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1), CoreWorld.Item(2));
        var inn = new Location { Index = 0 };
        var other = new Location { Index = 1 };
        s.Locations.AddRange([inn, other]);
        var stores = s.ItemStores;
        // Item 1 goes into the inn's cache first, which leaves item 2 in pack slot 0 for the put
        // at the other location.
        Inventory.Add(s, 0, 1);
        Inventory.Add(s, 0, 2);

        var table = stores.Open(inn.CacheHandle, s.StoreTable);
        Assert.True(Storing.CanPut(s, inn, table, 0, 0));
        Storing.Put(s, table, 0, 0);
        stores.Close(inn, table, s.Behaviour, s.Locations);
        table = stores.Open(other.CacheHandle, s.StoreTable);
        Storing.Put(s, table, 0, 0);
        stores.Close(other, table, s.Behaviour, s.Locations);

        table = stores.Open(inn.CacheHandle, s.StoreTable);
        Storing.Get(s, table, 0, 0);
        stores.Close(inn, table, s.Behaviour, s.Locations);

        // Emptying the inn's cache frees handle 0, so the inn's handle becomes -1 and the other
        // location's moves up to 0.
        Assert.Equal(-1, inn.CacheHandle);
        Assert.Equal(0, other.CacheHandle);
        Assert.Equal([new StoredItem(2, 25, 1)], stores.Open(other.CacheHandle, s.StoreTable));
        Assert.Equal(1, Inventory.Count(s, 0, 1));
    }

    [Fact]
    public void AFullCacheTakesNoNewLine()
    {
        var s = CoreWorld.State(new FixedRandom(false), 1, CoreWorld.Item(0), CoreWorld.Item(1));
        Inventory.Add(s, 0, 1);
        var table = new StoreTable();
        // Codes counting up from 2 fill the table to 255 lines, none of them item 1; once a line
        // for item 1 exists, the put can join it.
        for (int code = 2; table.Count < byte.MaxValue; code++) Storing.AddOne(table, code, 25);

        Assert.False(Storing.CanPut(s, new Location(), table, 0, 0));
        Storing.AddOne(table, 1, 25);
        Assert.True(Storing.CanPut(s, new Location(), table, 0, 0));
    }

    [Theory]
    [InlineData(90, 11)]
    [InlineData(0, 10)]
    public void OvernightStrengthIsGatedByThePartysBestWeaponSkill(int weaponSkill, int strength)
    {
        // Seed 1 draws 84 out of 150 for the gate.
        var s = CoreWorld.State(new MscRandom());
        var member = s.Party.Members[0];
        // With the draw of 84, a skill of 90 raises strength to 11, while 0 leaves it at 10.
        member.Skills[(int)Skill.Bows] = weaponSkill;
        member.Skills[(int)Skill.Healing] = 99;
        member[Attribute.Strength] = 10;

        TimePassage.Advance(s, 12);

        Assert.Equal(strength, member[Attribute.Strength]);
    }

    [Theory]
    [InlineData(1, 4)]
    [InlineData(-1, 9)]
    [InlineData(2, 9)]
    public void AfterABattleTheCityIsReadAgainFromItsPlaceInTheFile(int city, int size)
    {
        var s = CoreWorld.State(new FixedRandom(false));
        s.CurrentLocation = city;
        s.City.CitySize = 9;

        // CoreWorld's city file holds two records whose size byte is city + 3. City 1 reads 4,
        // while -1 and 2 fall outside the file and the size stays 9.
        CityFile.ReloadAfterBattle(s);

        Assert.Equal(size, s.City.CitySize);
    }
}
