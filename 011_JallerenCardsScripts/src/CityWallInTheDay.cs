using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The original's Card 100 (city wall in the day), not yet finished: it shows the shared
/// "Option Not Working Yet" options.
/// </summary>
public sealed class CityWallInTheDay : UnfinishedPauseScene
{
    /// <summary>
    /// All behaviour comes from UnfinishedPauseScene, and only the card number differs.
    /// </summary>
    public override int Number => 100;
}
