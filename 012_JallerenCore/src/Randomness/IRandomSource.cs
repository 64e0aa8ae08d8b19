namespace Jalleren.Core.Randomness;

/// <summary>
/// The random stream the rules draw from. <see cref="MscRandom"/> is the original's generator;
/// seeding it the same way replays the same game.
/// </summary>
public interface IRandomSource
{
    /// <summary>A draw from 0 to n - 1.</summary>
    int Below(int n);

    /// <summary>Restarts the stream from a seed.</summary>
    void Seed(uint seed);

    /// <summary>A draw from 0 to n - 1, scaled from the draw's high bits.</summary>
    int Scaled(int n);

    /// <summary>The generator's next raw draw, 0 to 32767.</summary>
    int NextRaw();
}
