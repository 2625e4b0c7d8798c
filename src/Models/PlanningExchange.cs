/*
 * Defines the settings for reading an external planning CSV and the table shape it is read into.
 * The options record holds the delimiter, encoding, date format, dependency format, calendar and
 * duration flags, and a map from field names to zero-based column indexes. Validate checks every
 * setting against a fixed allowed set and checks column indexes against
 * PlanningExternalCsvAdapter.MaxColumns. CanonicallyEquals compares two option sets by content.
 * The row and table classes copy their input sequences into read-only arrays when they are built,
 * so later changes to the caller's collections do not reach them.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Bribenia.Models;

public sealed record PlanningExternalCsvSourceOptions
{
    /// <summary>
    /// Starts as an empty ordinal-keyed map, so Columns is never null even when no initializer sets
    /// it.
    /// </summary>
    private IReadOnlyDictionary<string, int> _columns =
        new ReadOnlyDictionary<string, int>(
            new Dictionary<string, int>(System.StringComparer.Ordinal));

    public int Version { get; init; } = 1;
    public string Delimiter { get; init; } = ",";
    public string EncodingName { get; init; } = "utf-8";
    public string DateFormat { get; init; } = "yyyy-MM-dd";
    public string DependencyFormat { get; init; } = "IdList";
    public bool UseCurrentCalendar { get; init; }
    public bool ManualDurations { get; init; }

    public IReadOnlyDictionary<string, int> Columns
    {
        get => _columns;
        // A null value throws. Otherwise the pairs are copied into a new ordinal-keyed dictionary,
        // ordered by key, so the record never shares the caller's map.
        init => _columns = new ReadOnlyDictionary<string, int>(
            (value ?? throw new InvalidDataException(
                "CSV column assignments are required."))
            .OrderBy(pair => pair.Key, System.StringComparer.Ordinal)
            .ToDictionary(
                pair => pair.Key,
                pair => pair.Value,
                System.StringComparer.Ordinal));
    }

    /// <summary>
    /// Assigning Columns to itself re-runs the init accessor, so the copy gets its own dictionary
    /// instead of sharing this one's reference.
    /// </summary>
    public PlanningExternalCsvSourceOptions Copy()
        => this with { Columns = Columns };

    public void Validate()
    {
        // Checks run in order and stop at the first failure, so only one problem is reported per
        // call.
        if (Version != 1)
            throw new InvalidDataException("Unsupported external CSV options version.");

        if (Delimiter is not ("," or ";" or "\t"))
            throw new InvalidDataException("Unsupported CSV delimiter.");

        if (EncodingName is not ("utf-8" or "windows-1252"))
            throw new InvalidDataException("Unsupported CSV encoding.");

        if (DateFormat is not ("yyyy-MM-dd" or "dd-MM-yyyy" or "dd/MM/yyyy" or "MM/dd/yyyy"))
            throw new InvalidDataException("An exact supported CSV date format is required.");

        if (DependencyFormat is not ("IdList" or "Typed" or "Json"))
            throw new InvalidDataException("An explicit supported CSV dependency format is required.");

        foreach (var pair in Columns)
        {
            // Field names are matched case-sensitively, so "name" is rejected where "Name" is
            // accepted.
            if (pair.Key is not
                ("SourceId" or "Duration" or "Name" or "Cost" or "DisplayCode" or
                 "IsManualDuration" or "Workers" or "Predecessors" or
                 "DeadlineDate" or "DateConstraint" or "ConstraintDate" or
                 "Start" or "Finish" or "HH" or "ProgressPercent"))
            {
                throw new InvalidDataException("Unknown CSV field: " + pair.Key + ".");
            }

            // The allowed range is 0 up to, but not including, MaxColumns.
            if (pair.Value < 0 || pair.Value >= Services.PlanningExternalCsvAdapter.MaxColumns)
                throw new InvalidDataException(
                    "CSV column index for " + pair.Key +
                    " is outside the supported range.");
        }

        // Two fields may not share one column. For example, {Name: 2, Cost: 2} has one distinct
        // value against a count of two, so it throws.
        if (Columns.Values.Distinct().Count() != Columns.Count)
            throw new InvalidDataException("One CSV column cannot supply multiple fields.");
    }

    /// <summary>
    /// Record equality would compare the _columns field by reference, so a Copy would not be equal.
    /// This method compares the map by content instead. Matching counts, plus every key found with
    /// the same index, means the two maps hold the same pairs.
    /// </summary>
    public bool CanonicallyEquals(
        PlanningExternalCsvSourceOptions other)
        => other != null
           && Version == other.Version
           && Delimiter == other.Delimiter
           && EncodingName == other.EncodingName
           && DateFormat == other.DateFormat
           && DependencyFormat == other.DependencyFormat
           && UseCurrentCalendar == other.UseCurrentCalendar
           && ManualDurations == other.ManualDurations
           && Columns.Count == other.Columns.Count
           && Columns.All(pair => other.Columns
               .TryGetValue(pair.Key, out var value)
               && pair.Value == value);
}

public sealed class PlanningExternalCsvRow
{
    public string SourceId { get; }
    public string Name { get; }
    public string DisplayCode { get; }
    public IReadOnlyList<string> Cells { get; }
    public int SourceRowNumber { get; }

    public PlanningExternalCsvRow(
        string sourceId,
        string name,
        string displayCode,
        IEnumerable<string> cells,
        int sourceRowNumber)
    {
        SourceId = sourceId;
        Name = name;
        DisplayCode = displayCode;
        // Cells are copied into an array at construction, so the row keeps a fixed snapshot.
        Cells = System.Array.AsReadOnly(cells.ToArray());
        SourceRowNumber = sourceRowNumber;
    }
}

public sealed class PlanningExternalCsvTable
{
    public IReadOnlyList<string> Headers { get; }
    public IReadOnlyList<PlanningExternalCsvRow> Rows { get; }

    public PlanningExternalCsvTable(
        IEnumerable<string> headers,
        IEnumerable<PlanningExternalCsvRow> rows)
    {
        // Headers and Rows are both copied into arrays when the table is built.
        Headers = System.Array.AsReadOnly(headers.ToArray());
        Rows = System.Array.AsReadOnly(rows.ToArray());
    }
}
