namespace Jalleren.Core.Battles;

/// <summary>The clouds of a battle that has none: no line crosses one and nobody is inside one.</summary>
public sealed class NoEffectClouds : IEffectClouds
{
    /// <summary>
    /// One shared instance is enough, since it keeps no state.
    /// </summary>
    public static readonly NoEffectClouds Instance = new NoEffectClouds();

    /// <summary>
    /// Missile chances keep their full factor of 10.
    /// </summary>
    public bool LineCrossesCloud(int attacker, int target) => false;

    public bool InsideACloud(int combatant) => false;
}
