namespace Bribenia.Models;

/// <summary>
/// Chile's national legal holidays for a year (rule "Bribenia.ChileanHolidays.v1"): the fixed
/// dates, Good Friday and Holy Saturday from Easter, the holidays the law moves to a Monday or a
/// Friday, the September bridge days and the winter-solstice day of the indigenous peoples.
/// Regional holidays and one-off election days are not included.
/// </summary>
public static class ChileanHolidays
{
    public static IReadOnlyList<DateTime> GetForYear(int year)
    {
        var days = new List<DateTime>
        {
            new(year, 1, 1),
            new(year, 5, 1),
            new(year, 5, 21),
            new(year, 8, 15),
            new(year, 9, 18),
            new(year, 9, 19),
            new(year, 11, 1),
            new(year, 12, 8),
            new(year, 12, 25),
        };
        var easter = EasterSunday(year);
        days.Add(easter.AddDays(-2));
        days.Add(easter.AddDays(-1));
        // Saint Peter and Saint Paul and the meeting of two worlds move to a Monday (Ley 19.668).
        days.Add(MovedToMonday(new DateTime(year, 6, 29)));
        days.Add(MovedToMonday(new DateTime(year, 10, 12)));
        // 2 January when it falls on a Monday (Ley 20.983).
        if (year >= 2017 && new DateTime(year, 1, 2).DayOfWeek == DayOfWeek.Monday)
            days.Add(new DateTime(year, 1, 2));
        if (year >= 2007)
        {
            // Virgen del Carmen (Ley 20.148); the bridge days 17 September on a Monday and
            // 20 September on a Friday (Ley 20.215).
            days.Add(new DateTime(year, 7, 16));
            if (new DateTime(year, 9, 17).DayOfWeek == DayOfWeek.Monday) days.Add(new DateTime(year, 9, 17));
            if (new DateTime(year, 9, 20).DayOfWeek == DayOfWeek.Friday) days.Add(new DateTime(year, 9, 20));
        }
        if (year >= 2008)
        {
            // Evangelical and Protestant churches (Ley 20.299): a Tuesday moves to the Friday
            // before, a Wednesday to the Friday after.
            var churches = new DateTime(year, 10, 31);
            days.Add(churches.DayOfWeek switch
            {
                DayOfWeek.Tuesday => churches.AddDays(-4),
                DayOfWeek.Wednesday => churches.AddDays(2),
                _ => churches
            });
        }
        // Indigenous peoples' day (Ley 21.357): 21 June in 2021, then the day of the winter
        // solstice in Chile.
        if (year == 2021) days.Add(new DateTime(2021, 6, 21));
        else if (year > 2021) days.Add(JuneSolsticeInChile(year));
        return days.Distinct().OrderBy(day => day).ToList();
    }

    /// <summary>
    /// Tuesday, Wednesday or Thursday go back to that week's Monday, Friday forward to the next
    /// Monday; other days stay.
    /// </summary>
    private static DateTime MovedToMonday(DateTime date) => date.DayOfWeek switch
    {
        DayOfWeek.Tuesday => date.AddDays(-1),
        DayOfWeek.Wednesday => date.AddDays(-2),
        DayOfWeek.Thursday => date.AddDays(-3),
        DayOfWeek.Friday => date.AddDays(3),
        _ => date
    };

    /// <summary>Gregorian Easter Sunday (anonymous Gregorian algorithm).</summary>
    private static DateTime EasterSunday(int year)
    {
        int a = year % 19, b = year / 100, c = year % 100, d = b / 4, e = b % 4;
        int f = (b + 8) / 25, g = (b - f + 1) / 3, h = (19 * a + b - d - g + 15) % 30;
        int i = c / 4, k = c % 4, l = (32 + 2 * e + 2 * i - h - k) % 7;
        int m = (a + 11 * h + 22 * l) / 451;
        int month = (h + l - 7 * m + 114) / 31, day = (h + l - 7 * m + 114) % 31 + 1;
        return new DateTime(year, month, day);
    }

    /// <summary>
    /// Date of the June solstice on continental Chile's winter clock (UTC-4), from the mean
    /// solstice instant (Meeus, Astronomical Algorithms, ch. 27, years 2000-3000).
    /// </summary>
    private static DateTime JuneSolsticeInChile(int year)
    {
        var y = (year - 2000) / 1000.0;
        var jde = 2451716.56767 + 365241.62603 * y + 0.00325 * y * y + 0.00888 * y * y * y - 0.00030 * y * y * y * y;
        // Julian day 2440587.5 is 1970-01-01T00:00 UTC.
        var utc = DateTime.UnixEpoch.AddDays(jde - 2440587.5);
        return utc.AddHours(-4).Date;
    }
}
