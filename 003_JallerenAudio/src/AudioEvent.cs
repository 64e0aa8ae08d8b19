namespace Jalleren.Audio;

/// <summary>What the sound machine does, step for step.</summary>
public enum AudioEventKind
{
    /// <summary>A Roland track starts playing.</summary>
    PlayRoland,

    /// <summary>An AdLib track starts playing; <see cref="AudioEvent.Value"/> carries the song's size.</summary>
    PlayAdLib,

    /// <summary>
    /// An already playing track switches; <see cref="AudioEvent.Value"/> carries the new song's
    /// size, as with <see cref="PlayAdLib"/>.
    /// </summary>
    Switch,

    /// <summary>The sampled-music part of a switch.</summary>
    Sampled,

    /// <summary>A pause.</summary>
    Pause,

    /// <summary>A beat.</summary>
    Beat,

    /// <summary>
    /// One call of the driver's rendering: <see cref="AudioEvent.Value"/> is the channel range,
    /// <see cref="AudioEvent.Delay"/> the pause after the call.
    /// </summary>
    Tick,

    /// <summary>One call of an extra routine between rendering.</summary>
    Extra,
}

/// <summary>
/// One observable driver event, timestamped on the driver timer's clock, in the driver's own
/// context; <see cref="Frame"/> carries the wall clock's frame where known.
/// </summary>
public readonly record struct AudioEvent(
    AudioEventKind Kind,
    long Tick,
    long Frame,
    char Context,
    int Value,
    double Delay);
