/*
 * Linear congruential generator: each NextRaw advances the 32-bit State once and yields 15 bits,
 * which Below and Scaled map into a range.
 */
using System;
using System.Diagnostics;
using System.Linq;

namespace Jalleren.Core.Randomness;

public sealed class MscRandom(uint seed = 1) : IRandomSource
{
    private const uint Multiplier = 214013;
    private const uint Increment = 2531011;

    private uint _previous = seed;
    public uint State { get; private set; } = seed;

    public uint PreviousState() => _previous;

    public void Seed(uint seed)
    {
        State = _previous = seed;
        Trace?.Invoke($"seed {seed}");
    }
    
    public static Action? BeforeDraw { get; set; }

    public static Action<string>? Trace { get; set; } = Environment.GetEnvironmentVariable("JALLEREN_RANDOM_TRACE") == null ? null : Console.WriteLine;

    private static string Caller()
    {
        var frames = new StackTrace(2, false).GetFrames();
        return string.Join(" < ", frames
            .Select(f => f.GetMethod())
            .Where(m => m != null && m.DeclaringType != typeof(MscRandom))
            .Take(3)
            .Select(m => m!.DeclaringType?.Name + "." + m.Name));
    }

    public int NextRaw()
    {
        BeforeDraw?.Invoke();
        // Lets PreviousState report the state from before this draw.
        _previous = State;
        State = State * Multiplier + Increment;
        Trace?.Invoke($"draw {State:X8} {Caller()}");
        // Keeps bits 16 to 30 of the new state, giving 0 to 32767.
        return ((int)State >>> 16) & 0x7FFF;
    }

    /// <summary>
    /// An n of 1 or less is treated as 2, giving 0 or 1.
    /// </summary>
    public int Below(int n) => NextRaw() % (n > 1 ? n : 2);

    /// <summary>
    /// Uses the draw as a 16-bit fraction of n: raw 16384 with n=10 gives 32768*10&gt;&gt;&gt;16 =
    /// 5.
    /// </summary>
    public int Scaled(int n) => ((ushort)(NextRaw() << 1) * (ushort)n) >>> 16;
}
