/*
 * Records one planning patch diagnostic by kind, with optional id, item index and token context.
 */
namespace Bribenia.Models;

public sealed record PlanningPatchDiagnostic(
    PlanningPatchDiagnosticKind Kind,
    string StableId = "",
    int ItemIndex = -1,
    string Token = "");
