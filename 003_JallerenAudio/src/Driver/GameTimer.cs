using Jalleren.Platform;

namespace Jalleren.Audio.Driver;

/// <summary>
/// The timer interrupt that paces a driver. Each frame calls the driver's frame tick; while
/// the driver asks for the fast rate, the interrupt runs FastMultiplier times as often and
/// calls the driver's fast tick on every interrupt.
/// </summary>
internal sealed class GameTimer(FrameTicker ticker)
{
    public const double PitClock = 1_193_182;
    /// <summary>
    /// 1,193,182 / 17,024 gives about 70.09 interrupts a second.
    /// </summary>
    public const int FramePeriod = 17024;
    public static readonly int FastMultiplier = 4;

    private int _multiplier = 1, _countdown = 1;
    /// <summary>
    /// _period only feeds InterruptInterval and changes only at a frame boundary.
    /// </summary>
    private int _period = FramePeriod, _pendingPeriod = FramePeriod;

    public GameTimer() : this(new FrameTicker()) { }

    /// <summary>The clock that decides how many frames each frame interrupt runs.</summary>
    public FrameTicker Ticker { get; } = ticker;

    /// <summary>Raised before each frame tick with the frame's number.</summary>
    public Action<long>? TickStarting { get; set; }

    /// <summary>Raised after each frame tick with the frame's number.</summary>
    public Action<long>? Ticked { get; set; }

    /// <summary>Seconds between interrupts.</summary>
    public double InterruptInterval => _period / PitClock;

    public bool Fast => _multiplier != 1;

    public void Interrupt(ITimerClient driver)
    {
        if (--_countdown == 0)
        {
            // The frame tick runs on every _multiplier-th interrupt, so frames keep the same rate
            // in fast mode. Example: 4 interrupts of 4256 counts each.
            _countdown = _multiplier;
            _period = _pendingPeriod;
            Frame(driver);
        }
        // Runs after the frame tick on the interrupt that carries a frame.
        if (_multiplier != 1)
            driver.FastTick();
    }

    private void Frame(ITimerClient driver)
    {
        int frames = Ticker.NextFrame();
        for (int i = 0; i < frames; i++)
        {
            // Numbers the batch so its last frame equals Ticks. Example: with Ticks at 10 and 3
            // frames, they are 8, 9 and 10.
            long frame = Ticker.Ticks - frames + i + 1;
            TickStarting?.Invoke(frame);
            int period = driver.FrameTick();
            // Negative leaves fast mode, positive enters it, and zero keeps the current mode. The
            // countdown has already been reset, so a new multiplier counts from the next frame.
            if (period < 0)
            {
                _multiplier = 1;
                _pendingPeriod = FramePeriod;
            }
            else if (period > 0)
            {
                _multiplier = FastMultiplier;
                _pendingPeriod = FramePeriod / FastMultiplier;
            }
            Ticked?.Invoke(frame);
        }
    }
}
