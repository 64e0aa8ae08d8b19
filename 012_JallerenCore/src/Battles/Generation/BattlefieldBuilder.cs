/*
 * Rebuilds a battlefield's levels and forces from a battlefield number, a seed and up to three
 * enemy groups. Build draws one raw value from the random source seeded by the location, then
 * reseeds it from the seed for everything else. It picks a generator by number range, and that
 * generator fills a shared GenerationState. The forces are then adjusted using the returned level
 * and the early roll, and the saved levels, terrain and flags are packaged into the result.
 */
using Jalleren.Core.Items;

using static Jalleren.Core.Battles.Generation.BattlefieldGenerator;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// Orchestrates one battlefield re-roll: the location-seeded roll and the
/// seed shuffle, generator dispatch, enemy-kind fix-ups and the group
/// cross-check.
/// </summary>
/// <remarks>
/// Pass the first three incoming groups; the orchestration ignores the
/// rest.
/// </remarks>
public static class BattlefieldBuilder
{
    public static GeneratedBattlefield Build(
        BattlefieldContext context,
        int battlefield,
        int seed,
        IReadOnlyList<(int Type, int Quality, int Count)> groups)
    {
        var random = context.Random;

        // Drawing before the reseed makes roll depend on the location alone; it is held until
        // FixKinds at the end.
        random.Seed((ushort)context.Location);
        int roll = random.NextRaw();

        random.Seed((ushort)seed);
        // Forces and state share this one random source, so every later draw comes from the
        // seed-driven sequence.
        var forces = new BattlefieldForces(context.Enemies, context.Items, context.Tables, random)
        {
            Behaviour = context.Behaviour,
        };
        var state = new GenerationState(context, forces);

        var specs = Specs(groups);

        int level;
        // Start stays 0 unless the City, Castle or TemplarFortress generator sets it through its
        // out parameter.
        int start = 0;
        switch (Generator(battlefield))
        {
            case BattlefieldGenerator.City:
                level = CityBattlefield.Build(state, battlefield, out start, specs);
                break;

            case BattlefieldGenerator.Wilderness:
                level = WildBattlefield.Build(state, battlefield, specs);
                start = 0;
                break;

            case BattlefieldGenerator.Castle:
                level = CastleBattlefield.Build(state, battlefield, out start, specs);
                break;

            case BattlefieldGenerator.Mine:
                level = MineBattlefield.Build(state, battlefield, specs);
                start = 0;
                break;

            case BattlefieldGenerator.TemplarFortress:
                level = FortressBattlefield.BuildFortress(state, battlefield, out start, specs);
                break;

            case BattlefieldGenerator.Tombs:
                level = FortressBattlefield.BuildTombs(state, battlefield, specs);
                start = 0;
                break;

            case BattlefieldGenerator.DragonCave:
                level = DragonCaveBattlefield.Build(state, battlefield, specs);
                start = 0;
                break;

            // A Baphomet number with no citadel files skips this case and falls to the empty
            // builder.
            case BattlefieldGenerator.Baphomet when context.Citadel is not null:
                level = CitadelBattlefield.Build(state, battlefield, specs);
                start = 0;
                break;

            default:
                level = EmptyBattlefield.Build(state, battlefield, specs);
                start = 0;
                break;
        }

        // Both fix-ups use the level the generator returned; FixKinds also takes the
        // location-seeded roll.
        forces.FixKinds(level, roll);
        forces.FixGroups(level);

        return new GeneratedBattlefield
        {
            Levels = [.. state.SavedLevels.Values],
            Terrain = state.Terrain,
            Forces = forces,
            StartLevel = start,
            Persistent = state.Persistent,
            Timed = state.Timed,
        };
    }

    private static (int Type, int Quality, int Count)[] Specs(
        IReadOnlyList<(int Type, int Quality, int Count)> groups)
    {
        // Always yields exactly three slots: one group gives [g0, (-1,0,0), (-1,0,0)], with type
        // -1 marking an empty slot, and five groups keep only the first three.
        return [.. Enumerable.Range(0, 3).Select(i =>
            i < groups.Count ? groups[i] : (-1, 0, 0))];
    }

    /// <summary>
    /// The generator that builds a battlefield number; every number with no
    /// builder is <see cref="Empty"/>.
    /// </summary>
    public static BattlefieldGenerator Generator(int battlefield)
    {
        // Numbers outside every range fall to Empty: for example 9 sits between the Castle and
        // Mine ranges, and 138 or any negative number is past them all.
        return battlefield switch
        {
            >= 0 and <= 8 or 39 or 40 or >= 122 and <= 126 => BattlefieldGenerator.Castle,
            >= 10 and <= 16 or >= 102 and <= 105 or 108 or 109 or >= 127 and <= 137 => BattlefieldGenerator.Mine,
            >= 17 and <= 38 or >= 41 and <= 45 or 86 or 106 or 107 => BattlefieldGenerator.City,
            >= 46 and <= 85 or >= 97 and <= 99 or >= 111 and <= 121 => BattlefieldGenerator.Wilderness,
            >= 87 and <= 93 or 110 => BattlefieldGenerator.Baphomet,
            94 => BattlefieldGenerator.TemplarFortress,
            95 => BattlefieldGenerator.Tombs,
            96 or 100 or 101 => BattlefieldGenerator.DragonCave,
            _ => BattlefieldGenerator.Empty,
        };
    }
}
