namespace Jalleren.Presentation.Commands;

/// <summary>
/// Input that arrived while no turn was waiting. Without this a key pressed during enemy movement, or while the log is still
/// printing, would vanish and the player would find themselves answering a question they already answered a second ago.
/// </summary>
public sealed class CommandQueue
{
    private readonly LinkedList<PlayerCommand> _waiting = new();

    /// <summary>How many commands are ready to be tried or dropped without going to the terminal first.</summary>
    public int Count => _waiting.Count;

    /// <summary>
    /// A single command joins the tail, behind everything already waiting.
    /// </summary>
    public void Enqueue(PlayerCommand command) => _waiting.AddLast(command);

    /// <summary>
    /// Enters a batch of commands in the order given. The strip of answers to the question just printed arrives this way, so
    /// anything already queued keeps its place instead of jumping past them.
    /// </summary>
    public void Enqueue(IEnumerable<PlayerCommand> commands)
    {
        foreach (PlayerCommand command in commands)
            _waiting.AddLast(command);
    }

    /// <summary>Puts a command back at the head, so it is the next one taken.</summary>
    internal void PutFirst(PlayerCommand command) => _waiting.AddFirst(command);

    /// <summary>
    /// Takes the oldest command, or whatever PutFirst last returned to the head. On an empty queue
    /// the result is false and command is null, so check the result before using command.
    /// </summary>
    public bool TryTake(out PlayerCommand command)
    {
        LinkedListNode<PlayerCommand>? first = _waiting.First;
        if (first == null)
        {
            command = null!;
            return false;
        }
        _waiting.RemoveFirst();
        command = first.Value;
        return true;
    }

    /// <summary>Empties the queue.</summary>
    public void Clear() => _waiting.Clear();
}
