/*
 * Game dates in hours, days, months and years, on a fixed 365-day calendar of twelve month
 * lengths. Create and AddHours push hour overflow into days, RollDays pushes day overflow into
 * months, and RollMonthsOnce folds months above 11 into years, in that order. DayOfYear and
 * DayNumber turn a date into a count of days. DayNumber wraps in 16 bits, and DaysUntil and
 * DaysSince measure spans by subtracting two of them.
 */
namespace Jalleren.Core.Time;

public readonly record struct GameDate(short Hour, short Day, short Month, short Year)
{
    /// <summary>The lengths of the twelve months.</summary>
    private static readonly short[] DaysPerMonth = {31, 28, 31, 30, 31, 30, 31, 31, 30, 31, 30, 31};
    public const int HoursPerDay = 24;
    public const int MonthsPerYear = 12;
    public const int DaysPerYear = 365;
    private const int DayNumberBias = 13288;

    /// <summary>
    /// Month lengths wrap through Mod12, so month 13 reads as February's 28.
    /// </summary>
    public static int DaysInMonth(int month) => DaysPerMonth[Mod12(month)];

    public static int Mod12(int month) => month % MonthsPerYear;

    /// <summary>
    /// Normalizes a hand-written date, rolling any overflow into the next day, month and year.
    /// </summary>
    public static GameDate Create(int year, int month, int day, int hour)
    {
        short shortDay = (short)day;
        short shortMonth = (short)month;
        short shortYear = (short)year;
        short shortHour = (short)hour;
        if (shortHour > HoursPerDay - 1)
        {
            // All whole days roll in one step: hour 50 adds 2 days and leaves hour 2. Only hours
            // above 23 reach this line, so the ushort cast sees a positive value.
            int days = (ushort)shortHour / HoursPerDay;
            shortDay = (short)(shortDay + days);
            shortHour = (short)(shortHour - days * HoursPerDay);
        }

        (shortDay, shortMonth) = RollDays(shortDay, shortMonth);
        (shortMonth, shortYear) = RollMonthsOnce(shortMonth, shortYear);
        return new GameDate(shortHour, shortDay, shortMonth, shortYear);
    }

    public GameDate AddHours(int hours)
    {
        short hour = (short)(Hour + hours);
        short day = Day;
        while (hour > HoursPerDay - 1)
        {
            hour = (short)(hour - HoursPerDay);
            day++;
        }

        (day, short month) = RollDays(day, Month);
        (month, var year) = RollMonthsOnce(month, Year);
        return new GameDate(hour, day, month, year);
    }

    /// <summary>
    /// Month is not wrapped here, so it can end above 11, for RollMonthsOnce to fold into years.
    /// Day 40 of month 0 becomes day 9 of month 1.
    /// </summary>
    internal static (short Day, short Month) RollDays(short day, short month)
    {
        while (DaysPerMonth[Mod12(month)] < day)
        {
            day = (short)(day - DaysPerMonth[Mod12(month)]);
            month++;
        }

        return (day, month);
    }

    private static (short Month, short Year) RollMonthsOnce(short month, short year)
    {
        if (month > MonthsPerYear - 1)
        {
            // All excess years carry at once: month 25 gives 2 more years and month 1.
            int years = (ushort)month / MonthsPerYear;
            year = (short)(year + years);
            month = (short)(month - years * MonthsPerYear);
        }

        return (month, year);
    }

    /// <summary>
    /// The days of the months before this one, then the day of the month.
    /// </summary>
    public int DayOfYear
    {
        get
        {
            int total = 0;
            for (int m = 0; m < Month; m++)
            {
                // Months count from 0, and the day is added as stored: month 2, day 5 gives 31 +
                // 28 + 5 = 64.
                total += DaysPerMonth[m];
            }

            return total + Day;
        }
    }

    /// <summary>
    /// A running day count, kept in 16 bits, that spans are measured with.
    /// </summary>
    public short DayNumber
    {
        get
        {
            unchecked
            {
                // The unchecked ushort arithmetic wraps modulo 65536 rather than throwing. Each
                // year adds 365 and each earlier month adds its length.
                ushort count = (ushort)(Year * DaysPerYear + DayNumberBias);
                for (ushort m = 0; m < (ushort)Month; m++)
                {
                    count = (ushort)(count + DaysPerMonth[m]);
                }
                return (short)(count + Day);
            }
        }
    }

    public int DaysUntil(GameDate later)
    {
        // The 16-bit difference is read as a short, so a wrapped DayNumber still gives a small
        // span. A date before this one yields 0.
        short span = (short)(later.DayNumber - DayNumber);
        return span < 0 ? 0 : span;
    }

    /// <summary>
    /// Days since an earlier date, never below 0 and capped at 32000.
    /// </summary>
    public int DaysSince(GameDate earlier)
    {
        int span = (ushort)DayNumber - (ushort)earlier.DayNumber;
        // A span that reads negative as a short gives 0, and anything above 32000 is clamped.
        // DayNumber 100 since 40 gives 60.
        return (short)span < 0 ? 0 : (uint)span > 32000 ? 32000 : span;
    }

    /// <summary>
    /// Hours 5 through 18 count as daylight.
    /// </summary>
    public bool IsDaylight => TimeOfDay.IsDaylight(Hour);
}
