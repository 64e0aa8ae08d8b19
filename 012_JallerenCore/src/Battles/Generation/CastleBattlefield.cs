namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// The castle plan-and-dispatch: plans the battlefield, then builds its
/// levels from the incoming groups.
/// </summary>
public static class CastleBattlefield
{
    public static int Build(
        GenerationState g,
        int battlefield,
        out int start,
        (int Type, int Quality, int Count)[] specs)
    {
        var generator = new CastleGenerator(g);
        // Plan runs before BuildLevels; its return value, not anything from BuildLevels, is what
        // Build returns to the fix-ups.
        int flag = generator.Plan(battlefield);

        var groups = specs.Select(s => new GroupSpec(s.Type, s.Quality, s.Count)).ToArray();
        start = generator.BuildLevels(battlefield, groups);
        return flag;
    }
}
