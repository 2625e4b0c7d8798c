/*
 * Holds the data for a planning scope panel. A snapshot checks its inputs in the constructor and
 * throws on bad ones rather than correcting them. It keeps document choices and origin labels as
 * its own read-only copies, with dates normalized. A separate record carries optional callbacks
 * for selecting, opening, viewing and refreshing.
 */
using Bribenia.Services;
using System.Collections.ObjectModel;

namespace Bribenia.Controls
{
    /// <summary>
    /// For ambiguous options the Date is dropped, because the snapshot stores null for them.
    /// </summary>
    public sealed record PlanningScopePaymentOption(
        int Number,
        DateTime? Date,
        bool IsAmbiguous = false);

    public sealed class PlanningScopePanelSnapshot
    {
        public PlanningScopeSummary Summary { get; }
        public PlanningResourceScopeResult Resources { get; }
        public string ScopeLabel { get; }
        public string CurrencyCode { get; }
        public int AmountDecimals { get; }
        public int? SelectedDocumentNumber { get; }
        public IReadOnlyList<PlanningScopePaymentOption> Documents { get; }
        public IReadOnlyDictionary<string, string> OriginLabelsByPath { get; }

        public PlanningScopePanelSnapshot(
            PlanningScopeSummary summary,
            PlanningResourceScopeResult resources,
            string scopeLabel,
            string currencyCode,
            int amountDecimals,
            IReadOnlyList<PlanningScopePaymentOption> documents,
            int? selectedDocumentNumber = null,
            IReadOnlyDictionary<string, string>? originLabelsByPath = null)
        {
            Summary = summary
                ?? throw new ArgumentNullException(nameof(summary));
            Resources = resources
                ?? throw new ArgumentNullException(nameof(resources));
            ArgumentNullException.ThrowIfNull(documents);
            if (string.IsNullOrWhiteSpace(currencyCode))
            {
                throw new ArgumentException(
                    "Explicit currency required.",
                    nameof(currencyCode));
            }
            // Accepts 0 through 6 inclusive, so -1 or 7 throws.
            if (amountDecimals < 0 || amountDecimals > 6)
            {
                throw new ArgumentOutOfRangeException(nameof(amountDecimals));
            }

            // Two options with Number 3 would throw, so each number identifies exactly one choice.
            if (documents.GroupBy(d => d.Number)
                .Any(g => g.Count() > 1))
            {
                throw new ArgumentException(
                    "Document choices require unique numbers.",
                    nameof(documents));
            }

            // A null label is stored as empty text, and " USD " is stored as "USD".
            ScopeLabel = scopeLabel ?? "";
            CurrencyCode = currencyCode.Trim();
            AmountDecimals = amountDecimals;
            SelectedDocumentNumber = selectedDocumentNumber;
            // Ambiguous options may omit a date, but every other option must have one before it
            // can be truncated below.
            if (documents.Any(d =>
                !d.IsAmbiguous && !d.Date.HasValue))
            {
                throw new ArgumentException(
                    "Unambiguous document choices require a date.",
                    nameof(documents));
            }

            // Copies into a new array so later changes to the caller's list do not show, and keeps
            // only the day part, so a 14:30 value becomes midnight of that day.
            Documents = Array.AsReadOnly(documents
                .Select(d => d with
                {
                    Date = d.IsAmbiguous
                        ? null
                        : d.Date!.Value.Date,
                })
                .ToArray());
            // The copy always uses ordinal keys, so lookups are case-sensitive whatever comparer
            // the caller's dictionary used.
            OriginLabelsByPath = new ReadOnlyDictionary<string, string>(
                originLabelsByPath == null
                    ? new Dictionary<string, string>(
                        StringComparer.Ordinal)
                    : originLabelsByPath.ToDictionary(
                        p => p.Key,
                        p => p.Value,
                        StringComparer.Ordinal));
        }
    }

    /// <summary>
    /// Every callback defaults to null, so a caller supplies only the actions it supports.
    /// </summary>
    public sealed record PlanningScopePanelCallbacks(
        Action<int?>? SelectPaymentDocument = null,
        Action<int>? OpenPaymentDocument = null,
        Func<PlanningResourceNavigation, bool>? ViewBudgetItem = null,
        Action? Refresh = null);
}
