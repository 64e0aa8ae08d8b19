using System.Reflection;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Jalleren.Cards;
using Jalleren.Simulation;
using Jalleren.Tests.Cards;

namespace Jalleren.Tests.Simulation;

/// <summary>The game jobs: a quickstart, a created party's start, and cards run through the dispatcher.</summary>
public class GameTests
{
    [Fact]
    public void AQuickstartPlacesTheDefaultPartyInTheSeedsCityAtTheFirstCard()
    {
        using var files = new SimulationFiles();
        var state = NewGame.Quickstart(files.World(), 1234, partySeed: 77);
        Assert.Equal(new MscRandom(1234).Below(NewGame.StartingCities), state.CurrentLocation);
        Assert.Equal((41, 90, 77), (state.CurrentCard, state.Locations.Count, state.Party.Seed));
        Assert.Equal(state.Party.Members, state.Roster.Characters);
    }

    [Fact]
    public void ACreatedPartyStartsInTheQuickstartsCity()
    {
        using var files = new SimulationFiles();
        var world = files.World();
        var state = NewParty.Create(world, 1234, DefaultParty.Create(5), new MscRandom(9));
        Assert.Equal(NewGame.Quickstart(world, 1234).CurrentLocation, state.CurrentLocation);
    }

    [Fact]
    public void TheFirstCardRunsFromTheRegistryAndTheStateMovesOnToTheCardItNames()
    {
        using var files = new SimulationFiles();
        var world = files.World();
        var state = NewGame.Quickstart(world, 1234);
        // The third line of the inn's menu leads to card 6.
        var screen = new CardJobTests.Screen([2]);
        var context = new CardContext(state, world, screen);
        Assert.Equal(6, new CardDispatcher(Array.Empty<Assembly>()).RunCard(context));
        Assert.Equal((6, 41), (state.CurrentCard, state.PreviousCard));
        // The inn's picture and the copy-protection event (its purse and date: CardScriptTests, through the game).
        Assert.Contains("Show " + PictureNames.Of(340), screen.Log);
        Assert.True(context.Events.Exists(99));
    }

    [Theory]
    // A number with no card goes back to the card before; a battle code leaves the state where it is.
    [InlineData(30000, 41, 30000)]
    [InlineData(45, 45, 41)]
    public void ACardThatIsNotThereOrEndsInABattleDoesNotMoveTheGameOn(int card, int current, int previous)
    {
        using var files = new SimulationFiles();
        var world = files.World();
        var state = NewGame.Quickstart(world, 1234);
        (state.PreviousCard, state.CurrentCard) = (41, card);
        new CardDispatcher(Array.Empty<Assembly>()).RunCard(new CardContext(state, world, new SimulationFiles.Screen(2)));
        Assert.Equal((current, previous), (state.CurrentCard, state.PreviousCard));
    }
}
