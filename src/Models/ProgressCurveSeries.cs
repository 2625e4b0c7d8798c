/*
 * Holds one progress curve: its identifying and reference metadata, flags for observed and step
 * display, and dated samples whose values may be missing.
 */
namespace Bribenia.Models;

public sealed class ProgressCurveSeries
{
    public string Id { get; set; } = "";
    public string LabelKey { get; set; } = "";
    public string Unit { get; set; } = "";
    public string ReferenceLabel { get; set; } = "";
    public string ReferenceVersion { get; set; } = "";
    public double? ReferenceTotal { get; set; }
    public bool IsObserved { get; set; }
    public bool IsStep { get; set; }
    public List<ProgressCurveSample> Samples { get; set; } = new();
    public string Note { get; set; } = "";
}

public sealed class ProgressCurveSample
{
    public DateTime Date { get; set; }
    /// <summary>
    /// A null Value marks a date with no value, which stays distinct from zero.
    /// </summary>
    public double? Value { get; set; }
}
