namespace Jalleren.Core.Battles.Tactics;

/// <summary>The values of <see cref="BattleMap.LastParts"/>: what a collision test hit for each slot.</summary>
public static class HitPart
{
    /// <summary>Nothing was hit.</summary>
    public const int Nowhere = 0;
}
