using Jalleren.Core;
using Jalleren.Core.Characters;
using Jalleren.Core.Randomness;
using Jalleren.Content;

namespace Jalleren.Simulation;

/// <summary>
/// A new game with a party that was chosen elsewhere.
/// </summary>
public static class NewParty
{
    /// <summary>
    /// Places <paramref name="party"/> in the city drawn from <paramref name="seed"/>. Without
    /// <paramref name="random"/> the game goes on with the generator that drew the city.
    /// </summary>
    public static GameState Create(WorldData world, uint seed, Party party, IRandomSource? random = null, Func<uint>? clockSeed = null)
    {
        MscRandom cityRandom = new(seed);
        // This is the same first draw as NewGame, so the same seed gives the same city.
        int city = cityRandom.Below(NewGame.StartingCities);

        // When a random source is passed, cityRandom is used only to choose the city.
        return NewGame.Start(world, random ?? cityRandom, city, party, clockSeed);
    }
}
