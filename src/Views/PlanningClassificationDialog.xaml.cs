/*
 * A WPF dialog sets the zone and stage of a set of selected planning tasks. The constructor runs
 * Configure once per kind, and each run builds a combo of keep, clear, every existing
 * classification and create-new, plus the rename check, name box and scope hint that go with it.
 * On Apply, Read turns each group into an edit and an optional renamed target.
 * PlanningClassificationService.PrepareEdit then yields the Changes, which are kept with
 * DialogResult true. Argument or operation exceptions are shown as a validation message instead,
 * and the dialog stays open.
 */
using System.Windows;
using System.Windows.Controls;
using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.Views;

public partial class PlanningClassificationDialog : Window
{
    private readonly IReadOnlyList<PlanningEntry> _entries;
    private readonly IReadOnlySet<string> _taskIds;

    public IReadOnlyList<PlanningClassificationChange> Changes { get; private set; } = [];

    public PlanningClassificationDialog(
        IReadOnlyList<PlanningEntry> entries,
        IReadOnlySet<string> taskIds)
    {
        _entries = entries;
        // Copied into an ordinal set, so Id matching is case-sensitive whatever comparer the
        // caller's set uses.
        _taskIds = new HashSet<string>(taskIds, StringComparer.Ordinal);
        InitializeComponent();
        L10n.Attach(this);
        // Height is capped at the work area minus 48 but never below 260: a work area of 250 gives
        // 202, which is raised to 260.
        MaxHeight = Math.Max(260, Math.Min(MaxHeight, SystemParameters.WorkArea.Height - 48));
        SelectionText.Text = string.Format(L10n.Get(
            _taskIds.Count == 1 ? "L_PlanClass_SelectionSingle" : "L_PlanClass_Selection"),
            _taskIds.Count);
        Configure(PlanningClassificationKind.Zone, ZoneCombo, RenameZoneCheck, ZoneNameBox, ZoneRenameHint);
        Configure(PlanningClassificationKind.Stage, StageCombo, RenameStageCheck, StageNameBox, StageRenameHint);
        ApplyButton.IsEnabled = _taskIds.Count > 0;
        Loaded += (_, _) => ZoneCombo.Focus();
    }

    private void Configure(
        PlanningClassificationKind kind,
        ComboBox combo,
        CheckBox rename,
        TextBox name,
        TextBlock hint)
    {
        // The selection state decides the Keep label and the initial choice; options are every
        // classification of this kind found in the entries.
        var current = PlanningClassificationService.InspectSelection(_entries, _taskIds, kind);
        var options = PlanningClassificationService.GetOptions(_entries, kind);
        var rows = new List<Choice>
        {
            new(ChoiceKind.Keep, L10n.Get(current.IsMixed ? "L_PlanClass_KeepMixed" : "L_PlanClass_Keep")),
            new(ChoiceKind.Clear, L10n.Get(kind == PlanningClassificationKind.Zone
                ? "L_PlanClass_NoZone"
                : "L_PlanClass_NoStage"))
        };
        // Numbers come from ordinal Id order, not list order: ids "b","a" make a=1 and b=2, so b's
        // row reads "2 · label" even when listed first.
        var indexes = options
            .OrderBy(o => o.Id, StringComparer.Ordinal).Select((option, index) => (option.Id, index + 1))
            .ToDictionary(value => value.Id, value => value.Item2, StringComparer.Ordinal);
        rows.AddRange(options.Select(option => new Choice(
            ChoiceKind.Existing,
            indexes[option.Id] + " · " + option.Label,
            option)));
        rows.Add(new Choice(ChoiceKind.Create, L10n.Get(kind == PlanningClassificationKind.Zone
            ? "L_PlanClass_NewZone"
            : "L_PlanClass_NewStage")));
        combo.ItemsSource = rows;
        // A uniform value selects its row, or Keep if no option has that Id; a mixed selection
        // selects Keep; a uniform absence selects Clear.
        combo.SelectedItem = !current.IsMixed && current.Value is not null
            ? rows.FirstOrDefault(c => c.Value?.Id == current.Value.Id) ?? rows[0]
            : current.IsMixed ? rows[0] : rows[1];

        // resetName refills the name box with the chosen label, or empties it for create, so
        // switching rows never carries stale text.
        void Refresh(bool resetName)
        {
            var selected = combo.SelectedItem as Choice;
            var existing = selected?.Kind == ChoiceKind.Existing;
            rename.Visibility = existing ? Visibility.Visible : Visibility.Collapsed;
            if (!existing) rename.IsChecked = false;
            var renaming = selected?.Kind == ChoiceKind.Create ||
                (existing && rename.IsChecked == true);
            name.Visibility = renaming ? Visibility.Visible : Visibility.Collapsed;
            if (resetName) name.Text = existing ? selected!.Value!.Label : "";
            if (existing && rename.IsChecked == true)
            {
                // Summary entries are left out of the rename scope count.
                var count = _entries.Count(e =>
                    !e.IsSummary &&
                    (kind == PlanningClassificationKind.Zone ? e.Zone : e.Stage)?.Id == selected!.Value!.Id);
                hint.Text = string.Format(L10n.Get(
                    count == 1 ? "L_PlanClass_RenameScopeSingle" : "L_PlanClass_RenameScope"),
                    count);
                hint.Visibility = Visibility.Visible;
            }
            else hint.Visibility = Visibility.Collapsed;
            ValidationText.Visibility = Visibility.Collapsed;
        }
        // Unchecking first can raise Unchecked and run Refresh(false), before the resetting
        // refresh that follows.
        combo.SelectionChanged += (_, _) => { rename.IsChecked = false; Refresh(resetName: true); };
        rename.Checked += (_, _) => Refresh(resetName: true);
        // Unchecking keeps whatever the user typed.
        rename.Unchecked += (_, _) => Refresh(resetName: false);
        name.TextChanged += (_, _) => ValidationText.Visibility = Visibility.Collapsed;
        Refresh(resetName: true);
    }

