namespace Jalleren.Core.Rules;

/// <summary>How a prayer is made: from the menu, for the party, from a card, or in a ritual.</summary>
public enum PrayerMode
{
    Normal, ForParty, CardPlay, RitualPrayer,
}
