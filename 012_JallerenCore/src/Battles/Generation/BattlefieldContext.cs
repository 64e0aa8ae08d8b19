using Jalleren.Core.Items;
using Jalleren.Core.Randomness;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// Everything that shapes a battlefield's re-roll — the ambient state the
/// original reads from globals and the command line.
/// </summary>
public sealed class BattlefieldContext
{
    public required EnemyCatalogue Enemies { get; init; }

    public required IReadOnlyList<ItemDefinition> Items { get; init; }

    public required CombatTables Tables { get; init; }

    public required IBattlefieldMaps Maps { get; init; }

    public ICitadelFiles? Citadel { get; init; }

    /// <summary>
    /// Build seeds the dice with this value cast to ushort, so the default -1 seeds with 65535.
    /// </summary>
    public int Location { get; init; } = -1;

    public required IRandomSource Random { get; init; }

    /// <summary>
    /// The overworld terrain kind.
    /// </summary>
    public int WorldTerrain { get; init; }

    public int Month { get; init; }

    public int CourtProgress { get; init; }

    public int AbleMembers { get; init; } = 4;

    /// <summary>
    /// A function, so the lore level is read each time it is needed rather than fixed when the
    /// context is built.
    /// </summary>
    public Func<int> LoreLevel { get; init; } = () => 1;

    public int ForceMap { get; init; } = -1;

    public int ForceSide { get; init; } = -1;

    public bool MineDebugSwitch { get; init; }

    /// <summary>
    /// Both default to fresh instances; pass the same ones on every call to carry state from battle
    /// to battle.
    /// </summary>
    public BattlefieldMemory Memory { get; init; } = new();

    public GenerationProcessMemory Process { get; init; } = new();

    public OriginalBehaviour Behaviour { get; init; } = OriginalBehaviour.Faithful;
}
