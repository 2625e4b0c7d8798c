/*
 * Builds a planning exchange document from a schedule snapshot and computes a repeatable hash of a
 * project calendar. Create rejects snapshots that carry dependency diagnostics. It then maps
 * non-summary tasks, dependencies, the calendar and its exceptions, and fills a manifest with
 * counts and a revision hash. When asked, it makes the calendar editable, and it validates the
 * finished document before returning it. ComputeCalendarHash writes calendar fields and sorted
 * exceptions as JSON in a fixed order and hashes the bytes with SHA-256. Both paths use
 * ConvertCalendar and ConvertExceptions, so hashing a snapshot gives the same value as hashing the
 * calendar that Create puts in a document.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

public static class PlanningExchangeFactory
{
    /// <summary>
    /// When exportedAtUtc is omitted, the current UTC time is used, and when exportId is omitted, a
    /// new GUID in "D" format is used. Setting includeCalendar adds a calendar patch capability and
    /// turns the Calendar scope entry from Informational into Editable. A PlanningExchangeException
    /// is thrown for dependency diagnostics, an unknown weekday, or a failed validation.
    /// </summary>
    public static PlanningExchangeDocument Create(PlanningReviewSnapshot snapshot, string producerVersion, DateTimeOffset? exportedAtUtc = null, string? exportId = null, bool includeCalendar = false)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        // Any diagnostic stops the export before mapping starts. Each one is reported against
        // "Tasks[id].Predecessors" together with the token that caused it.
        if (snapshot.Diagnostics.Count != 0)
        {
            throw new PlanningExchangeException("The source schedule contains unresolved dependencies.", snapshot.Diagnostics.Select(diagnostic =>
                new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.InvalidValue, $"Tasks[{diagnostic.TaskStableId}].Predecessors", diagnostic.Token, true)));
        }
        // Summary tasks are dropped here, which the "Summaries" scope entry records as omitted. A
        // task is "NotCalculable" if its error flag is set or if either calculated date is null,
        // so a start date without a finish date still counts as not calculable.
        var tasks = snapshot.Tasks.Where(task => task.Kind != PlanningTaskKind.Summary).Select(task => new PlanningExchangeTask
        {
            StableId = task.StableId,
            Kind = task.Kind.ToString(),
            DisplayCode = task.DisplayCode,
            Name = task.DisplayName,
            ParentPath = ParentPath(task.HierarchyPath),
            AnchorStableId = task.AnchorStableId,
            DurationWorkDays = task.Duration,
            IsManualDuration = task.IsManualDuration,
            Workers = task.Workers,
            DateConstraint = task.DateConstraint.ToString(),
            ConstraintDate = task.ConstraintDate,
            DeadlineDate = task.DeadlineDate,
            Start = task.CalculatedStart,
            Finish = task.CalculatedFinish,
            HH = task.HH,
            ProgressPercent = task.ProgressPercent,
            CalculationStatus = task.HasDateCalculationError || task.CalculatedStart is null || task.CalculatedFinish is null ? "NotCalculable" : "Calculated"
        }).ToArray();
        // Each dependency is stored successor first, then predecessor, with its type written as
        // the enum name.
        var dependencies = snapshot.Dependencies.Select(value => new PlanningExchangeDependency(value.SuccessorId, value.PredecessorId, value.Type.ToString(), value.LagWorkDays)).ToArray();
        // Can throw if a work day is not a defined DayOfWeek value.
        var calendar = ConvertCalendar(snapshot.Calendar);
        var exceptions = ConvertExceptions(snapshot.Calendar);
        // The manifest counts come from the mapped arrays, so TaskCount leaves out summaries.
        // ToUniversalTime normalizes the export time: 12:00 at +03:00 becomes 09:00 at +00:00.
        // CurrencyCode is empty when the snapshot has no cashflow.
        var document = new PlanningExchangeDocument
        {
            Manifest = new PlanningExchangeManifest
            {
                SchemaVersion = PlanningExchangeValidator.SchemaVersion,
                ProjectId = snapshot.ProjectId,
                ExportId = exportId ?? Guid.NewGuid().ToString("D"),
                SourceRevision = PlanningRevisionService.Compute(snapshot).Sha256,
                EngineContractVersion = snapshot.EngineContractVersion,
                ExportedAtUtc = (exportedAtUtc ?? DateTimeOffset.UtcNow).ToUniversalTime(),
                ProducerVersion = producerVersion,
                TaskCount = tasks.Length,
                DependencyCount = dependencies.Length,
                ExceptionCount = exceptions.Length,
                Capabilities = new[]
                {
                    new PlanningExchangeCapability("PlanningB1", true),
                    new PlanningExchangeCapability("StableDependencies", true),
                    new PlanningExchangeCapability("MaterializedCalendar", true),
                    new PlanningExchangeCapability("RequestedDates", true)
                },
                CurrencyCode = snapshot.Cashflow?.CurrencyCode ?? string.Empty
            },
            Tasks = tasks,
            Dependencies = dependencies,
            Calendar = calendar,
            CalendarExceptions = exceptions,
            Scope = CreateScope()
        };
        if (includeCalendar)
        {
            // The with expressions build copies. The capability list gains a fifth entry, and only
            // the scope entry whose Field is "Calendar" is replaced.
            document = document with
            {
                Manifest = document.Manifest with
                {
                    Capabilities = document.Manifest.Capabilities.Append(new PlanningExchangeCapability("PlanningCalendarPatch.v1", true)).ToArray()
                },
                Scope = document.Scope.Select(s => s.Field == "Calendar"
                    ? s with
                    {
                        Access = "Editable",
                        Detail = "Complete global calendar; requires explicit review and a single undo with task changes."
                    }
                    : s).ToArray()
            };
        }
        // Validation runs after the optional calendar change, so the document that is returned is
        // the one that was checked.
        var validation = PlanningExchangeValidator.Validate(document);
        if (!validation.IsValid)
            throw new PlanningExchangeException("The source schedule cannot be represented by planning exchange v1.", validation.Diagnostics);
        return document;
    }

    public static string ComputeCalendarHash(PlanningCalendarSnapshot calendar)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        // Converts the snapshot exactly as Create does, so this hash matches one computed from an
        // exported document's calendar and exceptions.
        return ComputeCalendarHash(ConvertCalendar(calendar), ConvertExceptions(calendar));
    }

    /// <summary>
    /// The canonical form writes a hash version, then the fields in a fixed order, then the sorted
    /// work week and exceptions. Caller order therefore does not affect the result.
    /// </summary>
    public static string ComputeCalendarHash(PlanningExchangeCalendar calendar, IEnumerable<PlanningExchangeCalendarException> exceptions)
    {
        ArgumentNullException.ThrowIfNull(calendar);
        ArgumentNullException.ThrowIfNull(exceptions);
        using var stream = new MemoryStream();
        // The writer is disposed before the stream is read, which flushes its buffered bytes.
        // Reading inside this block could hash incomplete JSON.
        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteNumber("calendarHashVersion", 1);
            writer.WriteString("calendarId", calendar.CalendarId);
            writer.WriteString("projectStart", Iso(calendar.ProjectStart));
            writer.WriteNumber("hoursPerDay", calendar.HoursPerDay);
            writer.WriteStartArray("workWeek");
            // Input work days [7, 1] are written as [1, 7].
            foreach (var day in calendar.WorkWeek.OrderBy(day => day)) writer.WriteNumberValue(day);
            writer.WriteEndArray();
            writer.WriteString("autoHolidayPolicy", calendar.AutoHolidayPolicy);
            writer.WriteString("autoHolidayRuleVersion", calendar.AutoHolidayRuleVersion);
            writer.WriteString("exceptionRangeStart", Iso(calendar.ExceptionRangeStart));
            writer.WriteString("exceptionRangeEnd", Iso(calendar.ExceptionRangeEnd));
            writer.WriteStartArray("exceptions");
            // Exceptions are sorted by date, then by origin using ordinal comparison, then by
            // IsWorking with false before true. This gives one order even when two entries share a
            // date.
            foreach (var value in exceptions.OrderBy(value => value.Date).ThenBy(value => value.Origin, StringComparer.Ordinal).ThenBy(value => value.IsWorking))
            {
                writer.WriteStartObject();
                // Only the date part is written, so a time of day on an exception does not change
                // the hash.
                writer.WriteString("date", Iso(value.Date));
                writer.WriteBoolean("isWorking", value.IsWorking);
                writer.WriteString("origin", value.Origin);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
        // Returns the SHA-256 digest as 64 lowercase hex characters.
        return Convert.ToHexString(SHA256.HashData(stream.ToArray())).ToLowerInvariant();
    }

    private static PlanningExchangeCalendar ConvertCalendar(PlanningCalendarSnapshot calendar)
    {
        // Enum.IsDefined rejects any cast value outside Sunday through Saturday, which could not
        // be mapped to ISO 1..7.
        if (calendar.WorkDays.Any(day => !Enum.IsDefined(day)))
            throw new PlanningExchangeException("The source calendar has an unknown weekday.", new[]
            {
                new PlanningExchangeDiagnostic(PlanningExchangeDiagnosticKind.InvalidCalendar, "Calendar.WorkWeek", "Unknown DayOfWeek cannot be converted to ISO 1..7.", true)
            });
        return new PlanningExchangeCalendar
        {
            CalendarId = "project",
            ProjectStart = calendar.ProjectStart,
            HoursPerDay = calendar.HoursPerDay,
            WorkWeek = calendar.WorkDays.Select(day => day == DayOfWeek.Sunday ? 7 : (int)day).ToArray(),
            AutoHolidayPolicy = calendar.AutoHolidayPolicy.ToString(),
            ExceptionRangeStart = calendar.HorizonStart,
            ExceptionRangeEnd = calendar.HorizonEnd,
            AutoHolidayRuleVersion = calendar.AutoHolidayPolicy == PlanningAutoHolidayPolicy.Disabled ? "None" : "Bribenia.ChileanHolidays.v1"
        };
    }

    /// <summary>
    /// Automatic origins are shortened to "Auto", Explicit stays "Explicit", and any other value
    /// falls back to its enum name.
    /// </summary>
    private static PlanningExchangeCalendarException[] ConvertExceptions(PlanningCalendarSnapshot calendar)
        => calendar.Exceptions.Select(value => new PlanningExchangeCalendarException(value.Date, value.IsWorking, value.Origin switch
        {
            PlanningCalendarExceptionOrigin.Explicit => "Explicit",
            PlanningCalendarExceptionOrigin.Automatic => "Auto",
            _ => value.Origin.ToString()
        })).ToArray();

    private static string ParentPath(string hierarchyPath)
    {
        // Drops the last segment: "1.2.3" becomes "1.2", and a path with no dot, such as "4",
        // gives an empty parent.
        var index = hierarchyPath.LastIndexOf('.');
        return index >= 0 ? hierarchyPath[..index] : string.Empty;
    }

    /// <summary>
    /// Invariant culture keeps the Gregorian calendar and ASCII digits whatever the thread culture
    /// is, which the stable hash depends on.
    /// </summary>
    private static string Iso(DateTime value) => value.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Produces seven Editable entries, thirteen Informational entries and three Omitted entries,
    /// in that order. Calendar starts here as Informational, and Create may change it to Editable.
    /// </summary>
    private static IReadOnlyList<PlanningExchangeScopeEntry> CreateScope()
    {
        var entries = new List<PlanningExchangeScopeEntry>();
        foreach (var field in new[] { "DurationWorkDays", "IsManualDuration", "Workers", "Dependencies", "DateConstraint", "ConstraintDate", "DeadlineDate" })
            entries.Add(new PlanningExchangeScopeEntry(field, "Editable", "Existing tasks and milestones only; changes require a reviewed proposal."));
        foreach (var field in new[] { "StableId", "Kind", "DisplayCode", "Name", "ParentPath", "AnchorStableId", "Start", "Finish", "HH", "ProgressPercent", "CalculationStatus", "CurrencyCode", "Calendar" })
            entries.Add(new PlanningExchangeScopeEntry(field, "Informational", field == "Start" || field == "Finish"
                ? "Observed calculated date; inclusive finish. Recalculated during proposal preview."
                : field == "ProgressPercent"
                    ? "Observed real progress, range 0..100; never imported as an edit."
                    : field == "Calendar"
                        ? "B1 requires equivalent calendar; automatic exceptions are valid only within the declared horizon. Explicit exceptions are retained in full."
                        : "Protected context; never used as an editable planning field."));
        entries.Add(new PlanningExchangeScopeEntry("Summaries", "Omitted", "Destination budget hierarchy determines summaries; they are never imported as tasks."));
        entries.Add(new PlanningExchangeScopeEntry("CostsAndPaymentStates", "Omitted", "APU, prices, quantities, actual costs and payment states are outside planning exchange B1."));
        entries.Add(new PlanningExchangeScopeEntry("OptionalDimensions", "Omitted", "Zone and stage assignments are outside this transport; destination classifications remain unchanged."));
        return entries;
    }
}
