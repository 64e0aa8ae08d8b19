namespace Jalleren.Presentation.Commands;

/// <summary>Player intent resolved in the card table's own coordinates, which differ from tile coordinates.</summary>
public abstract partial record CardIntent : PlayerCommand;

/// <summary>
/// X and Y are card-table coordinates and cannot be used as a ClickAt tile pair.
/// </summary>
public sealed record PressAt(int X, int Y) : CardIntent;
public sealed record Confirm : CardIntent;
public sealed record MoveHighlight(int Step) : CardIntent;
public sealed record ChooseByNumber(int Index) : CardIntent;
