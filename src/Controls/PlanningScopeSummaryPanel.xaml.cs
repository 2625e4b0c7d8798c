/*
 * Shows one prepared planning snapshot as read-only text and grids across budget, progress,
 * certificate and resource tabs. Present stores the snapshot and a callbacks record, then Render
 * fills every section. A null snapshot leaves nothing to render, and a null callback disables the
 * control that would use it. Choosing a payment document, opening it, refreshing or viewing a
 * budget item is passed to the host through those callbacks. The _presenting flag makes the
 * selection and text handlers ignore changes made while Render or Clear rebuilds the controls. A
 * chosen document stays pending until the host calls Present again, and language changes trigger a
 * rerender only while the panel is loaded.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Controls
{
    /// <summary>
    /// Host-neutral, read-only presentation of one prepared planning snapshot.
    /// The panel owns only visual state; all context, selection, refresh and
    /// validation decisions remain with its Revit-side host.
    /// </summary>
    public partial class PlanningScopeSummaryPanel : UserControl
    {
        /// <summary>
        /// Null until Present runs and again after Clear. Render and RenderResources return early
        /// on null, and the event handlers ignore input.
        /// </summary>
        private PlanningScopePanelSnapshot _snapshot;
        /// <summary>
        /// Starts as an all-null record so checks such as _callbacks.Refresh != null work before
        /// Present without testing the record itself for null.
        /// </summary>
        private PlanningScopePanelCallbacks _callbacks = new PlanningScopePanelCallbacks(null, null, null, null);
        /// <summary>
        /// Starts true so selection or text events raised while InitializeComponent builds the XAML
        /// are ignored. The constructor clears it at its end.
        /// </summary>
        private bool _presenting = true;
        /// <summary>
        /// Set when the user picks a document and cleared by Present or Clear. While it is set, the
        /// certificate shows a loading message, the open button stays disabled and language changes
        /// do not rerender.
        /// </summary>
        private bool _documentPending;
        /// <summary>
        /// Keeps the language subscription to one handler, because WPF can raise Loaded and
        /// Unloaded more than once for the same control.
        /// </summary>
        private bool _subscribed;

        /// <summary>True while keyboard focus is within this panel or its document selector is open.</summary>
        public bool OwnsKeyboardFocus => IsKeyboardFocusWithin || PaymentDocumentCombo.IsDropDownOpen;

        /// <summary>
        /// These row records hold preformatted display strings, so the grids only show text and
        /// never format model values themselves.
        /// </summary>
        private sealed record AmountRow(string Label, string Value);
        /// <summary>
        /// A null Number is the automatic entry. Enabled is false for ambiguous or unavailable
        /// documents, and the change handler does not pass such choices to the host.
        /// </summary>
        private sealed record PaymentChoice(int? Number, string Text, bool Enabled = true);
        /// <summary>
        /// Type null with PercentageOnly false means all resources. When PercentageOnly is true,
        /// Type is ignored and only percentage groups are kept.
        /// </summary>
        private sealed record KindChoice(ResourceType? Type, bool PercentageOnly, string Text);
        private sealed record CertificateCoverageRow(string Label, string Basis, string Accumulated, string Period);
        private sealed record UnmatchedRow(string Code, string Name, string Reason, string Accumulated, string Period);
        /// <summary>
        /// Source keeps the model group, so the selection can be restored by key and its
        /// occurrences listed. IsPercentage drives the percentage filter.
        /// </summary>
        private sealed record ResourceRow(PlanningResourceGroup Source, string Code, string Name,
            string Kind, string Unit, string Quantity, string Cost, string Notice, bool IsPercentage);
        /// <summary>
        /// CanNavigate records whether a ViewBudgetItem callback existed when the row was built.
        /// The row is not refreshed if the callbacks change later.
        /// </summary>
        private sealed record OccurrenceRow(PlanningResourceOccurrence Source, PlanningResourceNavigation Navigation,
            string Origin, string ItemQuantity, string ResourceQuantity, string Percentage, string CalculationBase,
            string Cost, bool CanNavigate);
        private sealed record WithoutResourcesRow(PlanningResourceWithoutBreakdown Source,
            PlanningResourceNavigation Navigation, string Origin, string Cost, bool CanNavigate);

        public PlanningScopeSummaryPanel()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            // Handled in the preview (tunnelling) phase, so the panel sees editing keys before any
            // child grid or text box does.
            PreviewKeyDown += ProtectReadOnlyKeys;
            // From here on, user-driven selection and text changes reach their handlers.
            _presenting = false;
        }

        /// <summary>Renders one prepared context on the WPF dispatcher thread.</summary>
        public void Present(PlanningScopePanelSnapshot snapshot, PlanningScopePanelCallbacks callbacks)
        {
            // Throws when called off the control's dispatcher thread, because every step below
            // touches WPF elements.
            Dispatcher.VerifyAccess();
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentNullException.ThrowIfNull(callbacks);
            _snapshot = snapshot;
            _callbacks = callbacks;
            // A new snapshot is the host's answer to any pending document choice, so the loading
            // state ends here.
            _documentPending = false;
            Render();
        }

        /// <summary>Places a host-owned read-only distribution view in the fifth tab.</summary>
        /// <remarks>WPF visual elements are apartment-bound; passing null hides the tab.</remarks>
        public void SetDistributionContent(FrameworkElement content)
        {
            Dispatcher.VerifyAccess();
            DistributionHost.Content = content;
            // The tab is shown only while host content is present.
            DistributionTab.Visibility = content == null ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>Clears stale prepared data while keeping one optional retry action.</summary>
        public void ShowUnavailable(string localizedReason, Action refresh = null)
        {
            Dispatcher.VerifyAccess();
            // Clear resets the callbacks, so the retry-only callbacks must be set after it or they
            // would be wiped out.
            Clear();
            _callbacks = new PlanningScopePanelCallbacks(null, null, null, refresh);
            // Clear disabled this button, so it is re-enabled here only when a retry action was
            // given.
            RefreshButton.IsEnabled = refresh != null;
            NoticeText.Text = localizedReason ?? "";
            NoticeHost.Visibility = Visibility.Visible;
        }

        /// <summary>Removes stale values and resets the pending document state.</summary>
        public void Clear()
        {
            Dispatcher.VerifyAccess();
            // Nulling ItemsSource on the combos and clearing the search box raise SelectionChanged
            // and TextChanged. The flag makes those handlers return instead of rendering a
            // snapshot that no longer exists.
            _presenting = true;
            try
            {
                _snapshot = null;
                _callbacks = new PlanningScopePanelCallbacks(null, null, null, null);
                _documentPending = false;
                SetDistributionContent(null);
                // The tabs stay disabled until Render enables them for the next snapshot.
                SummaryTabs.IsEnabled = false;
                RefreshButton.IsEnabled = false;
                OpenPaymentButton.IsEnabled = false;
                PaymentDocumentCombo.ItemsSource = null;
                ResourceKindCombo.ItemsSource = null;
                ResourceSearchBox.Clear();
                foreach (DataGrid g in new[]
                {
                    BudgetCategoriesGrid, CertificateAmountsGrid, DocumentCoverageGrid,
                    UnmatchedRowsGrid, ResourcesGrid, OccurrencesGrid, WithoutResourcesGrid
                })
                    g.ItemsSource = null;
                foreach (var text in new[]
                {
                    ScopeLabelText, BudgetBasisText, DirectValueText, BudgetCoverageText,
                    ScheduledTitleText, ScheduledPercentText, ScheduledAmountText, ScheduledCoverageText,
                    RecordedPercentText, RecordedAmountText, RecordedCoverageText,
                    CertificateMessageText, CertificateBasisText, CertificatePercentText, CertificateCoverageText,
                    UnmatchedCoverageText, ResourcesValueText, ResourcesCoverageText, ResourcesCountText,
                    OccurrencesTitleText, ResourceOmissionsText, NoticeText
                })
                    text.Text = "";
                CertificateDataHost.Visibility = Visibility.Collapsed;
                NoticeHost.Visibility = Visibility.Collapsed;
            }
            finally
            {
                _presenting = false;
            }
        }

        private void Render()
        {
            if (_snapshot == null)
                return;
            var summary = _snapshot.Summary;
            // The current kind filter and the selected resource key are captured before
            // ItemsSource is replaced, so both survive a refresh or a language change.
            var oldKind = ResourceKindCombo.SelectedItem as KindChoice;
            var oldKey = (ResourcesGrid.SelectedItem as ResourceRow)?.Source.Key;
            // Suppresses handlers while the combos and grids are repopulated below. Only explicit
            // calls update dependent views during Render.
            _presenting = true;
            try
            {
                SummaryTabs.IsEnabled = true;
                RefreshButton.IsEnabled = _callbacks.Refresh != null;
                NoticeHost.Visibility = Visibility.Collapsed;

                ScopeLabelText.Text = _snapshot.ScopeLabel;
                BudgetBasisText.Text = T("L_Scope5D_BudgetBasis", _snapshot.CurrencyCode);
                DirectValueText.Text = Money(summary.Budget.Direct);
                BudgetCategoriesGrid.ItemsSource = new[]
                {
                    new AmountRow(T("L_Scope5D_Materials"), Money(summary.Budget.Material)),
                    new AmountRow(T("L_Scope5D_Labor"), Money(summary.Budget.Labor)),
                    new AmountRow(T("L_Scope5D_Equipment"), Money(summary.Budget.Equipment)),
                    new AmountRow(T("L_Scope5D_Subcontracts"), Money(summary.Budget.Subcontract)),
                    new AmountRow(T("L_Scope5D_Undistributed"), Money(summary.Budget.Undistributed))
                };
                // The arguments are total items, items with a unique identity and unknown task
                // ids. For example, 10 items, 8 unique and 1 unknown, with 2 ignored milestones,
                // give the coverage text for 10, 8 and 1, then a space and the milestone text for
                // 2.
                BudgetCoverageText.Text = T("L_Scope5D_BudgetCoverage", summary.Items.Count,
                    summary.Items.Count(i => i.Identity == PlanningScopeIdentity.Unique), summary.UnknownTaskIds.Count)
                    + MilestoneNotice(summary.IgnoredMilestoneIds.Count);

                ScheduledTitleText.Text = T("L_Scope5D_ScheduledAt", Date(summary.StatusDate));
                ShowProgress(summary.Scheduled, ScheduledPercentText, ScheduledAmountText, ScheduledCoverageText);
                ShowProgress(summary.Recorded, RecordedPercentText, RecordedAmountText, RecordedCoverageText);
                RenderDocumentChoices();
                RenderCertificate();

                var kinds = new[]
                {
                    new KindChoice(null, false, T("L_Scope5D_AllResources")),
                    new KindChoice(ResourceType.Material, false, T("L_Scope5D_Materials")),
                    new KindChoice(ResourceType.Labor, false, T("L_Scope5D_Labor")),
                    new KindChoice(ResourceType.Equipment, false, T("L_Scope5D_Equipment")),
                    new KindChoice(ResourceType.Subcontract, false, T("L_Scope5D_Subcontracts")),
                    new KindChoice(null, true, T("L_Scope5D_PercentageResources"))
                };
                ResourceKindCombo.ItemsSource = kinds;
                // Matching is by Type and PercentageOnly, not record equality, because Text is
                // part of record equality and changes with language. The "all" and "percentage"
                // entries both have a null Type and differ only in PercentageOnly. If nothing
                // matches, the "all" entry is used.
                ResourceKindCombo.SelectedItem = kinds.FirstOrDefault(k =>
                    k.Type == oldKind?.Type && k.PercentageOnly == (oldKind?.PercentageOnly ?? false)) ?? kinds[0];
                RenderResourceCoverage();
                // Passing the previous key lets RenderResources reselect the same group if it is
                // still visible after filtering.
                RenderResources(oldKey);
            }
            finally
            {
                _presenting = false;
            }
        }

        private void ShowProgress(PlanningScopeProgress value, TextBlock percent,
                                  TextBlock amount, TextBlock coverage)
        {
            // A percentage is shown only for complete progress. Partial progress passes null,
            // which Percent turns into the not-calculable text.
            percent.Text = Percent(value.Complete ? value.Percent : null);
            // Complete progress shows the full total. Partial progress shows only the covered
            // subtotal, labelled as such.
            amount.Text = value.Complete
                ? Money(value.TotalAmount)
                : T("L_Scope5D_CoveredSubtotal", Money(value.CoveredAmount));
            coverage.Text = T(value.Complete ? "L_Scope5D_ProgressComplete" : "L_Scope5D_ProgressPartial",
                value.CoveredItems, value.RequiredItems, Money(value.CoveredCost));
        }

        private void RenderDocumentChoices()
        {
            var s = _snapshot;
            // The automatic entry always comes first and carries a null number. It is labelled
            // with the snapshot's status date.
            var choices = new List<PaymentChoice>
                { new PaymentChoice(null, T("L_Scope5D_AutomaticDocument", Date(s.Summary.StatusDate))) };
            // Newest documents come first, and ties on date are ordered by higher number first.
            // Ambiguous documents are listed but disabled, and their label does not use the date.
            choices.AddRange(s.Documents.OrderByDescending(d => d.Date).ThenByDescending(d => d.Number)
                .Select(d => new PaymentChoice(d.Number,
                    d.IsAmbiguous ? T("L_Scope5D_DocumentAmbiguous", d.Number)
                                  : T("L_Scope5D_DocumentChoice", d.Number, Date(d.Date.Value)),
                    !d.IsAmbiguous)));
            // If the host's selected number is not among the documents, a disabled "unavailable"
            // entry is added so the selector can still show the current selection.
            if (s.SelectedDocumentNumber.HasValue &&
                !choices.Any(c => c.Number == s.SelectedDocumentNumber.Value))
                choices.Add(new PaymentChoice(s.SelectedDocumentNumber.Value,
                    T("L_Scope5D_DocumentUnavailable", s.SelectedDocumentNumber.Value), false));
            PaymentDocumentCombo.ItemsSource = choices;
            // Uses lifted int? equality, so a null SelectedDocumentNumber selects the automatic
            // entry and a number selects its matching entry.
            PaymentDocumentCombo.SelectedItem = choices.Single(c => c.Number == s.SelectedDocumentNumber);
            PaymentDocumentCombo.IsEnabled = _callbacks.SelectPaymentDocument != null;
        }

        private void RenderCertificate()
        {
            var c = _snapshot.Summary.Certification;
            // The certificate body starts hidden. Only the complete verified path at the end of
            // this method shows it.
            CertificateDataHost.Visibility = Visibility.Collapsed;
            // These are the same conditions OpenPayment_Click checks again: not pending, a
            // document number present, that number not ambiguous, and an open callback supplied.
            OpenPaymentButton.IsEnabled = !_documentPending && c.DocumentNumber.HasValue
                && !_snapshot.Documents.Any(d => d.Number == c.DocumentNumber && d.IsAmbiguous)
                && _callbacks.OpenPaymentDocument != null;
            // The grids are cleared first, so an early return below does not leave rows from the
            // previous document visible.
            CertificateAmountsGrid.ItemsSource = null;
            DocumentCoverageGrid.ItemsSource = null;
            UnmatchedRowsGrid.ItemsSource = null;
            if (_documentPending)
            {
                CertificateMessageText.Text = T("L_Scope5D_DocumentLoading");
                return;
            }
            // Any status value not listed here falls back to the unverifiable message.
            CertificateMessageText.Text = c.Status switch
            {
                PlanningCertificateStatus.NoEligibleDocument => T("L_Scope5D_NoEligibleDocument"),
                PlanningCertificateStatus.IneligibleSelection => T("L_Scope5D_IneligibleDocument"),
                PlanningCertificateStatus.UnverifiableAmounts => T("L_Scope5D_UnverifiableDocument"),
                PlanningCertificateStatus.InvalidNumericAmounts => T("L_Scope5D_InvalidAmounts"),
                PlanningCertificateStatus.Verified => T("L_Scope5D_VerifiedDocument"),
                _ => T("L_Scope5D_UnverifiableDocument")
            };
            if (c.Status != PlanningCertificateStatus.Verified)
                return;
            var scope = c.Scope;
            var document = c.Document;
            var outside = c.OutsideScope;
            var unmatched = c.Unmatched;
            // A verified status without its amount sets, date or number is still reported as
            // unverifiable rather than partly shown.
            if (scope == null || document == null || outside == null || unmatched == null ||
                !c.DocumentDate.HasValue || !c.DocumentNumber.HasValue)
            {
                CertificateMessageText.Text = T("L_Scope5D_UnverifiableDocument");
                return;
            }

            CertificateBasisText.Text = T("L_Scope5D_CertificateBasis", c.DocumentNumber.Value,
                Date(c.DocumentDate.Value), Money(scope.Basis));
            // As with progress, the scope percentage appears only when the certificate is
            // complete.
            CertificatePercentText.Text = Percent(c.Complete ? c.ScopePercent : null);
            CertificateAmountsGrid.ItemsSource = new[]
            {
                new AmountRow(T("L_Scope5D_FrozenBasis"), Money(scope.Basis)),
                new AmountRow(T("L_Scope5D_Accumulated"), Money(scope.Accumulated)),
                new AmountRow(T("L_Scope5D_Previous"), Money(scope.Previous)),
                new AmountRow(T("L_Scope5D_Period"), Money(scope.Period))
            };
            // Only rows attributed as Unmatched are counted and listed below. The array is reused
            // for both the count and the grid.
            var unmatchedRows = c.Rows.Where(r => r.Attribution == PlanningCertificateAttribution.Unmatched).ToArray();
            // The partial or complete text receives the number of scope items with no target row
            // and the number of unmatched rows.
            CertificateCoverageText.Text = T(c.Complete ? "L_Scope5D_CertificateComplete" : "L_Scope5D_CertificatePartial",
                c.ScopeItemsWithoutTargetRow.Count, unmatchedRows.Length);
            DocumentCoverageGrid.ItemsSource = new[]
            {
                CoverageRow("L_Scope5D_DocumentTotal", document),
                CoverageRow("L_Scope5D_CurrentScope", scope),
                CoverageRow("L_Scope5D_OutsideScope", outside),
                CoverageRow("L_Scope5D_Unmatched", unmatched)
            };
            UnmatchedCoverageText.Text = T("L_Scope5D_UnmatchedCount", unmatchedRows.Length);
            UnmatchedRowsGrid.ItemsSource = unmatchedRows.Select(r => new UnmatchedRow(
                EmptyCode(r.FrozenCode), r.FrozenName, IdentityReason(r.IdentityIssue),
                Money(r.Amounts.Accumulated), Money(r.Amounts.Period))).ToArray();
            // The unmatched grid is hidden when there are no unmatched rows. The count text above
            // still reports zero.
            UnmatchedRowsGrid.Visibility = unmatchedRows.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
            CertificateDataHost.Visibility = Visibility.Visible;
        }

        private CertificateCoverageRow CoverageRow(string key, PlanningCertificateAmounts a)
        {
            return new CertificateCoverageRow(T(key), Money(a.Basis), Money(a.Accumulated), Money(a.Period));
        }

        private void RenderResourceCoverage()
        {
            var r = _snapshot.Resources;
            ResourcesValueText.Text = T("L_Scope5D_ResourcesValue", Money(r.ResourceCost));
            ResourcesCoverageText.Text = T("L_Scope5D_ResourcesCoverage", r.IncludedItemCount,
                r.GlobalItemCount, r.UnknownTaskIds.Count) + MilestoneNotice(r.IgnoredMilestoneIds.Count);
            // The notices are a fixed filter hint, an identity coverage line and a
            // without-breakdown line. One line per scoped identity omission follows them.
            var notices = new List<string>
            {
                T("L_Scope5D_ResourcesLocalFiltersHint"),
                T("L_Scope5D_ResourceIdentityCoverage", r.GlobalIdentityIssues.Count,
                    r.ScopedIdentityOmissions.Count, Money(r.OmittedIdentityResourceCost)),
                T("L_Scope5D_ResourcesWithoutBreakdown", r.ItemsWithoutResources.Count,
                    Money(r.CostWithoutResources))
            };
            // The missing-id problem gets its own label. Every other problem is labelled as a
            // duplicate id.
            notices.AddRange(r.ScopedIdentityOmissions.Select(o => T("L_Scope5D_OmittedItem",
                Origin(o.Identity.ItemPath),
                T(o.Identity.Problem == PlanningResourceIdentityProblem.MissingItemId
                    ? "L_Scope5D_MissingId"
                    : "L_Scope5D_DuplicateId"),
                Money(o.ResourceCost), Money(o.CostWithoutResources))));
            ResourceOmissionsText.Text = string.Join(Environment.NewLine, notices);
            // Navigation is allowed only if a ViewBudgetItem callback is present when this runs.
            WithoutResourcesGrid.ItemsSource = r.ItemsWithoutResources.Select(i =>
                new WithoutResourcesRow(i, i.Navigation, Origin(i.Navigation.ItemPath),
                    Money(i.Cost), _callbacks.ViewBudgetItem != null)).ToArray();
            WithoutResourcesGrid.Visibility = r.ItemsWithoutResources.Count == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void RenderResources(PlanningResourceGroupKey preserveKey = null)
        {
            if (_snapshot == null)
                return;
            // A null kind, for example after Clear, applies no kind filter.
            var kind = ResourceKindCombo.SelectedItem as KindChoice;
            // The search text is trimmed, and an empty result applies no search filter.
            var search = ResourceSearchBox.Text.Trim();
            ResourceRow[] rows = _snapshot.Resources.Groups
                .Select(g =>
                {
                    // A group counts as a percentage group if any of its occurrences is a
                    // percentage.
                    var percentage = g.Occurrences.Where(o => o.IsPercentage).ToArray();
                    var isPercentage = percentage.Length > 0;
                    var notices = new List<string>();
                    if (g.HasCodeDivergence)
                        notices.Add(T("L_Scope5D_CodeDivergence"));
                    if (g.Occurrences.Any(o => o.PercentageFlagMismatch))
                        notices.Add(T("L_Scope5D_PercentageMismatch"));
                    // Percentages cannot be summed across occurrences. For example, a group with 5
                    // % and 3 % occurrences gets this notice and shows not-calculable as its
                    // quantity, while a single 5 % occurrence shows 5.00 % in a culture with . as
                    // decimal separator.
                    if (isPercentage && g.Occurrences.Count != 1)
                        notices.Add(T("L_Scope5D_PercentageAggregationInvalid"));
                    string quantity = isPercentage
                        ? (g.Occurrences.Count == 1 ? Percent(percentage[0].Percentage)
                                                    : T("L_Scope5D_NotCalculable"))
                        : Number(g.BudgetQuantity);
                    // Percentage groups show a per-occurrence label instead of their resource
                    // type. The search below therefore matches that label for them.
                    return new ResourceRow(g, EmptyCode(g.DisplayCode), g.Name,
                        isPercentage ? T("L_Scope5D_PercentagePerOccurrence") : TypeLabel(g.Key.ResourceType),
                        g.Unit, quantity, Money(g.Cost), string.Join(" · ", notices), isPercentage);
                })
                .Where(r =>
                    kind == null ||
                    (kind.PercentageOnly ? r.IsPercentage
                                         : (!kind.Type.HasValue || r.Source.Key.ResourceType == kind.Type.Value)))
                .Where(r => search.Length == 0 || Contains(r.Code, search) || Contains(r.Name, search)
                    || Contains(r.Unit, search) || Contains(r.Kind, search))
                .ToArray();
            ResourcesGrid.ItemsSource = rows;
            // Shows the visible row count against the total group count, for example 3 of 12 after
            // filtering.
            ResourcesCountText.Text = T("L_Scope5D_ResourceGroupCount", rows.Length,
                _snapshot.Resources.Groups.Count);
            // If the preserved group was filtered out, no row is selected and the occurrences list
            // shows its prompt.
            ResourcesGrid.SelectedItem = preserveKey == null ? null
                : rows.FirstOrDefault(r => r.Source.Key == preserveKey);
            // Called explicitly because Resource_Changed returns early while Render has
            // _presenting set.
            RenderOccurrences(ResourcesGrid.SelectedItem as ResourceRow);
        }

        private void RenderOccurrences(ResourceRow row)
        {
            // With no selected group, the title prompts for a selection and the grid is emptied.
            if (row == null)
            {
                OccurrencesTitleText.Text = T("L_Scope5D_SelectResource");
                OccurrencesGrid.ItemsSource = null;
                return;
            }
            OccurrencesTitleText.Text = T("L_Scope5D_OccurrencesTitle", row.Name, row.Source.Occurrences.Count);
            // The percentage and calculation-base columns are filled only for percentage
            // occurrences. Other occurrences show a not-applicable label.
            OccurrencesGrid.ItemsSource = row.Source.Occurrences.Select(o =>
                new OccurrenceRow(o, o.Navigation, Origin(o.Navigation.ItemPath), Number(o.ItemQuantity),
                    Number(o.ResourceQuantity), o.IsPercentage ? Percent(o.Percentage) : T("L_Scope5D_NotApplicable"),
                    o.IsPercentage
                        ? T("L_Scope5D_PercentageBase", o.CalculationBase, Money(o.CalculationBasePerItemUnit))
                        : T("L_Scope5D_NotApplicable"),
                    Money(o.Cost), _callbacks.ViewBudgetItem != null)).ToArray();
        }

        private void PaymentDocument_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Ignores selection changes made by Render or Clear, so only user choices reach the
            // host.
            if (_presenting || _snapshot == null)
                return;
            // Disabled choices are not sent to the host. The selector keeps showing the clicked
            // entry until the next Present.
            if (!(PaymentDocumentCombo.SelectedItem is PaymentChoice choice) || !choice.Enabled ||
                _callbacks.SelectPaymentDocument == null)
                return;
            // Marks the choice pending and redraws the certificate before calling the host, so the
            // loading state shows while the host prepares a new snapshot.
            _documentPending = true;
            RenderCertificate();
            _callbacks.SelectPaymentDocument(choice.Number);
        }

        private void OpenPayment_Click(object sender, RoutedEventArgs e)
        {
            int? number = _snapshot?.Summary.Certification.DocumentNumber;
            // Repeats the enabling test from RenderCertificate, so a stale enabled state cannot
            // open a pending or ambiguous document.
            if (!_documentPending && number.HasValue && !_snapshot.Documents.Any(d => d.Number == number && d.IsAmbiguous))
                _callbacks.OpenPaymentDocument?.Invoke(number.Value);
        }

        private void Refresh_Click(object sender, RoutedEventArgs e) => _callbacks.Refresh?.Invoke();

        private void ResourceSearch_Changed(object sender, TextChangedEventArgs e)
        {
            // Keeps the current selection when the search text changes, if that row still matches.
            if (!_presenting)
                RenderResources((ResourcesGrid.SelectedItem as ResourceRow)?.Source.Key);
        }
        private void ResourceKind_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Keeps the current selection when the kind filter changes, if that row still matches.
            if (!_presenting)
                RenderResources((ResourcesGrid.SelectedItem as ResourceRow)?.Source.Key);
        }
        private void Resource_Changed(object sender, SelectionChangedEventArgs e)
        {
            // Updates only the occurrences list, leaving the resource grid untouched.
            if (!_presenting)
                RenderOccurrences(ResourcesGrid.SelectedItem as ResourceRow);
        }

        private void ViewItem_Click(object sender, RoutedEventArgs e)
        {
            // Acts only for a Button whose Tag holds a navigation target, and only when the host
            // supplied a view callback.
            if (sender is not Button { Tag: PlanningResourceNavigation navigation } || _callbacks.ViewBudgetItem == null)
                return;
            // A false result means the origin no longer matches the model, so a stale-origin
            // notice is shown instead.
            if (!_callbacks.ViewBudgetItem(navigation))
            {
                NoticeText.Text = T("L_Scope5D_StaleOrigin");
                NoticeHost.Visibility = Visibility.Visible;
            }
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Subscribes once per load. Unloading removes the handler, so the event does not keep
            // calling a panel that is no longer shown.
            if (_subscribed) return;
            L10n.LanguageChanged += LanguageChanged;
            _subscribed = true;
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            if (!_subscribed) return;
            L10n.LanguageChanged -= LanguageChanged;
            _subscribed = false;
        }

        private void LanguageChanged()
        {
            // The language event can be raised on another thread, so the handler re-queues itself
            // onto the dispatcher.
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.BeginInvoke((Action)LanguageChanged);
                return;
            }
            // Rendering now would reset the selector to the old snapshot's selection and lose the
            // user's pending choice. The next Present renders in the new language anyway.
            if (_documentPending)
                return;
            Render();
        }

        private static void ProtectReadOnlyKeys(object sender, KeyEventArgs e)
        {
            // F2 (begin edit) and Ctrl+Z or Ctrl+Y (undo and redo) are swallowed everywhere.
            bool control = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
            if (e.Key == Key.F2 || control && (e.Key == Key.Z || e.Key == Key.Y))
                e.Handled = true;
            // Delete is blocked except in text boxes, so the search box stays editable while grid
            // rows cannot be deleted.
            if (e.Key == Key.Delete && Keyboard.FocusedElement is not TextBox)
                e.Handled = true;
        }

        private string Origin(string path)
        {
            // Falls back to the unnamed-origin text when there is no snapshot, the path is unknown
            // or the label is blank.
            return _snapshot != null && _snapshot.OriginLabelsByPath.TryGetValue(path, out var label) && !string.IsNullOrWhiteSpace(label)
                ? label
                : T("L_Scope5D_UnnamedOrigin");
        }
        private static string EmptyCode(string code) => string.IsNullOrWhiteSpace(code) ? T("L_Scope5D_NoCode") : code;
        private string Money(double? amount)
        {
            // Null or non-finite amounts show not-calculable. For example, 1234.5 with 2 decimals
            // and currency EUR gives 1,234.50 EUR in a culture using , and . separators.
            return amount.HasValue && double.IsFinite(amount.Value)
                ? amount.Value.ToString("N" + (_snapshot?.AmountDecimals ?? 2), CultureInfo.CurrentCulture)
                  + " " + _snapshot.CurrencyCode
                : T("L_Scope5D_NotCalculable");
        }
        /// <summary>
        /// Quantities always use three decimals, so 2.5 becomes 2.500 in such a culture.
        /// </summary>
        private static string Number(double? value) => value.HasValue && double.IsFinite(value.Value)
            ? value.Value.ToString("N3", CultureInfo.CurrentCulture)
            : T("L_Scope5D_NotCalculable");
        private static string Percent(double? value) => value.HasValue && double.IsFinite(value.Value)
            ? value.Value.ToString("N2", CultureInfo.CurrentCulture) + " %"
            : T("L_Scope5D_NotCalculable");
        /// <summary>
        /// Uses the current culture's short date pattern.
        /// </summary>
        private static string Date(DateTime date) => date.ToString("d", CultureInfo.CurrentCulture);
        /// <summary>
        /// Ignores case and diacritics, so a search for cafe matches Café.
        /// </summary>
        private static bool Contains(string source, string value)
            => CultureInfo.CurrentCulture.CompareInfo.IndexOf(source, value,
                   CompareOptions.IgnoreCase | CompareOptions.IgnoreNonSpace) >= 0;
        /// <summary>
        /// Text is formatted only when arguments are given, so braces in texts without arguments
        /// are not parsed as placeholders.
        /// </summary>
        private static string T(string key, params object[] args)
        {
            var text = L10n.Get(key);
            return args.Length == 0 ? text : string.Format(CultureInfo.CurrentCulture, text, args);
        }
        private static string MilestoneNotice(int count)
        {
            // Returns an empty string for zero. Otherwise it returns the notice with a leading
            // space, ready to append to coverage text.
            return count == 0 ? "" : " " + T("L_Scope5D_MilestonesExcluded", count);
        }
        private static string TypeLabel(ResourceType type)
        {
            // Resource types not listed here get the unknown-type label.
            return T(type switch
            {
                ResourceType.Material => "L_Scope5D_Materials",
                ResourceType.Labor => "L_Scope5D_Labor",
                ResourceType.Equipment => "L_Scope5D_Equipment",
                ResourceType.Subcontract => "L_Scope5D_Subcontracts",
                _ => "L_Scope5D_UnknownType"
            });
        }
        private static string IdentityReason(PlanningCertificateIdentityIssue issue)
        {
            // Issues not listed here get the generic unattributable-row label.
            return T(issue switch
            {
                PlanningCertificateIdentityIssue.MissingDocumentId => "L_Scope5D_MissingDocumentId",
                PlanningCertificateIdentityIssue.DuplicateDocumentId => "L_Scope5D_DuplicateDocumentId",
                PlanningCertificateIdentityIssue.MissingCurrentItem => "L_Scope5D_MissingCurrentItem",
                PlanningCertificateIdentityIssue.DuplicateCurrentItem => "L_Scope5D_DuplicateCurrentItem",
                _ => "L_Scope5D_UnattributableRow"
            });
        }
    }
}
