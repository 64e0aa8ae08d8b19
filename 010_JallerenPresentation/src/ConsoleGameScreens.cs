using Jalleren.Cards;
using Jalleren.Content;
using Jalleren.Core.Characters;
using Jalleren.Core.Economy;
using Jalleren.Core.Events;


namespace Jalleren.Presentation;

/// <summary>
/// A screen that ended the session: the message printed to the player's console and the code the session exits with.
/// </summary>
public sealed class ProgramExitException(string printed, int code) : Exception(printed)
{
    /// <summary>The text printed to the player's console.</summary>
    public string Printed { get; } = printed;

    /// <summary>The code the session exits with.</summary>
    public int Code { get; } = code;

    /// <summary>The exit for a file that cannot be opened.</summary>
    public static ProgramExitException FileNotFound(string name) =>
        new($"{name}: No such file or directory\n", 99);

}

/// <summary>
/// A hard game over: the party has perished, so the game starts over. Distinct from <see cref="ProgramExitException"/>,
/// which is a screen ending the whole program.
/// </summary>
public sealed class GameOverException : Exception
{
    /// <summary>The party has perished; the game starts over.</summary>
    public GameOverException() : base("The party has perished.") { }

}

/// <summary>
/// The player quit the current game. Distinct from a screen ending the program and from a hard party death.
/// </summary>
public sealed class QuitGameException : Exception
{
    /// <summary>The player quit the game.</summary>
    public QuitGameException() : base("The player quit the game.") { }

}
