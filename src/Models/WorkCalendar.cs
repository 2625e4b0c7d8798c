using System.Globalization;

namespace Bribenia.Models;

/// <summary>
/// The project's work calendar (stored in the <c>_WorkCalendar</c> sheet). A day is a work day
/// when its weekday is in <see cref="WorkDays"/>, it is not a custom holiday and, unless
/// <see cref="DisableAutoHolidays"/>, not a Chilean legal holiday.
/// </summary>
public sealed class WorkCalendar
{
    private readonly Dictionary<int, HashSet<DateTime>> _legalHolidays = new();

    public DateTime ProjectStart { get; set; } = DateTime.Today;
    public int HoursPerDay { get; set; } = 8;
    public HashSet<DayOfWeek> WorkDays { get; set; } = new()
    {
        DayOfWeek.Monday, DayOfWeek.Tuesday, DayOfWeek.Wednesday, DayOfWeek.Thursday, DayOfWeek.Friday
    };
    public List<DateTime> CustomHolidays { get; set; } = new();
    public bool DisableAutoHolidays { get; set; }

    /// <summary>Work days as DayOfWeek numbers joined by commas (Sunday = 0), e.g. <c>1,2,3,4,5</c>.</summary>
    public string WorkDaysSerialized =>
        string.Join(",", WorkDays.OrderBy(day => day).Select(day => ((int)day).ToString(CultureInfo.InvariantCulture)));

    /// <summary>Custom holidays as <c>yyyy-MM-dd</c> joined by <c>;</c>, sorted, without repeats.</summary>
    public string CustomHolidaysSerialized =>
        string.Join(";", CustomHolidays.Select(day => day.Date).Distinct().OrderBy(day => day)
            .Select(day => day.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture)));

    public bool IsWorkDay(DateTime date)
    {
        date = date.Date;
        if (!WorkDays.Contains(date.DayOfWeek)) return false;
        if (CustomHolidays.Any(day => day.Date == date)) return false;
        if (DisableAutoHolidays) return true;
        if (!_legalHolidays.TryGetValue(date.Year, out var legal))
            _legalHolidays[date.Year] = legal = ChileanHolidays.GetForYear(date.Year).ToHashSet();
        return !legal.Contains(date);
    }

    /// <summary>Work days from <paramref name="from"/> to <paramref name="to"/>, both included; 0 when to is before from.</summary>
    public int CountWorkDaysInclusive(DateTime from, DateTime to)
    {
        var count = 0;
        for (var day = from.Date; day <= to.Date; day = day.AddDays(1))
            if (IsWorkDay(day)) count++;
        return count;
    }

    /// <summary>
    /// Work days stepped from <paramref name="a"/> to <paramref name="b"/>: positive when b is
    /// later, negative when earlier, 0 on the same day. Each work day passed after the start
    /// counts once.
    /// </summary>
    public int SignedWorkDaysBetween(DateTime a, DateTime b)
    {
        a = a.Date;
        b = b.Date;
        if (a == b) return 0;
        return b > a
            ? CountWorkDaysInclusive(a.AddDays(1), b)
            : -CountWorkDaysInclusive(b.AddDays(1), a);
    }
}
