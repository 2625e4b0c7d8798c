/*
 * Declares certificate attribution, identity issue and verification status sets; None is the zero
 * identity issue and NoEligibleDocument the zero status.
 */
namespace Bribenia.Services;

public enum PlanningCertificateAttribution
{
    Scope,
    OutsideScope,
    Unmatched
}

public enum PlanningCertificateIdentityIssue
{
    None,
    MissingDocumentId,
    DuplicateDocumentId,
    MissingCurrentItem,
    DuplicateCurrentItem
}

public enum PlanningCertificateStatus
{
    NoEligibleDocument,
    IneligibleSelection,
    UnverifiableAmounts,
    InvalidNumericAmounts,
    Verified
}
