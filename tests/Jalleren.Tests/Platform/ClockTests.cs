/*
 * Checks the game's timing with no real waiting: ClockGameTimer counting ticks and frames over an
 * IClock, FrameTicker following a TimerTrack, and DosClock converting milliseconds to BIOS ticks.
 * FakeClock's Sleep just advances its time, so results are exact.
 */
using Jalleren.Platform;

namespace Jalleren.Tests.Platform;

public class ClockTests
{
    private sealed class FakeClock : IClock
    {
        public long Milliseconds { get; set; }
        public void Sleep(int milliseconds) => Milliseconds += milliseconds;
    }

    [Fact]
    public void ASecondOfFramesRunsSixtyTicks()
    {
        // The clock starts at 5000 rather than 0, so the counts are measured from the timer's
        // creation.
        var clock = new FakeClock { Milliseconds = 5000 };
        var timer = new ClockGameTimer(clock);
        clock.Sleep(1000);

        Assert.Equal(60, timer.Ticks);
        Assert.Equal(70, timer.Frames);
        // At the PC timer's rate of about 18.2 ticks a second, 1000 ms holds 18 whole BIOS ticks.
        Assert.Equal(18, DosClock.BiosTicks(1000));
    }

    [Fact]
    public void TrackIsFollowedFromItsTickThenTheIdleCountRestarts()
    {
        var ticker = new FrameTicker();
        // The expected run has two plain frames of 1 before afterTick 2, then the track's 3, 0 and
        // 2, then ones again; Following is false once the track is done.
        ticker.Follow(TimerTrack.FromDigits("opening", "3-0 2"), afterTick: 2);

        int[] ticks = [.. Enumerable.Range(0, 12).Select(_ => ticker.NextFrame())];

        Assert.Equal([1, 1, 3, 0, 2, 1, 1, 1, 1, 1, 1, 0], ticks);
        Assert.False(ticker.Following);
    }

    [Fact]
    public void NullTrackAlsoDropsAPendingOne()
    {
        var ticker = new FrameTicker();
        ticker.Follow(new TimerTrack("t", [5]), afterTick: 1);
        // A null track drops the one still waiting, so every frame gives 1.
        ticker.Follow(null, 0);

        Assert.Equal([1, 1, 1], new[] { ticker.NextFrame(), ticker.NextFrame(), ticker.NextFrame() });
    }

    [Theory]
    [InlineData(0L)]
    [InlineData(54L)]
    [InlineData(55L)]
    [InlineData(86_399_999L)]
    public void NextTickAtIsTheFirstMillisecondOfTheNextBiosTick(long milliseconds)
    {
        // 54 and 55 lie on either side of the first tick boundary; 86,399,999 is the last
        // millisecond of a day.
        long next = DosClock.NextTickAt(milliseconds);

        Assert.Equal(DosClock.BiosTicks(milliseconds) + 1, DosClock.BiosTicks(next));
        Assert.Equal(DosClock.BiosTicks(milliseconds), DosClock.BiosTicks(next - 1));
    }

    [Fact]
    public void TickWordOfDayKeepsTheLowSixteenBits()
        => Assert.Equal((ushort)(DosClock.BiosTicks(12 * 3_600_000L) & 0xFFFF), DosClock.TickWordOfDay(TimeSpan.FromHours(12)));
}
