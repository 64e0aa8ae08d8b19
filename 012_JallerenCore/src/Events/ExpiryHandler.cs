namespace Jalleren.Core.Events;

/// <summary>
/// What runs when a timed event expires (<c>DEhnd</c>), numbered as the rules and cards create
/// them. Numbers not named here only free the event.
/// </summary>
public enum ExpiryHandler
{
    /// <summary>Nothing beyond freeing the event.</summary>
    None = 0,
    /// <summary>A brew's night is over (<see cref="Rules.Brewing.Finish"/>); the alchemy bench gives
    /// it to its brews (kind 29).</summary>
    Brew = 1,
    /// <summary>A city's daily politics round (<see cref="Rules.CityPolitics.DailyPolitics"/>).</summary>
    DailyPolitics = 2,
    /// <summary>The quests at the event's place run out (<see cref="Rules.Quests.ResolveAt"/>); the
    /// cards give it to the Shut events (kind 58) of the council hall and the fortress.</summary>
    QuestsRunOut = 4,
    /// <summary>A hireling's term (event 67) is over: an event 71 tells that the member left.</summary>
    HirelingTerm = 5,
    /// <summary>A temporary boost (events 72, 73, 74) is taken back.</summary>
    Boost = 6,
    /// <summary>The Sabbat is over (<see cref="Rules.Quests.SabbatEnds"/>).</summary>
    SabbatEnds = 7,
    /// <summary>The Sabbat's day has come (<see cref="Rules.Quests.SabbatBegins"/>).</summary>
    SabbatBegins = 8,
    /// <summary>The travel blessing (event 75) ends.</summary>
    TravelBlessing = 9,
}
