/*
 * Immutable result records: a certification summary with four amount breakdowns, its rows, and
 * scope items lacking a target row, plus the row record it lists.
 */
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Document number, date and scope percent are nullable, so a certification can exist without them;
/// record equality compares both lists by reference.
/// </summary>
public sealed record PlanningScopeCertification(
    PlanningCertificateStatus Status,
    int? DocumentNumber,
    DateTime? DocumentDate,
    PlanningCertificateAmounts Document,
    PlanningCertificateAmounts Scope,
    PlanningCertificateAmounts OutsideScope,
    PlanningCertificateAmounts Unmatched,
    IReadOnlyList<PlanningCertificateRow> Rows,
    IReadOnlyList<string> ScopeItemsWithoutTargetRow,
    bool Complete,
    double? ScopePercent);

/// <summary>
/// Frozen fields and current path and classifications sit side by side in each row.
/// </summary>
public sealed record PlanningCertificateRow(
    int DocumentRowIndex,
    string StableId,
    bool InTargetDocument,
    string FrozenCode,
    string FrozenName,
    string FrozenUnit,
    double? FrozenQuantity,
    PlanningCertificateAmounts Amounts,
    PlanningCertificateAttribution Attribution,
    PlanningCertificateIdentityIssue IdentityIssue,
    string CurrentItemPath,
    bool HasCurrentClassification,
    PlanningClassification CurrentZone,
    PlanningClassification CurrentStage);
