/*
 * Holds one element's progress percentage, keyed by model and unique id; Clone returns a new
 * instance with the same three values.
 */
namespace Bribenia.Models;

public sealed class ElementProgressRecord
{
    public string ModelKey { get; set; } = "";
    public string UniqueId { get; set; } = "";
    public double ProgressPercent { get; set; }

    public ElementProgressRecord Clone()
        => new() { ModelKey = ModelKey, UniqueId = UniqueId, ProgressPercent = ProgressPercent };
}
