namespace Jalleren.Audio.Driver;

/// <summary>
/// A client of the game's interrupt timer: called for the frame work and for the fast tick.
/// </summary>
internal interface ITimerClient
{
    /// <summary>The frame work.</summary>
    int FrameTick();

    /// <summary>The fast tick.</summary>
    void FastTick();
}
