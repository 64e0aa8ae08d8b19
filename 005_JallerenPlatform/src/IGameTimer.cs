/*
 * A clock interface giving tick counts, a frame count derived from ticks, and Follow.
 */
namespace Jalleren.Platform;

public interface IGameTimer
{
    long Ticks { get; }
    long RequestTick { get; }
    void Follow(TimerTrack track, long afterTick);
    /// <summary>
    /// Integer math rounds down: 6 ticks give 7 frames, 5 ticks give 5.
    /// </summary>
    long Frames => Ticks * 7 / 6;
}
