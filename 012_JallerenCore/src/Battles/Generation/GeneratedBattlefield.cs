using Jalleren.Core.Battles.Tactics;
using Jalleren.Core.Items;

namespace Jalleren.Core.Battles.Generation;

/// <summary>
/// A finished battlefield re-roll: the levels the next mission reads, the
/// terrain texture to display, and the forces that fight on it.
/// </summary>
public sealed class GeneratedBattlefield
{
    /// <summary>
    /// Built from the sorted saved-level dictionary, so ordered by level number, not by save order.
    /// </summary>
    public required IReadOnlyList<BattlefieldLevel> Levels { get; init; }

    public required TerrainDescription Terrain { get; init; }

    public required BattlefieldForces Forces { get; init; }

    public int StartLevel { get; init; }

    public IReadOnlyList<byte[]>? EnemyFiles { get; init; }

    public bool Persistent { get; init; }

    public bool Timed { get; init; }

    /// <summary>
    /// Each battlefield starts with its own empty store.
    /// </summary>
    public BattlefieldStore Store { get; } = new();
}
