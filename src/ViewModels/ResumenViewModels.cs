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
