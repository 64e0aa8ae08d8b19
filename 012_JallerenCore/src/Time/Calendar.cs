namespace Jalleren.Core.Time;

/// <summary>
/// Passes hours and days through the calendar. Going past midnight or past a month's end
/// carries into the next day, month or year.
/// </summary>
public static class Calendar
{
    /// <summary>
    /// Adds hours, passing midnight if need be.
    /// </summary>
    public static GameDate AdvanceHours(GameDate now, int hours, Action<int> monthStarted = null)
        => AdvanceHours(now, hours, monthStarted == null ? null : (_, month) => monthStarted(month));

    /// <summary>
    /// The same, told the exact date each new month begins on.
    /// </summary>
    public static GameDate AdvanceHours(GameDate now, int hours, Action<GameDate, int> monthStarted)
    {
        // Each pass of the loop carries one day. 30 hours added at hour 20 give hour 2, two days
        // on.
        short hour = (short)(now.Hour + hours);
        short day = now.Day;
        while (hour > GameDate.HoursPerDay - 1)
        {
            hour = (short)(hour - GameDate.HoursPerDay);
            day++;
        }

        // Days may now run past the month's end, and Finish rolls them on.
        return Finish(new GameDate(hour, day, now.Month, now.Year), monthStarted);
    }

    /// <summary>
    /// Adds days.
    /// </summary>
    public static GameDate AdvanceDays(GameDate now, int days, Action<int> monthStarted = null)
        => AdvanceDays(now, days, monthStarted == null ? null : (_, month) => monthStarted(month));

    /// <summary>
    /// The same, told the exact date each new month begins on.
    /// </summary>
    public static GameDate AdvanceDays(GameDate now, int days, Action<GameDate, int> monthStarted)
    {
        // The day may pass the month's length here; Finish carries it into later months.
        GameDate next = now with {Day = (short)(now.Day + days)};
        return Finish(next, monthStarted);
    }

    private static GameDate Finish(GameDate date, Action<GameDate, int> monthStarted)
    {
        short day = date.Day;
        short month = date.Month;
        short year = date.Year;
        // Each pass crosses one month, so the callback fires once per month, with the day already
        // reduced. Day 40 of a 31-day month becomes day 9 of the next.
        while (GameDate.DaysInMonth(month) < day)
        {
            day = (short)(day - GameDate.DaysInMonth(month));
            month++;
            if (month > GameDate.MonthsPerYear - 1)
            {
                month = (short)(month - GameDate.MonthsPerYear);
                year++;
            }
            monthStarted?.Invoke(new GameDate(date.Hour, day, month, year), month);
        }

        // Any month that still runs to 12 or more is carried into the year here.
        while (month > GameDate.MonthsPerYear - 1)
        {
            month = (short)(month - GameDate.MonthsPerYear);
            year++;
        }

        return new GameDate(date.Hour, day, month, year);
    }
}
