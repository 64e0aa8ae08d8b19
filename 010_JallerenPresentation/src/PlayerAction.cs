using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core.Characters;
using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// The player's last action: a pressed key or a pulled mouse button, with the cursor's cell.
/// </summary>
public readonly record struct PlayerAction(int Key, int X, int Y, MouseButtons Click)
{
    /// <summary>Whether a key word was read.</summary>
    public bool IsKey => Key != 0;

    /// <summary>
    /// Tests one flag bit, so this stays true when other buttons are pulled at the same time.
    /// </summary>
    public bool IsLeftClick => (Click & MouseButtons.Left) != 0;

    public bool IsRightClick => (Click & MouseButtons.Right) != 0;
}
