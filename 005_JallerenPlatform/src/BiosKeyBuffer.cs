namespace Jalleren.Platform;

/// <summary>
/// The BIOS type-ahead buffer the keyboard interrupt fills and the game reads: a ring of
/// sixteen words that holds at most fifteen keys, since a full ring would look empty. A press
/// into a full buffer is lost, as the BIOS drops it with a beep.
/// </summary>
public sealed class BiosKeyBuffer
{
    private const int Slots = 16;

    private readonly int[] _ring = new int[Slots];
    private int _head;
    private int _tail;

    /// <summary>A key code (scan code high, ASCII low) stored behind the keys waiting.</summary>
    public void Press(int key)
    {
        int next = (_tail + 1) % Slots;
        if (next == _head)
            return;
        _ring[_tail] = key;
        _tail = next;
    }

    /// <summary>
    /// A scan code that stores no key - a release, or a key with no code: the interrupt runs
    /// and leaves the buffer as it was.
    /// </summary>
    public void ScanCode()
    {
    }

    /// <summary>Drops every waiting key, as Ctrl-Break does.</summary>
    public void Clear() => _head = _tail;

    /// <summary>The oldest waiting key; false when none waits.</summary>
    public bool TryRead(out int key)
    {
        if (_head == _tail)
        {
            key = 0;
            return false;
        }
        key = _ring[_head];
        _head = (_head + 1) % Slots;
        return true;
    }
}
