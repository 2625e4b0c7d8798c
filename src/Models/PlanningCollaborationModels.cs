/*
 * Holds immutable snapshots for comparing planning scenarios: review tokens, validation results
 * and diagnostics, single proposal alternatives, per-scenario result columns, and the comparison
 * that groups those columns. Constructors check required inputs and build their own copies of
 * collections and records, so a caller changing its lists afterwards does not change a stored
 * snapshot. Record copies made with `with { }` are shallow, so objects they point to stay shared.
 * A comparison wraps its columns in their given order under one project, scenario group and base
 * revision.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace Bribenia.Models
{
    /// <summary>
    /// As a positional record it compares by value: two tokens are equal only when the revision,
    /// proposal id and both hashes all match.
    /// </summary>
    public sealed record PlanningReviewToken(
        PlanningRevision BaseRevision,
        string ProposalId,
        string AcceptedPatchHash,
        string PreviewHash);

    public sealed record PlanningReviewValidationResult(
        PlanningReviewStatus Status,
        string Diagnostic);

    /// <summary>
    /// When not given, ItemIndex defaults to -1, the strings default to empty and PatchKind to
    /// null.
    /// </summary>
    public sealed record PlanningScenarioDiagnostic(
        PlanningScenarioDiagnosticKind Kind,
        string StableId = "",
        int ItemIndex = -1,
        string Detail = "",
        PlanningPatchDiagnosticKind? PatchKind = null);

    /// <summary>
    /// One named proposal within a scenario group, holding its own copy of the patch resolution and
    /// the base revision it was resolved against.
    /// </summary>
    public sealed class PlanningScenarioAlternative
    {
        public string ProjectId { get; }
        public string ScenarioGroup { get; }
        public string ProposalId { get; }
        public string Label { get; }
        public PlanningPatchResolution Resolution { get; }
        public PlanningRevision BaseRevision { get; }

        public PlanningScenarioAlternative(
            string projectId,
            string scenarioGroup,
            string proposalId,
            string label,
            PlanningPatchResolution resolution,
            PlanningRevision baseRevision)
        {
            // Whitespace-only identities count as missing and throw, while a null label is
            // accepted and stored as an empty string.
            if (string.IsNullOrWhiteSpace(projectId))
                throw new ArgumentException("Project identity is required.", nameof(projectId));
            if (string.IsNullOrWhiteSpace(scenarioGroup))
                throw new ArgumentException("Scenario group is required.", nameof(scenarioGroup));
            if (string.IsNullOrWhiteSpace(proposalId))
                throw new ArgumentException("Proposal identity is required.", nameof(proposalId));
            ArgumentNullException.ThrowIfNull(resolution);
            ArgumentNullException.ThrowIfNull(baseRevision);

            ProjectId = projectId;
            ScenarioGroup = scenarioGroup;
            ProposalId = proposalId;
            Label = label ?? "";
            // The resolution is rebuilt so later changes to the caller's patch or diagnostic
            // sequences do not reach this alternative.
            Resolution = CloneResolution(resolution);
            // `with { }` gives a new record instance, but any reference-typed members inside it
            // are still shared with the caller's revision.
            BaseRevision = baseRevision with { };
        }

        /// <summary>
        /// Patches and diagnostics are copied one by one, while Coverage and CalendarPatch are
        /// passed through unchanged.
        /// </summary>
        private static PlanningPatchResolution CloneResolution(PlanningPatchResolution source)
        {
            return new PlanningPatchResolution(
                source.Patches.Select(ClonePatch),
                source.Diagnostics.Select(CloneDiagnostic),
                source.Coverage,
                source.CalendarPatch);
        }

        private static PlanningTaskPatch ClonePatch(PlanningTaskPatch patch)
        {
            var predecessors = patch.Predecessors;
            // The list is rebuilt only when the change is specified and carries a list; an
            // unspecified change or a change set to null is kept as it is.
            if (predecessors.IsSpecified && predecessors.Value != null)
            {
                predecessors = FieldChange<IReadOnlyList<StableDependency>>.Set(
                    Array.AsReadOnly(predecessors.Value.Select(value => value with { }).ToArray()));
            }
            // Every other field of the patch is copied shallowly by the record's `with`
            // expression.
            return patch with { Predecessors = predecessors };
        }

        private static PlanningPatchDiagnostic CloneDiagnostic(PlanningPatchDiagnostic value) => value with { };
    }

    /// <summary>
    /// One column of a scenario comparison, either the current plan or a proposal, with its copied
    /// entries, optional calendar, nullable metrics, diagnostics and the two hashes.
    /// </summary>
    public sealed class PlanningScenarioColumn
    {
        public bool IsCurrent { get; }
        public string ProposalId { get; }
        public string Label { get; }
        public PlanningRevision BaseRevision { get; }
        public PlanningPatchCoverage Coverage { get; }
        public IReadOnlyList<PlanningEntry> Entries { get; }
        public WorkCalendar? Calendar { get; }
        public DateTime? EndDate { get; }
        public int? DeltaWorkDays { get; }
        public int? PeakWorkers { get; }
        public double? DeltaGg { get; }
        public double? GgPerWorkDay { get; }
        public double? PeakBillingAmount { get; }
        public DateTime? PeakBillingMonth { get; }
        public string CurrencyCode { get; }
        public IReadOnlyList<PlanningScenarioDiagnostic> Diagnostics { get; }
        public string AcceptedPatchHash { get; }
        public string PreviewHash { get; }

        public PlanningScenarioColumn(
            bool isCurrent,
            string proposalId,
            string label,
            PlanningRevision baseRevision,
            PlanningPatchCoverage coverage,
            IEnumerable<PlanningEntry> entries,
            WorkCalendar? calendar,
            DateTime? endDate,
            int? deltaWorkDays,
            int? peakWorkers,
            double? deltaGg,
            double? ggPerWorkDay,
            double? peakBillingAmount,
            DateTime? peakBillingMonth,
            string currencyCode,
            IEnumerable<PlanningScenarioDiagnostic> diagnostics,
            string acceptedPatchHash,
            string previewHash)
        {
            // Only the revision, entries and diagnostics are null-checked; proposalId,
            // currencyCode and the hashes are stored as given, and a null label becomes an empty
            // string.
            ArgumentNullException.ThrowIfNull(baseRevision);
            ArgumentNullException.ThrowIfNull(entries);
            ArgumentNullException.ThrowIfNull(diagnostics);
            IsCurrent = isCurrent;
            ProposalId = proposalId;
            Label = label ?? "";
            BaseRevision = baseRevision;
            Coverage = coverage;
            // Each entry is copied into a fixed array, so the column does not follow later edits
            // to the source entries.
            Entries = new ReadOnlyCollection<PlanningEntry>(entries.Select(CloneEntry).ToArray());
            Calendar = calendar == null ? null : CloneCalendar(calendar);
            // Only the date part is kept, so an end date of 17:30 on some day is stored as 00:00
            // on that same day; PeakBillingMonth is truncated the same way.
            EndDate = endDate?.Date;
            DeltaWorkDays = deltaWorkDays;
            PeakWorkers = peakWorkers;
            DeltaGg = deltaGg;
            GgPerWorkDay = ggPerWorkDay;
            PeakBillingAmount = peakBillingAmount;
            PeakBillingMonth = peakBillingMonth?.Date;
            CurrencyCode = currencyCode;
            Diagnostics = new ReadOnlyCollection<PlanningScenarioDiagnostic>(
                diagnostics.Select(value => value with { }).ToArray());
            AcceptedPatchHash = acceptedPatchHash;
            PreviewHash = previewHash;
        }

        /// <summary>
        /// Copies an entry field by field, except BudgetReference, which the copy always has as
        /// null.
        /// </summary>
        private static PlanningEntry CloneEntry(PlanningEntry source)
        {
            var clone = new PlanningEntry
            {
                CalendarHoursPerDay = source.CalendarHoursPerDay,
                RowId = source.RowId,
                StableId = source.StableId,
                ItemCode = source.ItemCode,
                Name = source.Name,
                Phase = source.Phase,
                IsSummary = source.IsSummary,
                IsMilestone = source.IsMilestone,
                AnchorStableId = source.AnchorStableId,
                Depth = source.Depth,
                Predecessors = source.Predecessors,
                ProgressPercent = source.ProgressPercent,
                BaselineStart = source.BaselineStart,
                BaselineEnd = source.BaselineEnd,
                StartDate = source.StartDate,
                EndDate = source.EndDate,
                HH = source.HH,
                IsManualDuration = source.IsManualDuration,
                Workers = source.Workers,
                Duration = source.Duration,
                IsCritical = source.IsCritical,
                LateStart = source.LateStart,
                LateEnd = source.LateEnd,
                TotalFloat = source.TotalFloat,
                Warning = source.Warning,
                HasDateCalculationError = source.HasDateCalculationError,
                BudgetReference = null,
            };
            // The date constraint and classification are copied through their setter methods, and
            // ParsedPredecessors gets new PredecessorLink objects so the copy never shares that
            // list or its links with the source.
            clone.SetDateConstraint(source.DateConstraint, source.ConstraintDate);
            clone.DeadlineDate = source.DeadlineDate;
            clone.SetClassification(source.Zone, source.Stage);
            clone.ParsedPredecessors = source.ParsedPredecessors
                .Select(value => new PredecessorLink
                {
                    PredecessorId = value.PredecessorId,
                    Type = value.Type,
                    LagDays = value.LagDays,
                })
                .ToList();
            return clone;
        }

        /// <summary>
        /// Builds a new work-day set and a new holiday list, keeping only the date part of each
        /// custom holiday.
        /// </summary>
        private static WorkCalendar CloneCalendar(WorkCalendar source) => new()
        {
            ProjectStart = source.ProjectStart,
            HoursPerDay = source.HoursPerDay,
            WorkDays = source.WorkDays.ToHashSet(),
            CustomHolidays = source.CustomHolidays.Select(value => value.Date).ToList(),
            DisableAutoHolidays = source.DisableAutoHolidays,
        };
    }

    /// <summary>
    /// Groups scenario columns for one project and scenario group against a single base revision.
    /// </summary>
    public sealed class PlanningScenarioComparison
    {
        public string ProjectId { get; }
        public string ScenarioGroup { get; }
        public PlanningRevision BaseRevision { get; }
        public IReadOnlyList<PlanningScenarioColumn> Columns { get; }

        public PlanningScenarioComparison(
            string projectId,
            string scenarioGroup,
            PlanningRevision baseRevision,
            IEnumerable<PlanningScenarioColumn> columns)
        {
            ArgumentNullException.ThrowIfNull(baseRevision);
            ArgumentNullException.ThrowIfNull(columns);
            ProjectId = projectId;
            ScenarioGroup = scenarioGroup;
            BaseRevision = baseRevision;
            // The columns are placed in a fixed array in the order given; the column objects
            // themselves are not copied.
            Columns = new ReadOnlyCollection<PlanningScenarioColumn>(columns.ToArray());
        }
    }
}
