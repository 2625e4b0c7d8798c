/*
 * Defines an InvalidOperationException subtype with a fixed message, so callers can catch
 * unrepresentable calendar dates on their own.
 */
namespace Bribenia.Models;

public sealed class CalendarDateRangeException : InvalidOperationException
{
    public CalendarDateRangeException()
        : base("The calendar, duration or date offset cannot be represented as a valid date.")
    {
    }
}
