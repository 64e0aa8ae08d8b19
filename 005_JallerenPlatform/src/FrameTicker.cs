namespace Jalleren.Platform;

/// <summary>
/// The game counter, stepped once per display frame of FramePeriod system-clock
/// cycles. The ticks a frame runs are handed in two ways: followed off a
/// recorded track while one is played, one a frame with every seventh frame
/// running none once it has run down.
/// </summary>
public sealed class FrameTicker
{
    /// <summary>The 8253 frequency (Hz).</summary>
    public const double PitClock = 1193182.0;

    /// <summary>The system-clock cycles per display frame.</summary>
    public const int FramePeriod = 17024;

    /// <summary>The length of a display frame in seconds, FramePeriod/PitClock.</summary>
    public static double FrameSeconds => FramePeriod / PitClock;

    /// <summary>Ticks run since the counter started.</summary>
    public long Ticks { get; private set; }

    /// <summary>Frames stepped.</summary>
    public long Frames { get; private set; }

    /// <summary>
    /// True only while a track is being played. A pending track not yet reached does not count.
    /// </summary>
    public bool Following => _track != null;

    /// <summary>
    /// Counts idle frames down: six frames run one tick and the seventh none. At about 70.09 frames
    /// a second (1193182/17024) that makes about 60.08 ticks a second.
    /// </summary>
    private sbyte _skip = 7;

    private TimerTrack? _track;
    private int _trackFrame;
    private TimerTrack? _pending;
    private long _pendingAfter;

    /// <summary>
    /// The track to follow, switched to once the counter is at
    /// <paramref name="afterTick"/>. A null track ends the following at once.
    /// </summary>
    public void Follow(TimerTrack? track, long afterTick)
    {
        // A null track clears the pending switch as well as the track now playing.
        if (track == null)
        {
            _track = _pending = null;
            return;
        }

        // A later call replaces a pending track. A track already playing keeps on until the switch
        // or its own end.
        _pending = track;
        _pendingAfter = afterTick;
    }

    /// <summary>Steps one frame, returning the ticks it ran.</summary>
    public int NextFrame()
    {
        Frames++;
        // The switch is checked before the frame's ticks are added, so an afterTick already
        // reached switches on this very frame.
        if (_pending != null && Ticks >= _pendingAfter)
        {
            _track = _pending;
            _trackFrame = 0;
            _pending = null;
        }

        int ticks;
        if (_track != null)
        {
            // one recorded frame each step; past its last frame the track ends
            ticks = _track.TicksPerFrame[_trackFrame++];
            if (_trackFrame >= _track.TicksPerFrame.Count)
            {
                _track = null;
                // The idle count restarts, so six one-tick frames follow a track before the first
                // zero.
                _skip = 7;
            }
        }
        else
        {
            // one tick a frame, every seventh frame none
            _skip--;
            if (_skip <= 0)
            {
                _skip = 7;
                ticks = 0;
            }
            else
            {
                ticks = 1;
            }
        }

        Ticks += ticks;
        return ticks;
    }
}
