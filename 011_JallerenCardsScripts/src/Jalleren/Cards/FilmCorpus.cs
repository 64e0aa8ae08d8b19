namespace Jalleren.Cards;

/// <summary>
/// One step of a film: the sound tune, the picture part, then the caption.
/// </summary>
public sealed record FilmStep(int Tune, string? Animation = null, string? Speech = null);

/// <summary>
/// The films the card game plays, as sequences of steps.
/// </summary>
public static class Films
{
    /// <summary>The ending film.</summary>
    public static readonly IReadOnlyList<FilmStep> Ending =
    [
        new(45, null, "enddark1.dgt"),
        new(54, "fin0a", null), new(55, "fin1a", null), new(56, "fin2a", null),
        new(57, "fin3a", "enddark2.dgt"), new(58, "fin4a", null), new(59, "fin5a", null),
    ];
}
