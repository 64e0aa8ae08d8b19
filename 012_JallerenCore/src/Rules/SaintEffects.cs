namespace Jalleren.Core.Rules;

/// <summary>
/// The game-state implementation of the interpreter's help seam (<see cref="ISaintEffects"/>), which grants
/// a saint's help through <see cref="SaintBook.Help"/>.
/// </summary>
public sealed class SaintEffects : ISaintEffects {
    /// <summary>
    /// One shared instance; the class holds no state of its own.
    /// </summary>
    public static readonly SaintEffects Instance = new();

    public void Help(GameState state, int who, int saint, int favor) => SaintBook.Help(state, who, saint);
}
