// The boundary between the engine and the presentation layer: the engine only
// knows these interfaces, and the presentation layer implements them.

namespace Jalleren.Platform;

/// <summary>The services a host provides the engine.</summary>
public interface IHost
{
    IVideo Video { get; }
    IInput Input { get; }
    IAudio Audio { get; }
    IClock Clock { get; }

    /// <summary>The game timer read off Clock - see DefaultTimers.</summary>
    IGameTimer Timer => DefaultTimers.For(Clock);
}

/// <summary>
/// One shared game timer per clock, for hosts that build theirs the simple way
/// and for tests that hand a recording clock to everything expecting one.
/// </summary>
internal static class DefaultTimers
{
    /// <summary>
    /// Keyed weakly on the clock: its timer lives as long as the clock does and does not keep the
    /// clock alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<IClock, ClockGameTimer>
        Timers = new();

    /// <summary>
    /// The same clock always gets the same timer, so every reader shares one frame count and one
    /// followed track.
    /// </summary>
    public static IGameTimer For(IClock clock)
        => Timers.GetValue(clock, static c => new ClockGameTimer(c));
}
