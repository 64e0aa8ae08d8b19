namespace Jalleren.Launcher;

/// <summary>
/// The launcher's sound test: plays some of the game's music on a card, so the player hears the
/// choice before starting. The host implements it; a second press of Test stops it.
/// </summary>
public interface ISoundTest
{
    bool Playing { get; }

    /// <summary>What the test last said (playing, or why it could not); null before any test.</summary>
    string? Status { get; }

    void Play(SoundTestRequest request);
    void Stop();
}
