namespace Jalleren.Core.Rules;

/// <summary>A prayer's verdict, as the cards read it: -1 abandoned, 0 failed, 1 succeeded.</summary>
public enum PrayerOutcome
{
    Cancel = -1,
    Failed = 0,
    Succeeded = 1,
}
