namespace Jalleren.Core.Time;

/// <summary>
/// Hour bands for daylight and moon tables.
/// </summary>
public static class TimeOfDay
{
    /// <summary>
    /// Daylight runs from hour 5 through hour 18.
    /// </summary>
    public static bool IsDaylight(int hour) => hour >= 5 && hour < 19;

    /// <summary>
    /// Three-hour bands: hours 3 to 5 give 0 and hours 18 to 20 give 5, while 21 to 23 give 6 and 0
    /// to 2 give 7.
    /// </summary>
    public static int Band(int hour) => hour < 3 ? 7 : hour < 21 ? hour / 3 - 1 : 6;

    /// <summary>
    /// The same band, shifted by two.
    /// </summary>
    public static int BandFromOne(int hour) => (Band(hour) + 2) % 8;

    /// <summary>
    /// Whole hours from now until the target hour, passing midnight if need be.
    /// </summary>
    public static int HoursUntil(int now, int target) => now > target ? target - now + 24 : target - now;
}
