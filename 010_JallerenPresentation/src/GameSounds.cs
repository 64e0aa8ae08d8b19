using Jalleren.Platform;

namespace Jalleren.Presentation;

/// <summary>
/// What the music driver is sent for the player's Music setting. Number 1 stops the music on the
/// driver (it is what switching the music off plays), so with the music off every tune becomes 1.
/// </summary>
public static class GameSounds
{
    /// <summary>The stop number of the music driver.</summary>
    const int Silence = 1;

    /// <summary>The number to play for a tune: the tune itself with the music on, else the stop number.</summary>
    public static int MusicNumber(int tune, bool music) => music ? tune : Silence;

    /// <summary>The piece playing now, asked of the driver (its request 5) only while the music is on;
    /// with it off nothing but the stop number has been played.</summary>
    public static int RequestCurrentPiece(IAudio audio, bool music) => music ? audio.RequestCurrentPiece() : Silence;
}
