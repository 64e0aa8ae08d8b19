namespace Jalleren.Audio;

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
