using System;
using System.Collections.Generic;
using Jalleren.Core;

namespace Jalleren.Persistence;

/// <summary>
/// Mod information a save pass uses; the defaults describe an unmodded game.
/// </summary>
public sealed class SaveMods
{
    /// <summary>The active mods, in order.</summary>
    public IReadOnlyList<ModMark> Active { get; init; } = [];

    /// <summary>The saved card number for a card, or null when it has none.</summary>
    public Func<int, int?> SavedCardOf { get; init; } = _ => null;

    /// <summary>Whether a card number exists; by default only numbers up to 365.</summary>
    public Func<int, bool> HasCard { get; init; } = number => number <= 365;
}

/// <summary>
/// The mods a loaded save needs but lacks, and any problem found; None when there is
/// nothing to report.
/// </summary>
public sealed record ModdedLoad(IReadOnlyList<ModMark> MissingMods, string? Problem)
{
    /// <summary>
    /// One shared instance: an empty mod list and no problem.
    /// </summary>
    public static readonly ModdedLoad None = new([], null);
}
