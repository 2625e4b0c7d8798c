/*
 * Converts hh into whole workdays, rounding up: 50 hours with 2 workers at 8 hours per day gives
 * 50/16 = 3.125, so 4; invalid input gives 0.
 */
namespace Bribenia.Services;

public static class PlanningDurationCalculator
{
    public static int CalculateWorkDays(double hh, int workers, int hoursPerDay)
    {
        if (double.IsNaN(hh) || hh <= 0 || workers <= 0 ||
            hoursPerDay < 1 || hoursPerDay > 24)
            return 0;
        if (double.IsPositiveInfinity(hh))
            return int.MaxValue;
        var days = Math.Ceiling(hh / ((double)workers * hoursPerDay));
        return days >= int.MaxValue ? int.MaxValue : (int)days;
    }
}
