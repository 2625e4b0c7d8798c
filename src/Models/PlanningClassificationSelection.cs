/*
 * Sums up the classification across selected tasks: a task count, a mixed flag and an optional
 * classification.
 */
namespace Bribenia.Models;

public sealed record PlanningClassificationSelection(int TaskCount, bool IsMixed, PlanningClassification? Value);
