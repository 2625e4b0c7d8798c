/*
 * Groups four certificate amounts: basis, accumulated, previous and period values.
 */
namespace Bribenia.Services;

public sealed record PlanningCertificateAmounts(
    double Basis,
    double Accumulated,
    double Previous,
    double Period);
