namespace Jalleren.Presentation.Commands;

/// <summary>One unit of player intent awaiting a turn. Tile coordinates, not pixels: the caller already knows where it clicked.</summary>
public abstract record PlayerCommand;

/// <summary>
/// A key code as given by the caller; no meaning is attached to it in this record.
/// </summary>
public sealed record PressKey(int Key) : PlayerCommand;

/// <summary>
/// ClickAt and PointAt carry the same tile pair, so only the record type tells them apart.
/// </summary>
public sealed record ClickAt(int X, int Y) : PlayerCommand;

public sealed record PointAt(int X, int Y) : PlayerCommand;

public sealed record ChooseLine(int Line) : PlayerCommand;