    private (PlanningClassificationEdit Edit, PlanningClassification? Target) Read(
        PlanningClassificationKind kind,
        ComboBox combo,
        CheckBox rename,
        TextBox name)
    {
        // Nothing selected throws InvalidOperationException, which Apply_Click reports as a
        // conflict.
        if (combo.SelectedItem is not Choice choice) throw new InvalidOperationException();
        if (choice.Kind == ChoiceKind.Keep) return (PlanningClassificationEdit.Keep, null);
        if (choice.Kind == ChoiceKind.Clear) return (PlanningClassificationEdit.Clear, null);
        if (choice.Kind == ChoiceKind.Create)
        {
            return (PlanningClassificationEdit.Set(
                PlanningClassificationService.ResolveOrCreate(_entries, kind, name.Text)), null);
        }
        var existing = choice.Value!;
        // A target is returned only for a rename, so PrepareEdit receives the renamed
        // classification separately from plain assignments.
        if (rename.IsChecked != true) return (PlanningClassificationEdit.Set(existing), null);
        var renamed = existing.Rename(name.Text);
        return (PlanningClassificationEdit.Set(renamed), renamed);
    }

    /// <summary>
    /// Zone is read before stage; a failure in either leaves Changes and DialogResult untouched.
    /// </summary>
    private void Apply_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            var zone = Read(PlanningClassificationKind.Zone, ZoneCombo, RenameZoneCheck, ZoneNameBox);
            var stage = Read(PlanningClassificationKind.Stage, StageCombo, RenameStageCheck, StageNameBox);
            Changes = PlanningClassificationService.PrepareEdit(
                _entries, _taskIds, zone.Edit, stage.Edit, zone.Target, stage.Target);
            DialogResult = true;
        }
        catch (ArgumentException)
        {
            ValidationText.Text = L10n.Get("L_PlanClass_InvalidName");
            ValidationText.Visibility = Visibility.Visible;
        }
        catch (InvalidOperationException)
        {
            ValidationText.Text = L10n.Get("L_PlanClass_Conflict");
            ValidationText.Visibility = Visibility.Visible;
        }
    }

    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;

    private enum ChoiceKind { Keep, Clear, Existing, Create }

    private sealed record Choice(
        ChoiceKind Kind,
        string Text,
        PlanningClassification? Value = null)
    {
        /// <summary>
        /// Existing rows yield their bare label without the number prefix; other rows yield their
        /// display text.
        /// </summary>
        public string SearchText => Value?.Label ?? Text;
    }
}
