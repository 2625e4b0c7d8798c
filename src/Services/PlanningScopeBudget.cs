namespace Bribenia.Services;

/// <summary>
/// Current Budget Draft mathematical components retained by the planning tree.
/// </summary>
public sealed record PlanningScopeBudget(
    double Direct,
    double Material,
    double Labor,
    double Equipment,
    double Subcontract,
    double Undistributed);
