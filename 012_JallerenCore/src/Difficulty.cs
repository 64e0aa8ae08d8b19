namespace Jalleren.Core;

/// <summary>
/// The game's difficulty, as the menu names it. The save header stores it as a byte (0 to 2),
/// and Alt-D steps through it in order.
/// </summary>
public enum Difficulty
{
    /// <summary>Chances shown as percentages, every item and saint offered; fame costs two thirds.</summary>
    Basic = 0,
    /// <summary>The usual game.</summary>
    Standard = 1,
    /// <summary>No odds shown; fame costs half as much again.</summary>
    Expert = 2,
}
