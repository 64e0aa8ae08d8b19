using System.Diagnostics;

namespace Jalleren.Platform;

/// <summary>The host machine's clock: milliseconds since it was built.</summary>
public sealed class SystemClock : IClock
{
    public long Milliseconds => _watch.ElapsedMilliseconds;

    /// <summary>
    /// Negative requests become 0: Thread.Sleep takes -1 as wait forever and throws on other
    /// negatives.
    /// </summary>
    public void Sleep(int milliseconds) => Thread.Sleep(Math.Max(0, milliseconds));

    private readonly Stopwatch _watch = Stopwatch.StartNew();
}
