namespace Jalleren.Platform;

/// <summary>
/// The machine's keyboard service as one composition: a host feeds physical
/// key transitions in, and the game polls what its own code reads - the BIOS
/// key buffer (TryReadKey), the scan-code stream (TryReadTransition) and the
/// Ctrl-Break latch (TakeCtrlBreak). The typematic repeat is stepped by Tick,
/// and its repeats reach the buffer by the same path a press takes.
/// </summary>
public sealed class PcKeyboard
{
    private readonly BiosKeyBuffer _keys;
    private readonly KeyTypematic _typematic;
    private readonly Queue<(int ScanCode, bool Released)> _transitions;
    /// <summary>
    /// A count, not a flag: two breaks before a take are taken twice.
    /// </summary>
    private int _breaks;

    public PcKeyboard(KeyTypematic? typematic = null)
    {
        _keys = new BiosKeyBuffer();
        _typematic = typematic ?? new KeyTypematic();
        _transitions = new Queue<(int, bool)>();
    }

    /// <summary>A hardware press: transition stream, and the repeat's first period.</summary>
    public void KeyDown(int key, int scanCode, int id, double nowMs)
    {
        // Scan code 0 puts nothing into the transition stream; the repeat and the buffer still get
        // the press.
        if (scanCode != 0)
            _transitions.Enqueue((scanCode, false));
        _typematic.Press(key, nowMs, id);
        Press(key);
    }

    /// <summary>The release: transition stream, the repeat's stop, and the buffer's side of it.</summary>
    public void KeyUp(int scanCode, int id)
    {
        // Only the repeat started under this id stops. A later press under another id keeps
        // repeating.
        _typematic.Release(id);
        _keys.ScanCode();
        if (scanCode != 0)
            _transitions.Enqueue((scanCode, true));
    }

    /// <summary>Advances the repeat: every repeat due by nowMs is pressed.</summary>
    public void Tick(double nowMs)
    {
        var due = _typematic.Due(nowMs, out var key);
        // Each due repeat is one press, so a late Tick delivers several at once.
        for (var i = 0; i < due; i++)
            Press(key);
    }

    /// <summary>The hardware's Ctrl-Break: the repeat stops, the buffer is cleared and the break latched.</summary>
    public void CtrlBreak()
    {
        // The repeat is stopped before the buffer is cleared, so no later Tick can put a repeat of
        // the held key behind the break.
        _typematic.Stop();
        _keys.ScanCode();

        _keys.Clear();
        ++_breaks;
    }

    public bool TakeCtrlBreak()
    {
        if (_breaks == 0)
            return false;
        --_breaks;
        return true;
    }

    /// <summary>A host's focus loss: the repeat stops, as the key will never come up.</summary>
    public void StopRepeating() => _typematic.Stop();

    public bool TryReadKey(out int key) => _keys.TryRead(out key);

    public bool TryReadTransition(out int scanCode, out bool released)
    {
        if (_transitions.TryDequeue(out var transition))
        {
            (scanCode, released) = transition;
            return true;
        }

        scanCode = 0;
        released = false;
        return false;
    }

    /// <summary>One press path - a hardware key and a repeat meet the game by the one mechanism.</summary>
    private void Press(int key)
    {
        // A key with no code takes the buffer's ScanCode path instead of Press, for hardware
        // presses and repeats alike.
        if (key != 0)
            _keys.Press(key);
        else
            _keys.ScanCode();
    }
}
