namespace Jalleren.Core.Battles;

/// <summary>
/// The five exit bytes of a room, one per battle outcome.
/// </summary>
public readonly record struct LevelExitCards(
    int Won, int Unknown, int Fled, int Lost, int LeftBeforeFight);
