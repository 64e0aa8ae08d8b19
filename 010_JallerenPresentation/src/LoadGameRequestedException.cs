using Jalleren.Core;

namespace Jalleren.Presentation;

/// <summary>
/// Load Game was confirmed: carries the loaded game's state.
/// </summary>
public sealed class LoadGameRequestedException(GameState state)
    : Exception("A saved game was loaded.")
{
    /// <summary>
    /// As an exception, it unwinds any running loops up to whoever catches it.
    /// </summary>
    public GameState State { get; } = state;
}
