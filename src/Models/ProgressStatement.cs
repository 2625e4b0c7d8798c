/*
 * Describes a progress statement as mutable data: header fields for numbering, revisions, cutoff
 * and weighting, summary percentages, per-item lines, attached curve series and diary notes. These
 * classes only set default values; nothing in them computes or checks the percentages or the links
 * between statements.
 */
using Bribenia.Services;

namespace Bribenia.Models;

public sealed class ProgressStatement
{
    /// <summary>
    /// A new instance starts as a version 1 draft with a freshly generated GUID string as its Id,
    /// so a statement has an Id even before anything assigns one.
    /// </summary>
    public int Version { get; set; } = 1;
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public ProgressStatementStatus Status { get; set; } = ProgressStatementStatus.Draft;
    public int Number { get; set; }
    public int Revision { get; set; }
    /// <summary>
    /// These two fields hold other statements' Id values and default to null.
    /// </summary>
    public string? RectifiesId { get; set; }
    public string? PreviousStatementId { get; set; }
    public string ProjectName { get; set; } = "";
    public DateTime CutoffDate { get; set; }
    public DateTime CapturedAtUtc { get; set; }
    public DateTime? IssuedAtUtc { get; set; }
    public DateTime? PeriodStart { get; set; }
    public string Responsible { get; set; } = "";
    public string Comments { get; set; } = "";
    public string ProgramReference { get; set; } = "";
    /// <summary>
    /// Language defaults to "es"; the text fields default to empty strings rather than null.
    /// </summary>
    public string Language { get; set; } = "es";
    public string CurrencyCode { get; set; } = "";
    public CurveWeightBasis WeightBasis { get; set; } = CurveWeightBasis.Unknown;
    public string WeightReference { get; set; } = "";
    public double ReferenceTotal { get; set; }
    public bool IsComparableToPrevious { get; set; }
    /// <summary>
    /// The summary percentages are nullable, so a missing value stays distinct from zero.
    /// </summary>
    public double? PreviousPercent { get; set; }
    public double? CurrentPercent { get; set; }
    public double? PlannedPercent { get; set; }
    public double? PeriodPercent { get; set; }
    public double? DeviationPercent { get; set; }
    public string ScopeChangeNoteKey { get; set; } = "";
    public List<ProgressStatementLine> Lines { get; set; } = new();
    public List<ProgressCurveSeries> Curves { get; set; } = new();
    /// <summary>
    /// Unlike the other lists this one defaults to null, so an unset selection can be told apart
    /// from an empty one.
    /// </summary>
    public List<string>? SelectedCurveIds { get; set; }
    public List<ProgressStatementDiaryNote> DiaryNotes { get; set; } = new();
}

public sealed class ProgressStatementLine
{
    public string StableId { get; set; } = "";
    public string ItemPath { get; set; } = "";
    public string ChapterPath { get; set; } = "";
    public string ChapterName { get; set; } = "";
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public double Weight { get; set; }
    public double? PreviousPercent { get; set; }
    /// <summary>
    /// CurrentPercent is a plain double that defaults to 0, while the other percentages on a line
    /// are nullable.
    /// </summary>
    public double CurrentPercent { get; set; }
    public double? PlannedPercent { get; set; }
    public double? PeriodPercent { get; set; }
    public double? DeviationPercent { get; set; }
    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public int Duration { get; set; }
    public bool IsNewInScope { get; set; }
    public bool IsAdjustment { get; set; }
}

public sealed class ProgressStatementDiaryNote
{
    /// <summary>
    /// DateUtc is kept as a string, so this class does no date parsing or validation on it.
    /// </summary>
    public string DateUtc { get; set; } = "";
    public string Kind { get; set; } = "";
    public string Origin { get; set; } = "";
    public string Text { get; set; } = "";
}
