using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using Bribenia.Models;
using Bribenia.Helpers;
using System.Windows.Threading;
using Bribenia.Controls;

namespace Bribenia.Views
{
    /// <summary>
    /// One assignable target offered to an imported activity.
    /// </summary>
    public sealed record PlanningImportTargetOption(string StableId, string Label);

    /// <summary>
    /// A field offered by the External mapping dialog. The label is the
    /// text shown for the field.
    /// </summary>
    public sealed class PlanningExternalCsvFieldOption : INotifyPropertyChanged
    {
        private string _label;

        public PlanningExternalCsvFieldOption(string field, string label)
        {
            Field = field;
            // The constructor sets the label directly, so no change event fires for the initial
            // value.
            _label = label;
        }

        public string Field { get; }

        public string Label
        {
            get => _label;
            set
            {
                // Equal labels raise nothing; only a real change notifies the bound view.
                if (_label == value)
                    return;
                _label = value;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Label)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// One row of the External per-column assignment grid.
    /// </summary>
    public sealed class PlanningExternalCsvColumnRow : INotifyPropertyChanged
    {
        private readonly string _header;
        private string _field;

        /// <summary>
        /// Index is zero-based; HeaderLabel shows Index + 1, so index 0 is presented as column 1.
        /// </summary>
        public PlanningExternalCsvColumnRow(int index, string header, string field, string sample)
        {
            Index = index;
            Sample = sample;
            // The header is kept raw; a blank or whitespace header is swapped for the localized
            // blank text only when HeaderLabel is read.
            _header = header;
            _field = field;
        }

        public int Index { get; }

        public string Sample { get; }

        /// <summary>Live label: re-evaluated when the language changes.</summary>
        public string HeaderLabel => string.Format(L10n.Get("L_ExternalCsv_ColumnOrdinal"), Index + 1,
            string.IsNullOrWhiteSpace(_header) ? L10n.Get("L_ExternalCsv_BlankHeader") : _header);

        public string Field
        {
            get => _field;
            set
            {
                // A null assignment is stored as an empty string, so Field is never null after a
                // set; the constructor value is kept as given and may still be null.
                var incoming = value ?? "";
                // Setting the same value raises no PropertyChanged, so bindings that write back
                // the current value do not loop or re-notify.
                if (_field == incoming)
                    return;
                _field = incoming;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Field)));
            }
        }

        /// <summary>Forces the header label to be re-evaluated (e.g. on language change).</summary>
        public void RefreshLabel()
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HeaderLabel)));

        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// View model for one import mapping row: which source column lands
    /// in which target field.
    /// </summary>
    public sealed class PlanningImportMappingRow : INotifyPropertyChanged
    {
        private string _target;

        public PlanningImportMappingRow(
            string sourceStableId,
            string label,
            bool external,
            string target)
        {
            SourceStableId = sourceStableId;
            SourceLabel = label;
            IsExternal = external;
            // The initial target is stored without null conversion and without raising
            // PropertyChanged.
            _target = target;
        }

        public string SourceStableId { get; }

        public string SourceLabel { get; }

        public bool IsExternal { get; }

        public string TargetStableId
        {
            get => _target;
            set
            {
                // Null becomes an empty string, so clearing a selection in the UI reads as "" and
                // a later "" set is treated as no change.
                string safe = value ?? "";
                if (_target == safe)
                    return;
                _target = safe;
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TargetStableId)));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;
    }
}
