namespace Jalleren.Presentation;

/// <summary>
/// The option the player picks on the start menu.
/// </summary>
public enum StartChoice
{
    /// <summary>The shipped starter party.</summary>
    Quickstart,
    /// <summary>Roll new characters.</summary>
    CreateCharacters,
    /// <summary>Continue a saved game.</summary>
    LoadGame,
    /// <summary>Leave the program.</summary>
    Quit,
}
