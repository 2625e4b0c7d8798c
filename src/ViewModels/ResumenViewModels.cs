using Bribenia.Services;

namespace Bribenia.ViewModels
{
    /// <summary>
    /// All text fields start empty rather than null, so bindings show blanks.
    /// </summary>
    public class SummaryRow
    {
        public string EdP { get; set; } = "";
        public string Concepto { get; set; } = "";
        public string Fecha { get; set; } = "";
        public string Estado { get; set; } = "";
        public double Periodo { get; set; }
        public double Acumulado { get; set; }
        public double AmortAnticipo { get; set; }
        public double Retencion { get; set; }
        public double Liquido { get; set; }
    }

    public class StatusBucket
    {
        public string Status { get; set; } = "";
        public int Count { get; set; }
    }

    public class PortfolioRow
    {
        /// <summary>
        /// The only string here with no initializer, so it stays null unless set, unlike the other
        /// text fields.
        /// </summary>
        public string FolderId { get; set; }
        public string FilePath { get; set; } = "";
        public string ProjectName { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string StatusDisplay { get; set; } = "";
        /// <summary>
        /// Defaults to a dash so a row with no computed total still shows something in the grid.
        /// </summary>
        public string TotalDisplay { get; set; } = "—";
        public string SavedDisplay { get; set; } = "";
        public bool IsMissing { get; set; }

        /// <summary>
        /// One row per budget of the linked-models index, with the figures its _BudgetMeta saved. A
        /// file that is gone is marked missing; one that cannot be read keeps only its path.
        /// </summary>
        public static List<PortfolioRow> FromIndex(IEnumerable<IndiceModelosEnlazados.Ficha> fichas)
            => fichas.Select(f =>
            {
                var row = new PortfolioRow { FilePath = f.Ruta, IsMissing = !File.Exists(f.Ruta) };
                if (row.IsMissing || ExportService.ReadMetadata(f.Ruta) is not { } meta) return row;
                row.ProjectName = meta.ProjectName;
                row.ClientName = meta.ClientName;
                row.StatusDisplay = meta.ProjectStatus;
                // A cached total of 0 means "not cached": the row keeps its dash.
                if (meta.GrandTotalCached != 0) row.TotalDisplay = meta.GrandTotalCached.ToString("N2");
                row.SavedDisplay = meta.SavedAt;
                return row;
            }).ToList();
    }

    public class PortfolioStatusFilter
    {
        public string Value { get; }
        public string Display { get; }
        /// <summary>
        /// Both values are fixed at construction; a filter choice cannot be edited afterwards.
        /// </summary>
        public PortfolioStatusFilter(string value, string display)
        {
            Value = value;
            Display = display;
        }
    }
}
