using Jalleren.Cards;

namespace Jalleren.Cards.Scripts;

/// <summary>
/// The original's Card 101 (city roofs by moonlight), not yet finished: it shows the shared
/// "Option Not Working Yet" options.
/// </summary>
public sealed class CityRoofsByMoonlight : UnfinishedPauseScene
{
    /// <summary>
    /// All behaviour comes from UnfinishedPauseScene, and only the card number differs.
    /// </summary>
    public override int Number => 101;
}
