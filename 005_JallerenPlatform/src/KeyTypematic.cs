namespace Jalleren.Platform;

/// <summary>
/// The PC keyboard's typematic repeat: after a held key's first press the delay
/// passes, then the key fires once per period until it is released. Timestamps
/// are milliseconds, comparable only against timestamps of the same clock.
/// </summary>
public sealed class KeyTypematic(double delayMs = KeyTypematic.DelayMs, double periodMs = KeyTypematic.PeriodMs)
{
    public const double DelayMs = 500.0;

    public const double PeriodMs = 33.0;

    /// <summary>
    /// Only one key repeats at a time: a new press replaces the stored key and identity.
    /// </summary>
    private int _key;

    // the identity the press was made with (Release)
    private int _id;

    private bool _held;
    private double _nextMs;

    /// <summary>Whether a key is down at all.</summary>
    public bool IsHeld => _held;

    /// <summary>
    /// The first press of a key: stores it and arms the delay. Re-pressing a
    /// held key re-arms it too.
    /// </summary>
    public void Press(int key, double nowMs) => Press(key, nowMs, key);

    /// <summary>
    /// The first press of a key under a separate identity, so that releasing
    /// another button does not stop the one that is held.
    /// </summary>
    public void Press(int key, double nowMs, int id)
    {
        _key = key;
        _id = id;
        _held = true;
        // A re-press restarts the delay from nowMs rather than keeping the old schedule.
        _nextMs = nowMs + delayMs;
    }

    /// <summary>
    /// Clears the repeat when its button comes up - a repeat started with
    /// another button since then belongs to that button and keeps running.
    /// </summary>
    public void Release(int id)
    {
        // A release under any other identity is ignored, so the latest press keeps repeating.
        if (_held && _id == id)
            _held = false;
    }

    /// <summary>Stops repeating - focus loss, or the keyboard driving being turned off.</summary>
    public void Stop() => _held = false;

    /// <summary>
    /// Advances the repeat to nowMs: how many times it fires by then, and
    /// which key.
    /// </summary>
    public int Due(double nowMs, out int key)
    {
        // key is set even when nothing fires.
        key = _key;
        var fired = 0;
        // Whole periods are caught up. Pressed at 0, Due(600) fires at 500, 533, 566 and 599,
        // returns 4 and leaves the next fire at 632.
        while (_held && nowMs >= _nextMs)
        {
            fired++;
            _nextMs += periodMs;
        }

        return fired;
    }
}
