/*
 * Plain data holders for a payment statement: per-item cost inputs, computed totals and contract
 * details for export. Apart from the computed line Total, none of these classes has logic; they
 * carry values between whatever code fills and reads them.
 */
namespace Bribenia.Services
{
    // --- Entrada de datos para cálculo de línea ---
    public class PaymentLineInput
    {
        public double Material { get; set; }
        public double Labor { get; set; }
        public double Equipment { get; set; }
        public double Subcontract { get; set; }
        /// <summary>
        /// Computed on every read rather than stored, so it always reflects the current four
        /// components; Undistributed is not part of it. Example: 100 + 50 + 20 + 30 gives 200.
        /// </summary>
        public double Total => Material + Labor + Equipment + Subcontract;

        public double Undistributed { get; set; }
        public double AccumulatedPercent { get; set; }
        public double PreviousPercent { get; set; }
        /// <summary>
        /// Defaults to an empty string, so it is never null unless set so.
        /// </summary>
        public string ItemCode { get; set; } = "";
    }

    // --- Totales calculados ---
    public class PaymentTotals
    {
        public double Material { get; set; }
        public double Labor { get; set; }
        public double Equipment { get; set; }
        public double Subcontract { get; set; }
        public double DirectCost { get; set; }
        public double Overhead { get; set; }
        public double Profit { get; set; }
        public double FactorsBeforeTax { get; set; }
        public double FactorsAfterTax { get; set; }
        public double NetTotal { get; set; }
        public double Tax { get; set; }
        public double GrossTotal { get; set; }
    }

    // --- Resultado completo de columnas ---
    public class PaymentStateResult
    {
        /// <summary>
        /// All three columns start as empty instances, so callers can assign fields without a null
        /// check.
        /// </summary>
        public PaymentTotals Accumulated { get; set; } = new PaymentTotals();
        public PaymentTotals Previous { get; set; } = new PaymentTotals();
        public PaymentTotals Period { get; set; } = new PaymentTotals();
    }

    // --- Datos de contrato para exportación ---
    public class PaymentContractInfo
    {
        public string ProjectName { get; set; } = "";
        public string Mandante { get; set; } = "";
        public string Contratista { get; set; } = "";
        public string Ubicacion { get; set; } = "";
        public string CurrencyLabel { get; set; } = "$";
        /// <summary>
        /// Defaults to 1.0, which leaves amounts unchanged when multiplied.
        /// </summary>
        public double ConversionFactor { get; set; } = 1.0;
        public double AnticipoPercent { get; set; }
        public double RetentionPercent { get; set; }
    }
}
