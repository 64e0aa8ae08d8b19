namespace Jalleren.Platform;

/// <summary>DOS BIOS tick counter: 1193182 ticks per 65536000 milliseconds,
/// about 54.9254 ms per tick.</summary>
public static class DosClock
{
    private const long CyclesPerGameTick = 65536L * 1000L; // exact ms ratio.

    public static long BiosTicks(long milliseconds) =>
        milliseconds * 1193182L / CyclesPerGameTick;

    /// <summary>
    /// Keeps only the low 16 bits of the tick count.
    /// </summary>
    public static ushort TickWordOfDay(TimeSpan timeOfDay) =>
        (ushort)BiosTicks((long)timeOfDay.TotalMilliseconds);

    public static long Milliseconds(long milliseconds) =>
        BiosTicks(milliseconds) * CyclesPerGameTick / 1193182L;

    /// <summary>
    /// Rounds up to the first millisecond at which BiosTicks reaches the next tick.
    /// </summary>
    public static long NextTickAt(long milliseconds) =>
        (((BiosTicks(milliseconds) + 1L) * CyclesPerGameTick) + 1193181L) / 1193182L;
}
