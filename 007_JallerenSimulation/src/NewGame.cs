using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Jalleren.Core.Time;
using Jalleren.Core.World;
using Jalleren.Content;

namespace Jalleren.Simulation;

/// <summary>
/// Starting a game. A Quick Start places the party in a city drawn from the seed and continues at
/// <see cref="FirstCard"/>; <see cref="StartUp"/> builds a state in the drawn city from the game data.
/// </summary>
public static class NewGame
{
    /// <summary>The card the dispatcher enters first.</summary>
    public const int FirstCard = 41;

    /// <summary>The number of cities a game is placed among.</summary>
    public const int StartingCities = 90;

    /// <summary>
    /// A Quick Start from the random value the player's settings chose: the city is drawn from a
    /// <see cref="MscRandom"/> seeded with it, and the default party is built from its low two bytes.
    /// <para>
    /// <paramref name="partySeed"/> overrides the value the party is built from without reseeding the
    /// city draw.
    /// </para>
    /// </summary>
    public static GameState Quickstart(WorldData world, uint seed, Func<uint>? clockSeed = null, int? partySeed = null)
    {
        MscRandom random = new(seed);
        // The city is always the seeded generator's first draw, so a seed gives the same city
        // here, in StartUp and in NewParty.Create.
        int city = random.Below(StartingCities);

        // The game goes on with the same generator, already advanced past the city draw. A
        // partySeed changes only the party.
        return Start(world, random, city, DefaultParty.Create(partySeed ?? PartySeed(seed)), clockSeed);
    }

    /// <summary>
    /// A game from the same random value without a Quick Start: the drawn city, loaded from the game data.
    /// </summary>
    public static GameState StartUp(IGameData world, uint seed)
    {
        MscRandom random = new(seed);
        int city = random.Below(StartingCities);

        // Sets no party, locations or current card; only the data, the location and the loaded
        // city.
        return new GameState(random) { Data = world, CurrentLocation = city, City = world.LoadCity(city) };
    }

    /// <summary>The word the party is built from: the random value's low two bytes.</summary>
    public static int PartySeed(uint seed) => (int)(seed & 0xFFFF);

    /// <summary>The date the start-up route begins at.</summary>
    public static readonly GameDate StartUpDate = new(9, 26, 8, 1400);

    internal static GameState Start(WorldData world, IRandomSource random, int city, Party party, Func<uint>? clockSeed)
    {
        GameState state = new(random) { ClockSeed = clockSeed, Date = StartUpDate };
        state.Locations.AddRange(world.CreateLocations());
        state.CurrentLocation = city;
        state.Party = party;
        // The roster is reset from this party, so it matches the party the state starts with.
        state.Roster.Reset(party);
        state.CurrentCard = FirstCard;

        return state;
    }
}
