/*
 * A modal window collects export choices and exposes them as read-only properties for the caller
 * to read after ShowDialog returns true. The properties are only filled when Export is clicked, so
 * after Cancel they keep their initial defaults. When a budget view model is passed, the cover
 * checkbox starts from its setting and a nested dialog can edit the cover; without one, the cover
 * row is hidden.
 */
using System.Windows;
using Bribenia.Helpers;
using Bribenia.ViewModels;

namespace Bribenia.Views
{
    public partial class ExportDialog : Window
    {
        /// <summary>
        /// Null when no budget is given, in which case cover configuration returns immediately.
        /// </summary>
        private readonly BudgetViewModel? _vm;

        public enum ExportFormat { Excel, Pdf }
        public ExportFormat Format { get; private set; }
        public string Level { get; private set; } = "All";
        public string ExportCurrencyName { get; private set; } = "";
        /// <summary>
        /// A factor of 0 with an empty name means no currency conversion was requested.
        /// </summary>
        public double ExportCurrencyFactor { get; private set; }
        public bool IncludeAnalysis { get; private set; } = true;
        public bool IncludeCover { get; private set; }

        public ExportDialog(BudgetViewModel? vm = null)
        {
            InitializeComponent();
            L10n.Attach(this);
            _vm = vm;
            if (_vm != null)
                IncludeCoverCheck.IsChecked = _vm.CoverEnabled;
            else
                CoverRow.Visibility = Visibility.Collapsed;
        }

        private void ConfigCover_Click(object sender, RoutedEventArgs e)
        {
            if (_vm == null) return;
            var d = new CoverPageDialog(_vm) { Owner = this };
            // Recording the flag before the nested dialog lets the checkbox follow only a change
            // made there, so a manual tick is otherwise kept.
            bool before = _vm.CoverEnabled;
            d.ShowDialog();
            // Mantiene la casilla de este diálogo sincronizada con el cambio.
            if (_vm.CoverEnabled != before)
                IncludeCoverCheck.IsChecked = _vm.CoverEnabled;
        }

        private void Currency_Changed(object sender, RoutedEventArgs e)
        {
            // This handler can fire while the XAML is still loading, before CurrencyFields is
            // assigned, hence the null check.
            if (CurrencyFields != null)
                CurrencyFields.IsEnabled = CurrencyOther.IsChecked == true;
        }

        private void Export_Click(object sender, RoutedEventArgs e)
        {
            Format = FormatPdf.IsChecked == true ? ExportFormat.Pdf : ExportFormat.Excel;

            // The first checked level wins, and with none checked the level falls back to "All".
            if      (LevelItems.IsChecked       == true) Level = "Items";
            else if (LevelSubChapters.IsChecked == true) Level = "SubChapters";
            else if (LevelChapters.IsChecked    == true) Level = "Chapters";
            else                                         Level = "All";

            // The other currency applies only if the factor parses and is positive, so "0" or
            // unreadable text clears both values, and a blank name becomes "USD".
            if (CurrencyOther.IsChecked == true
                && PriceInput.TryParse(CurrencyFactorBox.Text, out double f) && f > 0)
            {
                ExportCurrencyName   = string.IsNullOrWhiteSpace(CurrencyNameBox.Text)
                    ? "USD"
                    : CurrencyNameBox.Text.Trim();
                ExportCurrencyFactor = f;
            }
            else
            {
                ExportCurrencyName   = "";
                ExportCurrencyFactor = 0;
            }

            IncludeAnalysis = IncludeAnalysisCheck.IsChecked == true;
            IncludeCover    = IncludeCoverCheck.IsChecked    == true;
            DialogResult    = true;
            Close();
        }

        private void Cancel_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
