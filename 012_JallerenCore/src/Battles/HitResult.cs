namespace Jalleren.Core.Battles;

/// <summary>
/// How a blow landed. <see cref="Attacks"/> counts everything below <see cref="Glancing"/> as a
/// miss, so the order matters.
/// </summary>
public enum HitResult
{
    None,
    Parried,
    Glancing,
    Hit,
    /// <summary>A clean miss, which keeps its miss sequence: the same value as <see cref="None"/>.</summary>
    Missed = None,
}
