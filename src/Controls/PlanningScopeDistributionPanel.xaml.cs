/*
 * Shows a whole-budget snapshot split by zone or by stage, with a combo box to switch between the
 * two dimensions. Present checks both distributions, keeps them and calls Render, which rebuilds
 * the combo, the grid rows and the basis and total texts for the selected dimension. Clear empties
 * everything. The _presenting flag makes Dimension_Changed ignore the selection changes the code
 * makes itself. While loaded, the panel re-renders on each language change, and its key filter
 * swallows Delete, F2, Ctrl+Z and Ctrl+Y.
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

namespace Bribenia.Controls;

/// <summary>Displays an immutable scope distribution snapshot.</summary>
public partial class PlanningScopeDistributionPanel : UserControl
{
    /// <summary>
    /// One combo box entry; Kind says which stored distribution Render shows when this entry is
    /// selected.
    /// </summary>
    private sealed record DimensionChoice(PlanningClassificationKind Kind, string Text);
    /// <summary>
    /// Every cell is already formatted text, so the grid only displays strings and never formats
    /// numbers itself.
    /// </summary>
    private sealed record DistributionRow(string Name, string Notice, string ItemCount, string Direct, string Material,
        string Labor, string Equipment, string Subcontract, string Undistributed, string CertificateBasis,
        string CertificateAccumulated, string CertificatePeriod, string DocumentRowCount);

    /// <summary>
    /// Present sets both fields and Clear nulls both, so they are either both set or both null;
    /// Render draws nothing while either is null.
    /// </summary>
    private PlanningScopeDistribution? _zones;
    private PlanningScopeDistribution? _stages;
    private string _currencyCode = "";
    private int _amountDecimals;
    /// <summary>
    /// _presenting starts true so any selection events raised while InitializeComponent builds the
    /// combo are ignored; the constructor turns it off afterwards.
    /// </summary>
    private bool _presenting = true, _subscribed;
    /// <summary>
    /// Clear resets this to Zone, but Present keeps it, so a new snapshot opens on the dimension
    /// the user last chose.
    /// </summary>
    private PlanningClassificationKind _dimension = PlanningClassificationKind.Zone;

    public PlanningScopeDistributionPanel()
    {
        InitializeComponent();
        Loaded += OnLoaded;
        Unloaded += OnUnloaded;
        PreviewKeyDown += ProtectReadOnlyKeys;
        _presenting = false;
    }

    /// <summary>Replaces the shown zone and stage distributions; clears the panel if they are invalid.</summary>
    public void Present(PlanningScopeDistribution zones, PlanningScopeDistribution stages, string currencyCode,
        int amountDecimals)
    {
        // Throws when called from a thread other than the one that owns the control.
        Dispatcher.VerifyAccess();
        try
        {
            ArgumentNullException.ThrowIfNull(zones);
            ArgumentNullException.ThrowIfNull(stages);
            if (zones.Dimension != PlanningClassificationKind.Zone ||
                stages.Dimension != PlanningClassificationKind.Stage)
                throw new ArgumentException("Expected zone and stage distributions in that order.");
            if (String.IsNullOrWhiteSpace(currencyCode)) throw new ArgumentException(
                "Explicit base currency required.", nameof(currencyCode));
            if (amountDecimals is < 0 or > 6) throw new ArgumentOutOfRangeException(nameof(amountDecimals));
            // These fields must match because Render reads the basis and total texts from
            // whichever distribution is selected, and switching dimension must not change them.
            if (zones.StatusDate != stages.StatusDate ||
                zones.CertificateStatus != stages.CertificateStatus || zones.DocumentNumber != stages.DocumentNumber ||
                zones.DocumentDate != stages.DocumentDate || zones.BudgetTotal != stages.BudgetTotal ||
                zones.CertificateTotal != stages.CertificateTotal)
                throw new ArgumentException("Both distributions must describe the same whole-budget snapshot.");
            ValidateKeys(zones);
            ValidateKeys(stages);
        }
        catch
        {
            // A rejected call also removes the snapshot shown before it, so invalid input never
            // leaves stale data on screen; the exception is then rethrown.
            Clear();
            throw;
        }
        _zones = zones;
        _stages = stages;
        _currencyCode = currencyCode.Trim();
        _amountDecimals = amountDecimals;
        Render();
    }

    /// <summary>Discards the retained snapshot and empties the panel.</summary>
    public void Clear()
    {
        Dispatcher.VerifyAccess();
        // _presenting stays true while the combo is emptied, so the selection change that causes
        // does not run Dimension_Changed and redraw.
        _zones = null; _stages = null; _currencyCode = ""; _dimension = PlanningClassificationKind.Zone; _presenting = true;
        try
        {
            DimensionCombo.ItemsSource = null; DimensionCombo.IsEnabled = false;
            DistributionGrid.ItemsSource = null;
            BudgetBasisText.Text = "";
            CertificateBasisText.Text = "";
            BudgetTotalText.Text = "";
            CertificateTotalText.Text = "";
        }
        finally { _presenting = false; }
    }

    /// <summary>
    /// Keys must be unique, because BuildNames adds them to a Dictionary with Add. Classified keys
    /// need a non-blank ClassificationId and every other kind must have none, so an Unassigned key
    /// with id "Z1" is rejected.
    /// </summary>
    private static void ValidateKeys(PlanningScopeDistribution result)
    {
        if (result.Groups.Select(g => g.Key).Distinct().Count() != result.Groups.Count)
            throw new ArgumentException("Duplicate distribution keys.");
        if (result.Groups.Any(g => !Enum.IsDefined(g.Key.Kind) ||
            (g.Key.Kind == PlanningScopeDistributionKind.Classified
                ? String.IsNullOrWhiteSpace(g.Key.ClassificationId)
                : g.Key.ClassificationId is not null)))
            throw new ArgumentException("Invalid distribution key.");
    }

    private void Render()
    {
        if (_zones is null || _stages is null) return;
        _presenting = true;
        try
        {
            var choices = new[] { new DimensionChoice(PlanningClassificationKind.Zone, T("L_ScopeDist_Zones")),
                new DimensionChoice(PlanningClassificationKind.Stage, T("L_ScopeDist_Stages")) };
            DimensionCombo.ItemsSource = choices;
            // The selection is set while _presenting is true, so Dimension_Changed does not call
            // Render again.
            DimensionCombo.SelectedItem = choices.Single(d => d.Kind == _dimension);
            DimensionCombo.IsEnabled = true;
            var selected = _dimension == PlanningClassificationKind.Zone ? _zones : _stages;
            BudgetBasisText.Text = T("L_ScopeDist_BudgetBasis", Date(selected.StatusDate), _currencyCode);
            // Certificate figures are shown only when the status is Verified and the number, date
            // and total are all present. Otherwise the per-row certificate cells and the
            // certificate totals get null and come out as the not-calculable text.
            bool certificateVerified = selected.CertificateStatus == PlanningCertificateStatus.Verified &&
                selected.DocumentNumber is not null && selected.DocumentDate is not null &&
                selected.CertificateTotal is not null;
            CertificateBasisText.Text = certificateVerified
                ? T("L_ScopeDist_CertificateBasis", selected.DocumentNumber, Date(selected.DocumentDate!.Value),
                    Money(selected.CertificateTotal!.Basis))
                : T(selected.CertificateStatus switch
                {
                    PlanningCertificateStatus.NoEligibleDocument => "L_ScopeDist_NoEligibleDocument",
                    PlanningCertificateStatus.IneligibleSelection => "L_ScopeDist_IneligibleDocument",
                    PlanningCertificateStatus.InvalidNumericAmounts => "L_ScopeDist_InvalidCertificate",
                    _ => "L_ScopeDist_UnverifiableDocument"
                });
            // Rows sort by kind in enum order, then by ClassificationId using ordinal comparison,
            // so the row order is the same on every render and in every language.
            var groups = selected.Groups.OrderBy(g => g.Key.Kind).ThenBy(
                g => g.Key.ClassificationId, StringComparer.Ordinal).ToArray();
            var names = BuildNames(groups);
            DistributionGrid.ItemsSource = groups.Select(g =>
            {
                // Unmatched-certificate groups have no budget items, so their count and budget
                // cells show the not-applicable text, while their certificate cells are still
                // filled.
                bool physical = g.Key.Kind != PlanningScopeDistributionKind.UnmatchedCertificate;
                var cert = certificateVerified ? g.Certificate : null;
                return new DistributionRow(names[g.Key], Notice(g.Key.Kind),
                    physical ? Count(g.Items.Count) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Direct) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Material) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Labor) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Equipment) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Subcontract) : T("L_ScopeDist_NotApplicable"),
                    physical ? Money(g.Budget.Undistributed) : T("L_ScopeDist_NotApplicable"),
                    Money(cert?.Basis), Money(cert?.Accumulated), Money(cert?.Period),
                    certificateVerified ? Count(g.CertificateRows.Count) : T("L_ScopeDist_NotCalculable"));
            }).ToArray();
            // The budget total is always shown, even when the certificate cannot be verified.
            BudgetTotalText.Text = T("L_ScopeDist_BudgetTotal", Money(selected.BudgetTotal.Direct));
            CertificateTotalText.Text = T("L_ScopeDist_CertificateTotal",
                Money(certificateVerified ? selected.CertificateTotal!.Accumulated : null),
                Money(certificateVerified ? selected.CertificateTotal!.Period : null));
        }
        finally { _presenting = false; }
    }

    private Dictionary<PlanningScopeDistributionKey, string> BuildNames(
        PlanningScopeDistributionGroup[] groups)
    {
        // A Classified group uses its trimmed label, or the unnamed text if it has none. The other
        // kinds use fixed localized names, and unknown kinds fall back to the unknown-identity
        // name.
        var names = new Dictionary<PlanningScopeDistributionKey, string>();
        foreach (var g in groups) names.Add(g.Key, g.Key.Kind switch
        {
            PlanningScopeDistributionKind.Classified => String.IsNullOrWhiteSpace(g.Label)
                ? T("L_ScopeDist_Unnamed") : g.Label.Trim(),
            PlanningScopeDistributionKind.Unassigned => T(
                _dimension == PlanningClassificationKind.Zone ? "L_ScopeDist_UnassignedZone" : "L_ScopeDist_UnassignedStage"),
            PlanningScopeDistributionKind.UnknownIdentity => T("L_ScopeDist_UnknownIdentity"),
            PlanningScopeDistributionKind.UnmatchedCertificate => T("L_ScopeDist_UnmatchedCertificate"),
            _ => T("L_ScopeDist_UnknownIdentity")
        });
        // Classified groups that end up with the same display name are numbered by ordinal
        // ClassificationId. For example, two groups labelled "North" with ids "B" and "A" become
        // North 1 for "A" and North 2 for "B", using the L_ScopeDist_DuplicateLabel format.
        // Unnamed groups collide in the same way and are numbered too.
        foreach (var duplicates in groups.Where(g => g.Key.Kind == PlanningScopeDistributionKind.Classified)
            .GroupBy(g => names[g.Key]).Where(d => d.Count() > 1))
        {
            int n = 0;
            foreach (var g in duplicates.OrderBy(g => g.Key.ClassificationId, StringComparer.Ordinal))
                names[g.Key] = T("L_ScopeDist_DuplicateLabel", names[g.Key], ++n);
        }
        return names;
    }

    /// <summary>
    /// Picks the hint text for a row's kind; any undefined kind gets the unknown-identity hint.
    /// </summary>
    private string Notice(PlanningScopeDistributionKind kind) => T(kind switch
    {
        PlanningScopeDistributionKind.Classified => _dimension == PlanningClassificationKind.Zone
            ? "L_ScopeDist_ZoneGroup" : "L_ScopeDist_StageGroup",
        PlanningScopeDistributionKind.Unassigned => "L_ScopeDist_UnassignedHint",
        PlanningScopeDistributionKind.UnknownIdentity => "L_ScopeDist_UnknownIdentityHint",
        PlanningScopeDistributionKind.UnmatchedCertificate => "L_ScopeDist_UnmatchedCertificateHint",
        _ => "L_ScopeDist_UnknownIdentityHint"
    });

    private void Dimension_Changed(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections made by Render or Clear and acts only when the user picks an entry.
        if (_presenting || DimensionCombo.SelectedItem is not DimensionChoice choice) return;
        _dimension = choice.Kind; Render();
    }
    private void OnLoaded(object sender, RoutedEventArgs e)
    {
        // Loaded can fire more than once, so _subscribed keeps the handler from being added twice;
        // Render then refreshes the texts in the current language.
        if (_subscribed) return; L10n.LanguageChanged += LanguageChanged; _subscribed = true; Render();
    }
    private void OnUnloaded(object sender, RoutedEventArgs e)
    {
        // Removing the handler stops re-renders while the panel is unloaded; the next Loaded
        // subscribes again and re-renders.
        if (!_subscribed) return; L10n.LanguageChanged -= LanguageChanged; _subscribed = false;
    }
    private void LanguageChanged()
    {
        // The event may be raised on another thread, so it re-queues itself on the UI thread
        // without waiting.
        if (!Dispatcher.CheckAccess()) { Dispatcher.BeginInvoke((Action)LanguageChanged); return; }
        Render();
    }
    private static void ProtectReadOnlyKeys(object sender, KeyEventArgs e)
    {
        // Swallowing these keys in the preview phase keeps the grid from starting an edit,
        // deleting or undoing on the read-only snapshot.
        bool ctrl = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        if (e.Key == Key.Delete || e.Key == Key.F2 || ctrl && (e.Key == Key.Z || e.Key == Key.Y))
            e.Handled = true;
    }
    private string Money(double? value)
    {
        // Null, NaN or infinite values show the not-calculable text. Otherwise the value is
        // formatted in the current culture with the configured decimals, e.g. 1234.5 with 2
        // decimals in en-US gives "1,234.50" followed by the currency code.
        if (value is null || !Double.IsFinite(value.Value)) return T("L_ScopeDist_NotCalculable");
        return value.Value.ToString("N" + _amountDecimals, CultureInfo.CurrentCulture) + " " + _currencyCode;
    }
    private static string Date(DateTime date) => date.ToString("d", CultureInfo.CurrentCulture);
    private static string Count(int count) => count.ToString("N0", CultureInfo.CurrentCulture);
    /// <summary>
    /// When there are no arguments the raw text is returned, so braces in an unformatted string are
    /// never passed to String.Format.
    /// </summary>
    private static string T(string key, params object[] args)
    {
        string text = L10n.Get(key);
        return args.Length == 0 ? text : String.Format(CultureInfo.CurrentCulture, text, args);
    }
}
