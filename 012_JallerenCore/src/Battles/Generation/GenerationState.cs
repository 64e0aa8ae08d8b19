namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// Mutable run state shared by the flow: the assembled level dictionary,
/// the persistence/timed flags and the terrain-texture buffer.
/// </summary>
public sealed class GenerationState
{
    public GenerationState(BattlefieldContext context, BattlefieldForces forces)
    {
        Context = context;
        Forces = forces;
    }

    public BattlefieldContext Context { get; }

    public BattlefieldForces Forces { get; }

    public bool Persistent { get; set; }

    public bool Timed { get; set; }

    public TerrainDescription Terrain { get; } = new();

    public SortedDictionary<int, BattlefieldLevel> SavedLevels { get; } = new();

    /// <summary>
    /// One die of <paramref name="sides"/> sides, so a draw is 1..N.
    /// </summary>
    public int Roll(int sides) => Forces.RollDice(1, sides);

    /// <summary>
    /// Stores a clone of the level; a later save of the same level number
    /// replaces the slot.
    /// </summary>
    public void Save(BattlefieldLevel level) => SavedLevels[level.LevelNumber] = level.Clone();

    /// <remarks>
    /// The first battle at a new location also clears the cross-battle
    /// cleared-floor count.
    /// </remarks>
    public void MarkPersistent()
    {
        Persistent = true;
        var memory = Context.Memory;
        // A repeat battle at the same location keeps its cleared count; only a change of location
        // resets it.
        if (memory.LastLocation != Context.Location)
        {
            memory.ClearedLevels = 0;
            memory.LastLocation = Context.Location;
        }
    }

    /// <summary>
    /// The mission's branch quadrants for a step from (x0, y0) to (x1, y1),
    /// screen coordinates (y grows downward).
    /// </summary>
    public static int DirectionBetween(int x0, int y0, int x1, int y1)
    {
        int d1 = x1 - x0;
        int d2 = y1 - y0;
        // Step mostly upward: (0,0) to (0,-3) gives 0; (3,0) gives 2 and (-3,0) gives 6 below.
        if (d2 < d1 && -d2 > d1)
        {
            return 0;
        }

        if (d1 > d2 && -d2 < d1)
        {
            return 2;
        }

        if (d1 < d2 && -d2 < d1)
        {
            return 4;
        }

        if (d1 < d2 && d1 < -d2)
        {
            return 6;
        }

        // Exact diagonals and a zero step fall through: (2,2), (-2,2) and (0,0) give 4; (2,-2) and
        // (-2,-2) give 0.
        return d2 >= 0 ? 4 : 0;
    }
}
