using System.Linq;

namespace Jalleren.Platform;

/// <summary>
/// A piece of recorded time, as a periodic clock recorded it: per frame, the
/// number of its ticks it had run.
/// </summary>
public sealed class TimerTrack
{
    /// <summary>Builds a track from its frames.</summary>
    public TimerTrack(string name, byte[] ticksPerFrame)
    {
        // The array is held, not copied, so changing it afterwards changes the track.
        Name = name;
        // Each byte is one frame's ticks. FromDigits drops every non-digit, so "1-2 1" gives
        // frames 1, 2, 1.
        TicksPerFrame = ticksPerFrame;
    }

    public string Name { get; }

    /// <summary>Per frame: the number of game ticks it had run.</summary>
    public IReadOnlyList<byte> TicksPerFrame { get; }

    /// <summary>
    /// The track named in a data file: one digit per frame, the digits
    /// running together. ASSUMES only digit characters are the track - a table
    /// may carry other punctuation around them.
    /// </summary>
    public static TimerTrack FromDigits(string name, string digits)
        => new(name, digits.Where(char.IsDigit).Select(c => (byte)(c - '0')).ToArray());

    /// <summary>The ticks the whole track runs for.</summary>
    public long Ticks => TicksPerFrame.Sum(t => (long)t);
}
