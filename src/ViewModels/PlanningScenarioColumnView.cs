/*
 * Turns one PlanningScenarioColumn into the display strings of a scenario comparison column. Every
 * property reads Result again on each access and formats it with the current culture, and a
 * missing value shows as an em dash. User-facing texts come from L10n keys, and money values carry
 * the column's currency code. Diagnostics are reduced to one localized message each, deduplicated
 * and stacked on separate lines.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using ClosedXML.Excel;
using Microsoft.Win32;
using NPOI.HSSF.UserModel;
using NPOI.SS.UserModel;
using NPOI.SS.Util;
using NPOI.XWPF.UserModel;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;
using Bribenia.Views;
using System.Windows;
using System.Windows.Controls;

namespace Bribenia.ViewModels
{
    public sealed class PlanningScenarioColumnView
    {
        public PlanningScenarioColumnView(PlanningScenarioColumn result) => Result = result;
        public PlanningScenarioColumn Result { get; }

        /// <summary>
        /// The current scenario shows a localized label instead of its own Label.
        /// </summary>
        public string Label => Result.IsCurrent
            ? Bribenia.Helpers.L10n.Get("L_Scenario_Current")
            : Result.Label;
        /// <summary>
        /// "d" is the current culture's short date pattern.
        /// </summary>
        public string EndText => Result.EndDate?.ToString("d") ?? "—";
        /// <summary>
        /// The format sections force a sign on nonzero values: 3 gives "+3", -2 gives "-2" and 0
        /// gives "0".
        /// </summary>
        public string DeltaText => Result.DeltaWorkDays?.ToString("+0;-0;0") ?? "—";
        /// <summary>
        /// N0 rounds to whole workers and adds group separators; for example, 1250 shows as "1,250"
        /// under en-US.
        /// </summary>
        public string CrewText => Result.PeakWorkers?.ToString("N0") ?? "—";
        public string GgText => Money(Result.DeltaGg);
        /// <summary>
        /// Only the presence of the amount picks this branch, and the month is shown as an
        /// abbreviated month name and year.
        /// </summary>
        public string BillingText => Result.PeakBillingAmount.HasValue
            ? Money(Result.PeakBillingAmount) + " · " + Result.PeakBillingMonth?.ToString("MMM yyyy")
            : "—";
        /// <summary>
        /// The money text is placed into argument 0 of the localized format string.
        /// </summary>
        public string GgAssumption => Result.GgPerWorkDay.HasValue
            ? string.Format(Bribenia.Helpers.L10n.Get("L_Scenario_GgAssumption"), Money(Result.GgPerWorkDay))
            : Bribenia.Helpers.L10n.Get("L_Scenario_NoGg");
        /// <summary>
        /// Any coverage other than Complete or Partial reads as invalid.
        /// </summary>
        public string CoverageText => Result.Coverage switch
        {
            PlanningPatchCoverage.Complete => Bribenia.Helpers.L10n.Get("L_Scenario_Coverage_Complete"),
            PlanningPatchCoverage.Partial => Bribenia.Helpers.L10n.Get("L_Scenario_Coverage_Partial"),
            _ => Bribenia.Helpers.L10n.Get("L_Scenario_Coverage_Invalid")
        };

        /// <summary>
        /// Each diagnostic is checked in a fixed order. A stale calendar detail wins over a patch
        /// kind, and a patch kind wins over the cause kind. Distinct then shows each resulting
        /// message once, even when several diagnostics map to the same text. An empty list yields
        /// an empty string.
        /// </summary>
        public string DiagnosticsText => string.Join(Environment.NewLine,
            Result.Diagnostics.Select(d => d.Detail == "CalendarOriginalChanged"
                ? Bribenia.Helpers.L10n.Get("L_McpCal_Stale")
                : d.PatchKind is { } patch
                ? PatchMessage(patch)
                : CauseMessage(d.Kind)).Distinct());

        /// <summary>
        /// N0 drops decimals, so 1234.6 appears as "1,235" followed by the currency code.
        /// </summary>
        private string Money(double? amount) => amount.HasValue
            ? amount.Value.ToString("N0") + " " + Result.CurrencyCode
            : "—";

        /// <summary>
        /// Any kind not listed falls back to the generic patch cause text.
        /// </summary>
        private static string CauseMessage(PlanningScenarioDiagnosticKind kind) => kind switch
        {
            PlanningScenarioDiagnosticKind.MissingCalculatedFinish => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_MissingCalculatedFinish"),
            PlanningScenarioDiagnosticKind.MissingCrewData => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_MissingCrewData"),
            PlanningScenarioDiagnosticKind.CrewHorizonExceeded => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_CrewHorizonExceeded"),
            PlanningScenarioDiagnosticKind.MissingCashflow => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_MissingCashflow"),
            PlanningScenarioDiagnosticKind.CashflowUnavailable => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_CashflowUnavailable"),
            PlanningScenarioDiagnosticKind.ScheduleWarning => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_ScheduleWarning"),
            PlanningScenarioDiagnosticKind.NegativeFloat => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_NegativeFloat"),
            _ => Bribenia.Helpers.L10n.Get("L_Scenario_Cause_Patch")
        };

        /// <summary>
        /// Any patch kind not listed shows the invalid patch value message.
        /// </summary>
        private static string PatchMessage(PlanningPatchDiagnosticKind kind) => kind switch
        {
            PlanningPatchDiagnosticKind.ProjectMismatch => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_ProjectMismatch"),
            PlanningPatchDiagnosticKind.MissingTarget => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_MissingTarget"),
            PlanningPatchDiagnosticKind.AmbiguousTarget => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_AmbiguousTarget"),
            PlanningPatchDiagnosticKind.MissingPredecessor => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_MissingPredecessor"),
            PlanningPatchDiagnosticKind.AmbiguousPredecessor => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_AmbiguousPredecessor"),
            PlanningPatchDiagnosticKind.InvalidPredecessorToken => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_InvalidPredecessorToken"),
            PlanningPatchDiagnosticKind.UnknownBudgetImpact => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_UnknownBudgetImpact"),
            PlanningPatchDiagnosticKind.BudgetMayAffectSchedule => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_BudgetMayAffectSchedule"),
            PlanningPatchDiagnosticKind.UnsupportedBudgetChange => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_UnsupportedBudgetChange"),
            PlanningPatchDiagnosticKind.UnsupportedProgress => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_UnsupportedProgress"),
            PlanningPatchDiagnosticKind.NewBudgetItemHasNoTask => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_NewBudgetItemHasNoTask"),
            PlanningPatchDiagnosticKind.NewMilestoneUnsupported => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_NewMilestoneUnsupported"),
            PlanningPatchDiagnosticKind.MilestoneRenameUnsupported => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_MilestoneRenameUnsupported"),
            PlanningPatchDiagnosticKind.MilestoneReanchorUnsupported => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_MilestoneReanchorUnsupported"),
            PlanningPatchDiagnosticKind.MissingStableId => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_MissingStableId"),
            PlanningPatchDiagnosticKind.DuplicateStableId => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_DuplicateStableId"),
            PlanningPatchDiagnosticKind.InvalidBaseDependency => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_InvalidBaseDependency"),
            PlanningPatchDiagnosticKind.CalendarHorizonExceeded => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_CalendarHorizonExceeded"),
            PlanningPatchDiagnosticKind.ScheduleCalculationFailed => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_ScheduleCalculationFailed"),
            _ => Bribenia.Helpers.L10n.Get("L_Scenario_Patch_InvalidPatchValue")
        };
    }
}
