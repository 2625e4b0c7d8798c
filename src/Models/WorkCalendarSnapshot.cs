/*
 * Holds an immutable copy of a work calendar's five settings and converts it to and from a JSON
 * object with exactly those properties. Capture normalizes a live WorkCalendar into a snapshot,
 * DiffersFrom compares one against a calendar while ignoring order, duplicates and time of day on
 * the calendar side, and ApplyTo or CreateCalendar writes the settings back. The converter is
 * attached to the class, so System.Text.Json serialization of a snapshot goes through it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bribenia.Models;

/// <summary>Decodes the historical shared JSON calendar shape with strict required fields.</summary>
public sealed class WorkCalendarSnapshotJsonConverter : JsonConverter<WorkCalendarSnapshot>
{
    public override WorkCalendarSnapshot Read(
        ref Utf8JsonReader reader,
        Type typeToConvert,
        JsonSerializerOptions options)
    {
        // The whole value is parsed into a document first, so property presence and counts can be
        // checked before any field is read; the using disposes the document.
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        string[] requiredProperties =
        [
            nameof(WorkCalendarSnapshot.HoursPerDay),
            nameof(WorkCalendarSnapshot.ProjectStart),
            nameof(WorkCalendarSnapshot.WorkDays),
            nameof(WorkCalendarSnapshot.CustomHolidays),
            nameof(WorkCalendarSnapshot.DisableAutoHolidays)
        ];

        // Rejects anything but an object that holds each required name exactly once and nothing
        // else. A repeated name or an extra property makes the total differ from five, and names
        // match case-sensitively; for example, the five names plus one more property give six
        // entries and throw.
        if (root.ValueKind != JsonValueKind.Object
            || root.EnumerateObject().Count() != requiredProperties.Length
            || requiredProperties.Any(key => root.EnumerateObject().Count(p => p.Name == key) != 1))
        {
            throw new JsonException("A complete calendar configuration is required.");
        }

        // Type errors in a present property are wrapped below, so callers only see JsonException:
        // a string where a number is expected raises InvalidOperationException, and an unparseable
        // date raises FormatException.
        try
        {
            var hoursPerDay = root.GetProperty(nameof(WorkCalendarSnapshot.HoursPerDay)).GetInt32();
            var projectStart = root.GetProperty(nameof(WorkCalendarSnapshot.ProjectStart)).GetDateTime();
            // Week days are read as integers, the same form Write emits.
            var workDays = root.GetProperty(nameof(WorkCalendarSnapshot.WorkDays)).EnumerateArray()
                .Select(value => (DayOfWeek)value.GetInt32()).ToArray();
            var customHolidays = root.GetProperty(nameof(WorkCalendarSnapshot.CustomHolidays)).EnumerateArray()
                .Select(value => value.GetDateTime()).ToArray();
            var disableAutoHolidays = root.GetProperty(nameof(WorkCalendarSnapshot.DisableAutoHolidays)).GetBoolean();
            // The public constructor keeps values exactly as read, without the normalization
            // Capture applies.
            return new WorkCalendarSnapshot(
                hoursPerDay,
                projectStart,
                workDays,
                customHolidays,
                disableAutoHolidays);
        }
        catch (Exception exception) when (exception is InvalidOperationException
                                          or FormatException
                                          or OverflowException)
        {
            throw new JsonException("Invalid calendar configuration.", exception);
        }
    }

    public override void Write(
        Utf8JsonWriter writer,
        WorkCalendarSnapshot value,
        JsonSerializerOptions options)
    {
        writer.WriteStartObject();
        writer.WriteNumber(nameof(value.HoursPerDay), value.HoursPerDay);
        // Property names are the same nameof values Read requires, so written output reads back;
        // ProjectStart is written as a date-time string.
        writer.WriteString(nameof(value.ProjectStart), value.ProjectStart);
        writer.WritePropertyName(nameof(value.WorkDays));
        // Days are turned into integers before serializing, so the output does not depend on any
        // enum converter in options.
        JsonSerializer.Serialize(writer, value.WorkDays.Select(day => (int)day).ToArray(), options);
        writer.WritePropertyName(nameof(value.CustomHolidays));
        JsonSerializer.Serialize(writer, value.CustomHolidays, options);
        writer.WriteBoolean(nameof(value.DisableAutoHolidays), value.DisableAutoHolidays);
        writer.WriteEndObject();
    }
}

/// <summary>
/// Content-only immutable customer-calendar equivalent used outside envelope metadata.
/// Equality is intentionally absent: metadata and identity are never part of its value.
/// </summary>
[JsonConverter(typeof(WorkCalendarSnapshotJsonConverter))]
public sealed class WorkCalendarSnapshot
{
    /// <summary>
    /// The arrays are copied on construction and never handed out directly, so a snapshot cannot
    /// change after creation.
    /// </summary>
    private readonly int _hoursPerDay;
    private readonly DateTime _projectStart;
    private readonly DayOfWeek[] _workDays;
    private readonly DateTime[] _customHolidays;
    private readonly bool _disableAutoHolidays;

    public int HoursPerDay => _hoursPerDay;
    public DateTime ProjectStart => _projectStart;
    /// <summary>
    /// Each read wraps the private array in a new read-only view, so callers cannot change the
    /// snapshot through it.
    /// </summary>
    public IReadOnlyList<DayOfWeek> WorkDays => Array.AsReadOnly(_workDays);
    public IReadOnlyList<DateTime> CustomHolidays => Array.AsReadOnly(_customHolidays);
    public bool DisableAutoHolidays => _disableAutoHolidays;

    /// <summary>Creates from loaded JSON before schema clamping/deduplication so corrections remain detectable.</summary>
    public WorkCalendarSnapshot(
        int hoursPerDay,
        DateTime projectStart,
        IReadOnlyList<DayOfWeek> workDays,
        IReadOnlyList<DateTime> customHolidays,
        bool disableAutoHolidays)
    {
        // Only null collections are rejected; a time on projectStart, repeated holidays or
        // unsorted days are kept as given.
        ArgumentNullException.ThrowIfNull(workDays);
        ArgumentNullException.ThrowIfNull(customHolidays);

        _hoursPerDay = hoursPerDay;
        _projectStart = projectStart;
        _workDays = workDays.ToArray();
        _customHolidays = customHolidays.ToArray();
        _disableAutoHolidays = disableAutoHolidays;
    }

    /// <summary>
    /// Normalizes a live calendar: the start keeps only its date, days are sorted, and holidays are
    /// cut to dates, deduplicated and sorted, so two entries on one day at different times become
    /// one.
    /// </summary>
    private WorkCalendarSnapshot(WorkCalendar calendar)
    {
        _hoursPerDay = calendar.HoursPerDay;
        _projectStart = calendar.ProjectStart.Date;
        _workDays = calendar.WorkDays.OrderBy(day => day).ToArray();
        _customHolidays = calendar.CustomHolidays.Select(day => day.Date).Distinct().OrderBy(day => day).ToArray();
        _disableAutoHolidays = calendar.DisableAutoHolidays;
    }

    /// <summary>Captures from a validated WorkCalendar.</summary>
    public static WorkCalendarSnapshot Capture(WorkCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        return new WorkCalendarSnapshot(calendar);
    }

    /// <summary>
    /// Returns true when ApplyTo would change any setting. Days and holidays are compared as sets,
    /// and the calendar's start and holidays are cut to dates, so order, repeats and times on the
    /// calendar side are not differences; a time kept in a snapshot built by the public constructor
    /// still counts as one.
    /// </summary>
    public bool DiffersFrom(WorkCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        return _hoursPerDay != calendar.HoursPerDay
            || _projectStart != calendar.ProjectStart.Date
            || _disableAutoHolidays != calendar.DisableAutoHolidays
            || !calendar.WorkDays.SetEquals(_workDays)
            || !new HashSet<DateTime>(calendar.CustomHolidays.Select(day => day.Date))
                .SetEquals(_customHolidays);
    }

    /// <summary>
    /// Overwrites all five settings with new collections, so the calendar never shares the
    /// snapshot's arrays; nothing is validated or normalized here.
    /// </summary>
    public void ApplyTo(WorkCalendar calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);

        calendar.HoursPerDay = _hoursPerDay;
        calendar.ProjectStart = _projectStart;
        calendar.WorkDays = new HashSet<DayOfWeek>(_workDays);
        calendar.CustomHolidays = new List<DateTime>(_customHolidays);
        calendar.DisableAutoHolidays = _disableAutoHolidays;
    }

    /// <summary>
    /// The calendar comes from its parameterless constructor and then gets the five settings; any
    /// other state keeps that constructor's defaults.
    /// </summary>
    public WorkCalendar CreateCalendar()
    {
        var calendar = new WorkCalendar();
        ApplyTo(calendar);
        return calendar;
    }
}
