namespace Jalleren.Platform;

/// <summary>
/// A game timer read off a clock: the milliseconds elapsed since it was built
/// are cut into display frames, and FrameTicker steps each of them.
/// </summary>
public sealed class ClockGameTimer : IGameTimer
{
    private IClock _clock;

    private readonly FrameTicker _ticker;
    private readonly object _lock;
    private readonly long _start;

    public ClockGameTimer(IClock clock)
    {
        _clock = clock;
        _ticker = new FrameTicker();
        _lock = new object();
        _start = _clock.Milliseconds;
    }

    public long Ticks
    {
        get
        {
            // Only one reader steps the ticker at a time.
            lock (_lock)
            {
                // Whole frames elapsed, rounded down: 1000 ms gives 70 frames (1.0 / 0.014268 ≈
                // 70.09).
                long target = (long)((_clock.Milliseconds - _start) / 1000.0 / FrameTicker.FrameSeconds);
                // Every missed frame is stepped one by one, so a followed track keeps its
                // frame-by-frame ticks however seldom this is read.
                while (_ticker.Frames < target)
                    _ticker.NextFrame();
                return _ticker.Ticks;
            }
        }
    }

    public long RequestTick => Ticks;

    /// <summary>
    /// Frames this clock has stepped - one per display cycle, idle cycles
    /// included. Absolute, like Ticks: callers difference it.
    /// </summary>
    public long Frames
    {
        get
        {
            // Brings the ticker up to the clock before its frame count is read.
            _ = Ticks;
            lock (_lock)
                return _ticker.Frames;
        }
    }

    public void Follow(TimerTrack? track, long afterTick)
    {
        lock (_lock)
            _ticker.Follow(track, afterTick);
    }
}
