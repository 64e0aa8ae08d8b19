namespace Jalleren.Persistence;

/// The part of a save the game shows before you load it — where you are, on which day, and what you wrote
/// of it.
public sealed record SaveSummary(string FileName, string Place, string Comment, int Year, int Month, int Day, int Hour);
