namespace Jalleren.Simulation.Mods;

using Jalleren.Cards;
using Jalleren.Content;

// A runtime card assembled by this mod.
public sealed record DataCardDefinition(
    int Number,
    string Name,
    bool Overrides,
    int? SavesAs,
    string Picture,
    IReadOnlyList<DataPage> Pages,
    MessageFile Texts,
    string? MusicPath = null);
