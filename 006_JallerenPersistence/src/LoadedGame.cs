using Jalleren.Core;

namespace Jalleren.Persistence;

/// <summary>
/// A saved game as loaded: the state to play on, what its companion file said of its mods, the
/// music and sound switches the file holds, and the party slots that name a character record the
/// file does not hold.
/// </summary>
public sealed record LoadedGame(GameState State, ModdedLoad Mods, bool Music, bool SoundEffects,
    IReadOnlyCollection<int> SlotsWithoutRecord);
