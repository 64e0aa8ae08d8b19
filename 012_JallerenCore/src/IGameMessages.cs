namespace Jalleren.Core;

/// <summary>
/// Where the rules send what the player is told: a timed message, or a report about a member.
/// The screens implement it; <see cref="GameMessageLog"/> stands until one is wired.
/// </summary>
public interface IGameMessages
{
    /// <summary>Shows a message for a number of 60ths of a second.</summary>
    void Show(string text, int ticks);

    /// <summary>Tells of a change to a member, good or bad.</summary>
    void Report(int member, string text, bool good);
}
