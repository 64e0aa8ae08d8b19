namespace Jalleren.Core.Rules;

/// <summary>What a saint does when a prayer to them succeeds.</summary>
public interface ISaintEffects
{
    /// <summary>Grants the saint's help to a member, at the favor staked.</summary>
    void Help(GameState state, int who, int saint, int favor);
}
