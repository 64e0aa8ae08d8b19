/*
 * Wraps the event-store calls that track the sabbat's facts, so cards read and change them by
 * name. Known, Value, Add and Clear all address Group 1, while Note creates a timed event at
 * c.Here. BackToTheField and ReturnToTheField bundle the common ending: show text 2, count sights,
 * and move to card 322.
 */
using Jalleren.Core.Events;

namespace Jalleren.Cards.Scripts;

internal static class SabbatFieldFacts
{
    private const int Group = 1;

    public const int Suspicion = 7;
    public const int SightsVisited = 8;
    public const int FeastSpoiled = 9;
    public const int NightPassed = 11;
    public const int InitiatorsCap = 12;
    public const int FlyingOintment = 13;
    public const int AltarPurified = 14;
    public const int AltarSabotaged = 15;
    public const int DemonFought = 16;
    public const int InitiationsEnded = 30;
    public const int AbandonedSiteCard = 317;

    public static bool Known(CardContext c, int fact) =>
        c.Events.FactAnywhere(Group, fact);

    public static int Value(CardContext c, int fact) =>
        c.Events.FactValueAnywhere(Group, fact);

    /// <summary>
    /// Every amount goes through EventUpdate.Add. Callers pass negative amounts to lower a fact.
    /// </summary>
    public static void Add(CardContext c, int fact, int amount) =>
        c.Events.Update(-1, -1, 28, fact, amount, Group, EventUpdate.Add);

    /// <summary>
    /// Sets rather than adds, so the fact becomes 0 whatever it held; SabbatNightBeforeTheCeremony
    /// uses this to reset SightsVisited.
    /// </summary>
    public static void Clear(CardContext c, int fact) =>
        c.Events.Update(-1, -1, 28, fact, 0, Group, EventUpdate.Set);

    public static void Note(CardContext c, int fact, int hours) =>
        c.Events.Create(0, c.Here, 0, 28, fact, 0, 0, hours, 0, 1);

    public static void AbandonSite(CardContext c)
    {
        var place = c.HerePlace;
        // With no current place there is nothing to mark, and the call does nothing.
        if (place is not null)
            place.ArrivalCard = AbandonedSiteCard;
    }

    public static void BackToTheField(CardContext c, int suspicion, int sights)
    {
        Add(c, Suspicion, suspicion);
        ReturnToTheField(c, sights);
    }

    public static void ReturnToTheField(CardContext c, int sights)
    {
        c.Screen.Text(2, TextFrame.OnPicture);
        Add(c, SightsVisited, sights);
        c.Next = 322;
    }
}
