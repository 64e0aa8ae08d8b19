namespace Jalleren.Cards;

/// <summary>
/// One battle: the battlefield, the encounter seed, the enemy groups
/// (type, humans, count), the mode and further flags.
/// </summary>
public sealed record BattleRequest(
    int Battlefield,
    int Seed,
    IReadOnlyList<(int Type, int Humans, int Count)> Groups,
    int Mode = 0,
    bool Persistent = false,
    int CombatFlags = 0,
    bool Resume = false);
