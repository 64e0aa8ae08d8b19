namespace Jalleren.Core.Battles;

/// <summary>The effect clouds the attack rolls read: a missile line through one and an attacker inside one both lose.</summary>
public interface IEffectClouds
{
    /// <summary>Whether the line from <paramref name="attacker"/> to <paramref name="target"/> crosses a cloud.</summary>
    bool LineCrossesCloud(int attacker, int target);

    /// <summary>Whether <paramref name="combatant"/> stands inside a cloud.</summary>
    bool InsideACloud(int combatant);
}
