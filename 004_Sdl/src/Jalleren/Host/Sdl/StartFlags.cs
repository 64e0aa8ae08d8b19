namespace Jalleren.Host.Sdl;

/// <summary>How far a start got: once the game runs, a failure is no longer turned into the launcher.</summary>
internal sealed class StartFlags
{
    public bool Running { get; set; }
}
