using Jalleren.Core;
using Jalleren.Core.Randomness;
using Jalleren.Core.World;
using Jalleren.Simulation.Overland;

namespace Jalleren.Tests.Simulation;

/// <summary>Steps across an 8 × 8 map of plains, with the sea east of column 3 on row 3 and a place at (2, 6).</summary>
public class TravelTests
{
    private static readonly byte[] Plains = [0xE0, 0x20];

    private static (GameState, OverlandTravel) Journey(int column, int row, Func<int, bool>? eventStarted = null)
    {
        var state = new GameState(new MscRandom(7)) { MapPosition = new MapPosition(column, row) };
        state.Locations.Add(new Location { Index = 100, Icon = 3, X = 2, Y = 6, ArrivalCard = 77, EncounterCard = 98 });
        var data = SimulationFiles.Map(8, Plains, Plains, Plains, [0x80, 0x81], Plains, Plains, Plains, Plains);
        var travel = new OverlandTravel(state, new WorldMap(data, state.Locations), eventStarted);
        travel.Begin();
        return (state, travel);
    }

    /// <summary>A step onto a cell: the device pixel whose cell it is.</summary>
    private static StepResult Step(OverlandTravel travel, int column, int row) => travel.Step(16 * column, 4 * row - 4);

    [Fact]
    public void StepsAcrossThePlainsPassTheHoursAndEndAtThePlaceSteppedOn()
    {
        var (state, travel) = Journey(0, 1);
        int hours = 0;
        travel.HourPassed = () => hours++;
        // Seven steps of 9 minutes on the plains pass one hour.
        Assert.All(Enumerable.Range(0, 7), c => Assert.Equal(StepOutcome.Walked, Step(travel, c, 1).Outcome));
        Assert.Equal(1, hours);
        Assert.Equal(new StepResult(StepOutcome.Arrived, 77), Step(travel, 2, 6));
        Assert.Equal(0, state.CurrentLocation);
    }

    [Theory]
    // The sea stops a party on land, unless it may cross water or already stands in it.
    [InlineData(false, 2, StepOutcome.Blocked)]
    [InlineData(true, 2, StepOutcome.Walked)]
    [InlineData(false, 3, StepOutcome.Walked)]
    public void TheSeaIsEnteredOnlyByAPartyThatMayCrossWaterOrIsAtSea(bool mayCrossWater, int fromRow, StepOutcome outcome)
    {
        var (_, travel) = Journey(5, fromRow, e => mayCrossWater && e == 75);
        Assert.Equal(outcome, Step(travel, 5, 3).Outcome);
    }
}
