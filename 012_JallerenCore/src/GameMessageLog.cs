namespace Jalleren.Core;

/// <summary>
/// The messages of a state that no screen shows yet: each one is kept, in order, so nothing the
/// rules say is lost before the screens take over.
/// </summary>
public sealed class GameMessageLog : IGameMessages
{
    /// <summary>The messages told so far.</summary>
    public List<string> Lines { get; } = [];

    /// <summary>Keeps the message; the ticks only matter on a screen.</summary>
    public void Show(string text, int ticks) => Lines.Add(text);

    /// <summary>Keeps the report.</summary>
    public void Report(int member, string text, bool good) => Lines.Add(text);
}
