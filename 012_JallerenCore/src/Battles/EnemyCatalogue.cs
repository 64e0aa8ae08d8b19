using System.Collections.Generic;

namespace Jalleren.Core.Battles;

/// <summary>Enemy templates and enemy types.</summary>
public record EnemyCatalogue(
    IReadOnlyList<EnemyTemplate> Templates,
    IReadOnlyList<EnemyType> Types);
