namespace Jalleren.Core.Battles.Tactics;

/// <summary>
/// One abandoned recoverable item: what a fallen body left behind to be
/// looted.
/// </summary>
public sealed record Recoverable(int Item, int Kind, int Quality, int Count, int Pad);
