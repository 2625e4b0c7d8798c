/*
 * Compares a reviewed planning snapshot with one or more patch alternatives from a single scenario
 * group, and returns one column for the unpatched current plan followed by one column per
 * alternative in input order. Compare checks the inputs, then applies an empty patch set to get
 * the baseline and evaluates its finish date, crew peak and cashflow. It then applies each
 * alternative's patches to a fresh clone of the snapshot and measures the result against that
 * fixed baseline. The baseline calendar, cashflow table and work-day count are shared by every
 * alternative, so all deltas use one reference. Two SHA-256 hashes are built from canonical JSON:
 * one over the accepted patches and one over the resulting revision, coverage and diagnostics.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// Deterministic fixed-baseline comparison.
    /// </summary>
    public static class PlanningScenarioComparisonService
    {
        /// <summary>
        /// Throws ArgumentException for an empty list, for an alternative from another project or
        /// scenario group, for a repeated ProposalId, or for an alternative whose BaseRevision
        /// differs from the revision recomputed here. Cancellation is checked between the costly
        /// stages and before each alternative, so a cancelled call throws instead of returning a
        /// partial set of columns.
        /// </summary>
        public static PlanningScenarioComparison Compare(
            PlanningReviewSnapshot snapshot,
            IReadOnlyList<PlanningScenarioAlternative> alternatives,
            CancellationToken cancellationToken)
        {
            ArgumentNullException.ThrowIfNull(snapshot);
            ArgumentNullException.ThrowIfNull(alternatives);

            cancellationToken.ThrowIfCancellationRequested();

            if (alternatives.Count == 0)
                throw new ArgumentException("At least one scenario alternative is required.", nameof(alternatives));

            // The first alternative's group is the reference that every other alternative must
            // match, and it is carried into the result.
            var group = alternatives[0].ScenarioGroup;
            if (alternatives.Any(value => !StringComparer.Ordinal.Equals(value.ProjectId, snapshot.ProjectId)))
                throw new ArgumentException("Every alternative must belong to the reviewed project.", nameof(alternatives));

            if (alternatives.Any(value => !StringComparer.Ordinal.Equals(value.ScenarioGroup, group)))
                throw new ArgumentException("Every alternative must belong to the same scenario group.", nameof(alternatives));

            // Ordinal grouping treats IDs that differ only in letter case as distinct proposals.
            if (alternatives.GroupBy(value => value.ProposalId, StringComparer.Ordinal)
                .Any(value => value.Count() > 1))
            {
                throw new ArgumentException("Scenario proposal identities must be unique.", nameof(alternatives));
            }

            // The revision is recomputed from the snapshot instead of being taken from an
            // alternative. Every alternative must match its project, contract version and hash
            // exactly, so a proposal built against an older snapshot is rejected before any patch
            // is applied.
            var baseRevision = PlanningRevisionService.Compute(snapshot);
            if (alternatives.Any(value =>
                    !StringComparer.Ordinal.Equals(value.BaseRevision.ProjectId, baseRevision.ProjectId) ||
                    value.BaseRevision.ContractVersion != baseRevision.ContractVersion ||
                    !StringComparer.Ordinal.Equals(value.BaseRevision.Sha256, baseRevision.Sha256)))
            {
                throw new ArgumentException("Every alternative must target the exact reviewed revision.", nameof(alternatives));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Applying no task patches and no calendar patch to a clone produces the baseline
            // through the same applier path the alternatives use, so the current column and the
            // alternatives are scheduled by the same rules.
            var baseApplication = PlanningPatchApplier.ApplyToClone(snapshot, Array.Empty<PlanningTaskPatch>(), null);
            cancellationToken.ThrowIfCancellationRequested();

            // Without a valid baseline and calendar no alternative can be measured, so InvalidBase
            // returns empty columns that carry the applier's diagnostics.
            if (!baseApplication.IsValid || baseApplication.Calendar is null)
            {
                return InvalidBase(
                    snapshot,
                    alternatives,
                    baseRevision,
                    group,
                    baseApplication.Diagnostics,
                    cancellationToken);
            }

            var baseSchedule = EvaluateSchedule(baseApplication.Entries, baseApplication.Calendar);
            // True only when every snapshot task is a summary and every alternative has a calendar
            // patch with no task patches. In that case a baseline without a finish date is
            // allowed, because EvaluateSchedule finds no non-summary entries to finish. For
            // example, a project made only of summary rows, with two calendar-only alternatives,
            // continues with a null end date and a null delta in every column.
            var emptyPatchSet = snapshot.Tasks.All(task => task.Kind == PlanningTaskKind.Summary) &&
                alternatives.All(alternative => alternative.Resolution.CalendarPatch is not null &&
                    alternative.Resolution.Patches.Count == 0);

            // In any other case a missing baseline finish is reported as a schedule calculation
            // failure, and every column is returned empty.
            if (baseSchedule.EndDate is null && !emptyPatchSet)
            {
                return InvalidBase(
                    snapshot,
                    alternatives,
                    baseRevision,
                    group,
                    [new PlanningPatchDiagnostic(
                        PlanningPatchDiagnosticKind.ScheduleCalculationFailed, "", -1, "")],
                    cancellationToken);
            }

            // The base cashflow table is built once from the baseline schedule and reused as the
            // reference for every alternative's delta.
            CashflowBase? cashflowBase = null;
            var cashflowBaseUnavailable = false;
            if (snapshot.Cashflow is not null)
            {
                // Input building fails when any cost refers to a planning id that is not a
                // non-summary entry, or that refers to a milestone. An empty month table also
                // marks the base unavailable. When building already failed, cashflowBase is null,
                // the null-conditional comparison is false, and the flag stays true.
                cashflowBaseUnavailable = !TryBuildCashflowBase(
                    snapshot.Cashflow, baseSchedule.Entries, baseSchedule.Calendar, out cashflowBase);
                cashflowBaseUnavailable |= cashflowBase?.Table.Months.Count == 0;
            }

            // The current column's diagnostics begin with the baseline schedule diagnostics, and
            // EvaluateCurrentCashflow appends its own to this same list.
            var baseCashflowDiagnostics = new List<PlanningScenarioDiagnostic>(baseSchedule.Diagnostics);
            var baseCashflow = EvaluateCurrentCashflow(
                snapshot.Cashflow,
                cashflowBase,
                cashflowBaseUnavailable,
                baseCashflowDiagnostics);

            // The current column has no accepted patch hash, so the preview hash writes null for
            // it, and its coverage is always Complete.
            var baseHash = ComputePreviewHash(
                snapshot,
                baseRevision,
                baseSchedule.Entries,
                baseSchedule.Calendar,
                PlanningPatchCoverage.Complete,
                baseCashflowDiagnostics);

            // The current column is always first, has an empty label and a null proposal id, and
            // gets a zero day delta whenever the baseline has a finish date.
            var columns = new List<PlanningScenarioColumn>
            {
                BuildColumn(
                    isCurrent: true,
                    proposalId: null,
                    label: "",
                    baseRevision: baseRevision,
                    coverage: PlanningPatchCoverage.Complete,
                    schedule: baseSchedule,
                    deltaWorkDays: baseSchedule.EndDate is null ? null : 0,
                    cashflow: baseCashflow,
                    diagnostics: baseCashflowDiagnostics,
                    acceptedPatchHash: null,
                    previewHash: baseHash)
            };

            foreach (var alternative in alternatives)
            {
                cancellationToken.ThrowIfCancellationRequested();

                var resolution = alternative.Resolution;
                // The accepted patch hash is computed before the coverage check, so even invalid
                // columns carry it. It is null when the calendar patch fails validation.
                var acceptedPatchHash = ComputeAcceptedPatchHash(resolution.Patches, resolution.CalendarPatch);
                var diagnostics = ConvertDiagnostics(resolution.Diagnostics);
                // Alternatives whose resolution is already invalid are recorded without applying
                // their patches.
                if (resolution.Coverage == PlanningPatchCoverage.Invalid)
                {
                    columns.Add(InvalidAlternative(alternative, baseRevision, diagnostics, acceptedPatchHash));
                    continue;
                }

                // Each alternative is applied to its own clone of the snapshot, so one
                // alternative's patches never reach the next alternative or the baseline.
                var application = PlanningPatchApplier.ApplyToClone(
                    snapshot,
                    resolution.Patches,
                    resolution.CalendarPatch);
                cancellationToken.ThrowIfCancellationRequested();

                // Applier diagnostics are appended after the resolution diagnostics, so an invalid
                // column reports both.
                diagnostics.AddRange(ConvertDiagnostics(application.Diagnostics));
                if (!application.IsValid || application.Calendar is null)
                {
                    columns.Add(InvalidAlternative(alternative, baseRevision, diagnostics, acceptedPatchHash));
                    continue;
                }

                var schedule = EvaluateSchedule(application.Entries, application.Calendar);
                diagnostics.AddRange(schedule.Diagnostics);

                // The day delta is always counted on the baseline calendar, even when the
                // alternative patches the calendar, so every alternative is measured in the same
                // working days. It is null when either plan lacks a finish date, and that null
                // later makes the cashflow unavailable.
                int? deltaWorkDays = baseSchedule.EndDate is null || schedule.EndDate is null
                    ? null
                    : baseSchedule.Calendar.SignedWorkDaysBetween(baseSchedule.EndDate.Value, schedule.EndDate.Value);
                var cashflow = EvaluateAlternativeCashflow(
                    snapshot.Cashflow,
                    cashflowBase,
                    cashflowBaseUnavailable,
                    schedule,
                    deltaWorkDays,
                    diagnostics);
                // When a calendar patch exists, the preview hash uses the persistent calendar
                // rebuilt from that patch instead of the scheduling calendar returned by the
                // applier. Without a calendar patch it uses the scheduling calendar.
                var alternativeCalendar = resolution.CalendarPatch is null
                    ? schedule.Calendar
                    : PlanningCalendarPatchService.RebuildPersistentCalendar(resolution.CalendarPatch);
                var alternativeHash = ComputePreviewHash(
                    snapshot,
                    baseRevision,
                    schedule.Entries,
                    alternativeCalendar,
                    resolution.Coverage,
                    diagnostics,
                    acceptedPatchHash);

                // The overlay is applied to a clone, so schedule.Entries, which was already hashed
                // and used for cashflow, is left unchanged. The column shows the overlaid entries,
                // but the preview hash does not depend on them.
                var orientedEntries = PlanningSimulationService.ClonePlanning(schedule.Entries);
                PlanningSimulationService.OverlayCurrentAsBaseline(orientedEntries, baseSchedule.Entries);
                var orientedSchedule = schedule with { Entries = orientedEntries };

                columns.Add(BuildColumn(
                    false,
                    alternative.ProposalId,
                    alternative.Label,
                    baseRevision,
                    resolution.Coverage,
                    orientedSchedule,
                    deltaWorkDays,
                    cashflow,
                    diagnostics,
                    acceptedPatchHash,
                    alternativeHash));
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Columns are the current plan followed by the alternatives in the order they were
            // given, each one valid or empty.
            return new PlanningScenarioComparison(
                snapshot.ProjectId,
                group,
                baseRevision,
                columns);
        }

        /// <summary>
        /// Used when the baseline cannot be scheduled. Every column is empty with Invalid coverage
        /// and no patches are applied. When the applier gave no diagnostics, a
        /// MissingCalculatedFinish entry is added so that the failure always has at least one
        /// reason.
        /// </summary>
        private static PlanningScenarioComparison InvalidBase(
            PlanningReviewSnapshot snapshot,
            IReadOnlyList<PlanningScenarioAlternative> alternatives,
            PlanningRevision baseRevision,
            string group,
            IEnumerable<PlanningPatchDiagnostic> baseDiagnostics,
            CancellationToken cancellationToken)
        {
            var diagnostics = ConvertDiagnostics(baseDiagnostics);
            if (diagnostics.Count == 0)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.MissingCalculatedFinish,
                    "",
                    -1,
                    ""));
            }

            var columns = new List<PlanningScenarioColumn>
            {
                EmptyColumn(true, null, "", baseRevision, diagnostics, null)
            };
            foreach (var alternative in alternatives)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Each alternative gets its own copy of the base diagnostics followed by its
                // resolution diagnostics, which keeps one alternative's diagnostics out of the
                // other columns. Its accepted patch hash is still computed.
                var alternativeDiagnostics = new List<PlanningScenarioDiagnostic>(diagnostics);
                alternativeDiagnostics.AddRange(ConvertDiagnostics(alternative.Resolution.Diagnostics));
                columns.Add(EmptyColumn(
                    false,
                    alternative.ProposalId,
                    alternative.Label,
                    baseRevision,
                    alternativeDiagnostics,
                    ComputeAcceptedPatchHash(alternative.Resolution.Patches, alternative.Resolution.CalendarPatch)));
            }

            cancellationToken.ThrowIfCancellationRequested();
            return new PlanningScenarioComparison(snapshot.ProjectId, group, baseRevision, columns);
        }

        /// <summary>
        /// Makes sure an invalid alternative always carries at least one diagnostic, using a
        /// generic Patch entry when none were collected.
        /// </summary>
        private static PlanningScenarioColumn InvalidAlternative(
            PlanningScenarioAlternative alternative,
            PlanningRevision baseRevision,
            IReadOnlyList<PlanningScenarioDiagnostic> diagnostics,
            string? acceptedPatchHash)
        {
            return EmptyColumn(
                false,
                alternative.ProposalId,
                alternative.Label,
                baseRevision,
                diagnostics.Count == 0
                    ? [new PlanningScenarioDiagnostic(PlanningScenarioDiagnosticKind.Patch, "", -1, "")]
                    : diagnostics,
                acceptedPatchHash);
        }

        /// <summary>
        /// Produces a column with Invalid coverage, no entries, and null for every metric and the
        /// preview hash. Only identity, label, revision, diagnostics and the accepted patch hash
        /// are filled.
        /// </summary>
        private static PlanningScenarioColumn EmptyColumn(
            bool isCurrent,
            string? proposalId,
            string label,
            PlanningRevision baseRevision,
            IEnumerable<PlanningScenarioDiagnostic> diagnostics,
            string? acceptedPatchHash)
        {
            return new PlanningScenarioColumn(
                isCurrent,
                proposalId,
                label,
                baseRevision,
                PlanningPatchCoverage.Invalid,
                Array.Empty<PlanningEntry>(),
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                null,
                diagnostics,
                acceptedPatchHash,
                null);
        }

        /// <summary>
        /// Copies schedule and cashflow metrics into the positional PlanningScenarioColumn
        /// constructor. Several neighbouring arguments are nullable values of the same type, so the
        /// argument order has to match the constructor's parameters exactly, and a swap would still
        /// compile.
        /// </summary>
        private static PlanningScenarioColumn BuildColumn(
            bool isCurrent,
            string? proposalId,
            string label,
            PlanningRevision baseRevision,
            PlanningPatchCoverage coverage,
            ScheduleEvaluation schedule,
            int? deltaWorkDays,
            CashflowMetrics cashflow,
            IEnumerable<PlanningScenarioDiagnostic> diagnostics,
            string? acceptedPatchHash,
            string? previewHash)
        {
            return new PlanningScenarioColumn(
                isCurrent,
                proposalId,
                label,
                baseRevision,
                coverage,
                schedule.Entries,
                schedule.Calendar,
                schedule.EndDate,
                deltaWorkDays,
                schedule.PeakWorkers,
                cashflow.DeltaGg,
                cashflow.GgPerWorkDay,
                cashflow.PeakBillingAmount,
                cashflow.PeakBillingMonth,
                cashflow.CurrencyCode,
                diagnostics,
                acceptedPatchHash,
                previewHash);
        }

        /// <summary>
        /// The finish date is the latest date part of EndDate across the non-summary entries. It is
        /// null when there are no such entries or when any of them lacks an EndDate. For example,
        /// finishes at the 3rd 17:00 and the 10th 08:00 give the 10th. Summary entries stay in the
        /// returned Entries but take no part in the diagnostics.
        /// </summary>
        private static ScheduleEvaluation EvaluateSchedule(
            IEnumerable<PlanningEntry> source,
            WorkCalendar calendar)
        {
            var entries = source.ToArray();
            var diagnostics = new List<PlanningScenarioDiagnostic>();
            var real = entries.Where(value => !value.IsSummary).ToArray();
            DateTime? endDate = real.Length == 0 || !real.All(value => value.EndDate.HasValue)
                ? null
                : real.Max(value => value.EndDate!.Value.Date);
            if (endDate is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.MissingCalculatedFinish,
                    "",
                    -1,
                    ""));
            }

            // Each entry can add up to three diagnostics. A date calculation error adds
            // MissingCalculatedFinish, a non-blank warning adds ScheduleWarning with the warning
            // text, and negative total float adds NegativeFloat, but only when the dates were
            // calculated. For example, a float of -2 gives the detail "-2".
            foreach (var entry in real)
            {
                if (entry.HasDateCalculationError)
                {
                    diagnostics.Add(new PlanningScenarioDiagnostic(
                        PlanningScenarioDiagnosticKind.MissingCalculatedFinish,
                        entry.StableId,
                        -1,
                        ""));
                }
                if (!string.IsNullOrWhiteSpace(entry.Warning))
                {
                    diagnostics.Add(new PlanningScenarioDiagnostic(
                        PlanningScenarioDiagnosticKind.ScheduleWarning,
                        entry.StableId,
                        -1,
                        entry.Warning));
                }
                if (!entry.HasDateCalculationError && entry.TotalFloat < 0)
                {
                    diagnostics.Add(new PlanningScenarioDiagnostic(
                        PlanningScenarioDiagnosticKind.NegativeFloat,
                        entry.StableId,
                        -1,
                        entry.TotalFloat.ToString(CultureInfo.InvariantCulture)));
                }
            }

            // The crew peak is not computed when the dated span exceeds the five-year histogram
            // horizon. In that case CrewHorizonExceeded is reported and MissingCrewData is not, so
            // the two never appear together.
            var crewHorizonExceeded = ExceedsCrewHistogramHorizon(entries);
            var peak = crewHorizonExceeded ? null : PlanningSimulationService.ComputeCrewPeak(entries, calendar);
            if (crewHorizonExceeded)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CrewHorizonExceeded,
                    "",
                    -1,
                    ""));
            }
            else if (peak is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.MissingCrewData,
                    "",
                    -1,
                    ""));
            }

            return new ScheduleEvaluation(entries, calendar, endDate, peak?.Pico, diagnostics);
        }

        /// <summary>
        /// Only non-summary entries with workers and with both dates are counted, and with none of
        /// them the horizon is never exceeded. For example, a first start in March of some year and
        /// a last finish in April five years later returns true. Near DateTime.MaxValue the limit
        /// is clamped, because adding five years there would throw ArgumentOutOfRangeException.
        /// </summary>
        private static bool ExceedsCrewHistogramHorizon(IEnumerable<PlanningEntry> entries)
        {
            var dated = entries.Where(entry =>
                    !entry.IsSummary &&
                    entry.Workers > 0 &&
                    entry.StartDate.HasValue &&
                    entry.EndDate.HasValue)
                .ToArray();
            if (dated.Length == 0) return false;

            var earliestStart = dated.Min(entry => entry.StartDate!.Value.Date);
            var latestFinish = dated.Max(entry => entry.EndDate!.Value.Date);
            var latestHistogramDate = earliestStart < DateTime.MaxValue.AddYears(-5)
                ? earliestStart.AddYears(5)
                : DateTime.MaxValue.Date;
            return latestFinish > latestHistogramDate;
        }

        /// <summary>
        /// Returns false only when the cost inputs cannot be resolved. Otherwise the table and the
        /// plan's work-day count are both built on the calendar passed in, which is the baseline
        /// calendar.
        /// </summary>
        private static bool TryBuildCashflowBase(
            PlanningCashflowSnapshot source,
            IReadOnlyList<PlanningEntry> entries,
            WorkCalendar calendar,
            out CashflowBase? result)
        {
            if (!TryBuildCashflowInputs(
                    source.Costs,
                    entries,
                    out var inputs))
            {
                result = null;
                return false;
            }

            var table = BuildCashflowTable(source, inputs, calendar);
            var workDays = CashflowService.CountPlanWorkDays(inputs, calendar);
            result = new CashflowBase(table, workDays);
            return true;
        }

        /// <summary>
        /// For the current column the base table is compared with itself at a zero day delta, so
        /// only the peak billing amount and month are used, and DeltaGg and GgPerWorkDay stay null.
        /// A missing snapshot adds MissingCashflow, an unusable base adds CashflowUnavailable, and
        /// both return default metrics with every field null, currency included.
        /// </summary>
        private static CashflowMetrics EvaluateCurrentCashflow(
            PlanningCashflowSnapshot? source,
            CashflowBase? cashflowBase,
            bool cashflowUnavailable,
            List<PlanningScenarioDiagnostic> diagnostics)
        {
            if (source is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.MissingCashflow,
                    "",
                    -1,
                    ""));
                return default;
            }

            if (cashflowUnavailable || cashflowBase is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CashflowUnavailable,
                    "",
                    -1,
                    ""));
                return default;
            }

            var delta = CashflowService.ComputeDelta(
                cashflowBase.Table,
                cashflowBase.Table,
                source.GgTotal,
                0,
                cashflowBase.WorkDays);
            if (delta is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CashflowUnavailable,
                    "",
                    -1,
                    ""));
                return default;
            }

            return new CashflowMetrics(
                null,
                null,
                cashflowBase.Table.Months.Count == 0 ? null : delta.PeakActualMonto,
                cashflowBase.Table.Months.Count == 0 ? null : delta.PeakActualMes,
                source.CurrencyCode);
        }

        /// <summary>
        /// An alternative's cashflow needs a usable base, a day delta and cost inputs that resolve
        /// against the alternative's own entries. The table is rebuilt on the alternative's
        /// calendar and compared with the base table, using the signed day delta and the base work
        /// days. Every failure adds one CashflowUnavailable and returns metrics that are all null.
        /// </summary>
        private static CashflowMetrics EvaluateAlternativeCashflow(
            PlanningCashflowSnapshot? source,
            CashflowBase? cashflowBase,
            bool cashflowUnavailable,
            ScheduleEvaluation schedule,
            int? deltaWorkDays,
            List<PlanningScenarioDiagnostic> diagnostics)
        {
            if (source is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.MissingCashflow,
                    "",
                    -1,
                    ""));
                return default;
            }

            if (cashflowUnavailable || cashflowBase is null ||
                deltaWorkDays is null ||
                !TryBuildCashflowInputs(source.Costs, schedule.Entries, out var inputs))
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CashflowUnavailable,
                    "",
                    -1,
                    ""));
                return default;
            }

            var table = BuildCashflowTable(source, inputs, schedule.Calendar);
            // A table with no months gives no peak to compare, so the alternative is reported
            // unavailable instead of being passed to ComputeDelta.
            if (table.Months.Count == 0)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CashflowUnavailable,
                    "",
                    -1,
                    ""));
                return default;
            }

            var delta = CashflowService.ComputeDelta(
                cashflowBase.Table,
                table,
                source.GgTotal,
                deltaWorkDays.Value,
                cashflowBase.WorkDays);
            if (delta is null)
            {
                diagnostics.Add(new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.CashflowUnavailable,
                    "",
                    -1,
                    ""));
                return default;
            }

            return new CashflowMetrics(
                delta.DeltaGGEstimado,
                delta.GGDiario,
                delta.PeakSimuladoMonto,
                delta.PeakSimuladoMes,
                source.CurrencyCode);
        }

        /// <summary>
        /// Copies the snapshot's parameters and finance totals into the CashflowService types.
        /// Baseline and alternatives are built this way, so the same percentages apply to all of
        /// them.
        /// </summary>
        private static CashflowTable BuildCashflowTable(
            PlanningCashflowSnapshot source,
            IReadOnlyList<CashflowCostInput> costs,
            WorkCalendar calendar)
        {
            var parameters = new CashflowParams
            {
                AnticipoPct = source.Parameters.AnticipoPct,
                RetencionPct = source.Parameters.RetencionPct
            };
            var finance = new CashflowFinance(
                source.Finance.OverheadPct,
                source.Finance.ProfitPct,
                source.Finance.IvaTotal,
                source.Finance.FactoresPreIvaTotal,
                source.Finance.FactoresPostIvaTotal,
                source.Finance.IvaPct);
            return CashflowService.Build(costs, calendar, parameters, finance);
        }

        /// <summary>
        /// All-or-nothing: one cost linked to an id that is not among the non-summary entries, or
        /// linked to a milestone, makes the whole result empty and false. A cost with no
        /// PlanningStableId is kept with null dates. ToDictionary throws ArgumentException if two
        /// non-summary entries share a StableId.
        /// </summary>
        private static bool TryBuildCashflowInputs(
            IEnumerable<PlanningBudgetCostSnapshot> costs,
            IReadOnlyList<PlanningEntry> entries,
            out IReadOnlyList<CashflowCostInput> result)
        {
            var entryById = entries
                .Where(value => !value.IsSummary)
                .ToDictionary(value => value.StableId, StringComparer.Ordinal);
            var inputs = new List<CashflowCostInput>();
            foreach (var cost in costs)
            {
                PlanningEntry? entry = null;
                if (cost.PlanningStableId is not null &&
                    (!entryById.TryGetValue(cost.PlanningStableId, out entry) || entry.IsMilestone))
                {
                    result = Array.Empty<CashflowCostInput>();
                    return false;
                }

                inputs.Add(new CashflowCostInput(
                    cost.StableId,
                    cost.ItemPath,
                    cost.ChapterPath,
                    cost.DirectCost,
                    entry?.StartDate,
                    entry?.EndDate));
            }

            result = inputs;
            return true;
        }

        /// <summary>
        /// Every source diagnostic becomes the Patch kind, and its original kind is kept as
        /// PatchKind. The result is a new list, so callers can append to it without touching the
        /// source.
        /// </summary>
        private static List<PlanningScenarioDiagnostic> ConvertDiagnostics(
            IEnumerable<PlanningPatchDiagnostic> source)
        {
            return source
                .Select(value => new PlanningScenarioDiagnostic(
                    PlanningScenarioDiagnosticKind.Patch,
                    value.StableId,
                    value.ItemIndex,
                    value.Token,
                    value.Kind))
                .ToList();
        }

        /// <summary>
        /// Writes a canonical JSON array: patches sorted ordinally by StableId, with every field
        /// written with an isSpecified flag so that "unspecified" and "specified as null" hash
        /// differently. A calendar patch adds a trailing object holding a contract name and the
        /// calendar patch's own hash. An invalid calendar patch returns null instead of a hash.
        /// With no patches and no calendar patch, the hash covers "[]".
        /// </summary>
        private static string? ComputeAcceptedPatchHash(
            IEnumerable<PlanningTaskPatch> patches,
            PlanningCalendarPatch? calendarPatch = null)
        {
            if (calendarPatch is not null && !PlanningCalendarPatchService.Validate(calendarPatch).IsValid)
                return null;

            using var memory = new MemoryStream();
            using var json = new Utf8JsonWriter(memory);

            json.WriteStartArray();
            // Sorting makes the hash independent of the order in which patches arrive. Patches
            // with the same StableId keep their input order, because OrderBy is stable.
            foreach (var patch in patches.OrderBy(value => value.StableId, StringComparer.Ordinal))
            {
                json.WriteStartObject();
                json.WriteString("stableId", patch.StableId);
                WriteFieldChange(json, "duration", patch.Duration);
                WriteFieldChange(json, "isManualDuration", patch.IsManualDuration);
                WriteFieldChange(json, "workers", patch.Workers);
                json.WriteStartObject("predecessors");
                json.WriteBoolean("isSpecified", patch.Predecessors.IsSpecified);
                if (patch.Predecessors.IsSpecified)
                {
                    if (patch.Predecessors.Value is null)
                    {
                        json.WriteNull("value");
                    }
                    else
                    {
                        json.WriteStartArray("value");
                        // Dependencies are sorted by predecessor id, then type, then lag, so equal
                        // sets listed in a different order produce the same hash.
                        foreach (var dependency in patch.Predecessors.Value
                            .OrderBy(value => value.PredecessorId, StringComparer.Ordinal)
                            .ThenBy(value => value.Type)
                            .ThenBy(value => value.LagWorkDays))
                        {
                            json.WriteStartObject();
                            json.WriteString("predecessorId", dependency.PredecessorId);
                            json.WriteString("type", dependency.Type.ToString());
                            json.WriteNumber("lagWorkDays", dependency.LagWorkDays);
                            json.WriteEndObject();
                        }
                        json.WriteEndArray();
                    }
                }
                json.WriteEndObject();
                // Constraint and deadline dates are written as date-only yyyy-MM-dd strings in the
                // invariant culture, so neither time of day nor locale changes the hash.
                WriteFieldChange(json, "dateConstraint", patch.DateConstraint);
                WriteDateFieldChange(json, "constraintDate", patch.ConstraintDate);
                WriteDateFieldChange(json, "deadlineDate", patch.DeadlineDate);
                json.WriteEndObject();
            }
            if (calendarPatch is not null)
            {
                json.WriteStartObject();
                json.WriteString("calendarPatchContract", "PlanningCalendarPatch.v1");
                json.WriteString("calendarPatch", PlanningCalendarPatchService.ComputeHash(calendarPatch));
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.Flush();

            return Sha256(memory.ToArray());
        }

        /// <summary>
        /// The resulting revision is computed from the column's entries and calendar, the
        /// snapshot's cashflow and the snapshot's original horizon. It is then combined with the
        /// base revision, the accepted patch hash, the coverage and the sorted diagnostics, so any
        /// change in plan, coverage or diagnostics gives a different hash.
        /// </summary>
        private static string ComputePreviewHash(
            PlanningReviewSnapshot source,
            PlanningRevision baseRevision,
            IReadOnlyList<PlanningEntry> entries,
            WorkCalendar calendar,
            PlanningPatchCoverage coverage,
            IEnumerable<PlanningScenarioDiagnostic> diagnostics,
            string? acceptedPatchHash = null)
        {
            var revision = PlanningRevisionService.Compute(PlanningRevisionService.CaptureForHorizon(
                source.ProjectId,
                entries,
                calendar,
                source.Cashflow,
                source.Calendar.HorizonStart,
                source.Calendar.HorizonEnd));

            using var memory = new MemoryStream();
            using var json = new Utf8JsonWriter(memory);

            json.WriteStartObject();
            json.WriteString("baseRevision", baseRevision.Sha256);
            if (acceptedPatchHash is null) json.WriteNull("acceptedPatchHash");
            else json.WriteString("acceptedPatchHash", acceptedPatchHash);
            json.WriteString("resultRevision", revision.Sha256);
            json.WriteString("coverage", coverage.ToString());
            json.WriteStartArray("diagnostics");
            // Diagnostics are fully ordered on all identifying fields, so the order in which they
            // were collected never changes the hash.
            foreach (var diagnostic in diagnostics
                .OrderBy(value => value.Kind)
                .ThenBy(value => value.PatchKind)
                .ThenBy(value => value.StableId, StringComparer.Ordinal)
                .ThenBy(value => value.ItemIndex)
                .ThenBy(value => value.Detail, StringComparer.Ordinal))
            {
                json.WriteStartObject();
                json.WriteString("kind", diagnostic.Kind.ToString());
                if (diagnostic.PatchKind is null) json.WriteNull("patchKind");
                else json.WriteString("patchKind", diagnostic.PatchKind.Value.ToString());
                json.WriteString("stableId", diagnostic.StableId);
                json.WriteNumber("itemIndex", diagnostic.ItemIndex);
                // ScheduleWarning text is blanked here, so a change to the warning wording alone
                // leaves the hash unchanged, while other details, such as a negative float value,
                // do count.
                json.WriteString("detail", diagnostic.Kind == PlanningScenarioDiagnosticKind.ScheduleWarning
                    ? ""
                    : diagnostic.Detail);
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
            json.Flush();

            return Sha256(memory.ToArray());
        }

        private static void WriteFieldChange(Utf8JsonWriter json, string name, FieldChange<int> value)
        {
            json.WriteStartObject(name);
            json.WriteBoolean("isSpecified", value.IsSpecified);
            if (value.IsSpecified) json.WriteNumber("value", value.Value);
            json.WriteEndObject();
        }

        private static void WriteFieldChange(Utf8JsonWriter json, string name, FieldChange<bool> value)
        {
            json.WriteStartObject(name);
            json.WriteBoolean("isSpecified", value.IsSpecified);
            if (value.IsSpecified) json.WriteBoolean("value", value.Value);
            json.WriteEndObject();
        }

        private static void WriteFieldChange(Utf8JsonWriter json, string name, FieldChange<PlanningDateConstraint> value)
        {
            json.WriteStartObject(name);
            json.WriteBoolean("isSpecified", value.IsSpecified);
            if (value.IsSpecified) json.WriteString("value", value.Value.ToString());
            json.WriteEndObject();
        }

        private static void WriteDateFieldChange(
            Utf8JsonWriter json,
            string name,
            FieldChange<DateTime?> value)
        {
            json.WriteStartObject(name);
            json.WriteBoolean("isSpecified", value.IsSpecified);
            if (value.IsSpecified)
            {
                if (value.Value is null) json.WriteNull("value");
                else json.WriteString("value", value.Value.Value.Date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture));
            }
            json.WriteEndObject();
        }

        /// <summary>
        /// Lowercase hex of the SHA-256 digest, always 64 characters.
        /// </summary>
        private static string Sha256(byte[] bytes) =>
            Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(bytes)).ToLowerInvariant();

        /// <summary>
        /// Entries include summary rows. EndDate and PeakWorkers are null when they could not be
        /// computed, and Diagnostics holds only the schedule-level findings.
        /// </summary>
        private sealed record ScheduleEvaluation(
            IReadOnlyList<PlanningEntry> Entries,
            WorkCalendar Calendar,
            DateTime? EndDate,
            int? PeakWorkers,
            IReadOnlyList<PlanningScenarioDiagnostic> Diagnostics);

        /// <summary>
        /// The baseline cashflow table and plan work-day count, computed once and shared by the
        /// current column and every alternative.
        /// </summary>
        private sealed record CashflowBase(CashflowTable Table, int WorkDays);

        /// <summary>
        /// The default value has every field null and is returned whenever cashflow is missing or
        /// unavailable.
        /// </summary>
        private readonly record struct CashflowMetrics(
            double? DeltaGg = null,
            double? GgPerWorkDay = null,
            double? PeakBillingAmount = null,
            DateTime? PeakBillingMonth = null,
            string? CurrencyCode = null);
    }
}
