/*
 * Holds kept task ids (null when unrestricted) plus unknown and ignored ids.
 */
namespace Bribenia.Services;

public sealed record PlanningMonetaryScope( IReadOnlySet<string>? TaskIds, IReadOnlyList<string> UnknownTaskIds, IReadOnlyList<string> IgnoredMilestoneIds);
