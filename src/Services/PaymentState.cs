using System.Collections.Generic;

namespace Bribenia.Services
{
    /// <summary>
    /// Kind of a payment statement; only Avance statements certify progress.
    /// </summary>
    public enum PaymentStateKind
    {
        Avance,
        Anticipo
    }

    /// <summary>
    /// Percentages applied over the direct cost of a statement. IVA falls on the categories marked
    /// in IvaApply*, and on overhead and profit only when IvaIncludeOverheadProfit is set; the legacy
    /// engine charges it on the whole net amount.
    /// </summary>
    public class PaymentCoefficients
    {
        public double OverheadPercent { get; set; }
        public double ProfitPercent { get; set; }
        public double TaxPercent { get; set; }
        public double FactorsBeforeTaxPercent { get; set; }
        public double FactorsAfterTaxPercent { get; set; }
        public bool IvaApplyMaterial { get; set; } = true;
        public bool IvaApplyLabor { get; set; } = true;
        public bool IvaApplyEquipment { get; set; } = true;
        public bool IvaApplySubcontract { get; set; } = true;
        public bool IvaIncludeOverheadProfit { get; set; }
        public bool LegacyIvaEngine { get; set; }
    }

    // --- Estado de pago (EDP) y sus líneas ---
    public class PaymentState
    {
        public int Number { get; set; }
        public string Concept { get; set; } = "";
        public DateTime Date { get; set; }
        public double UFValue { get; set; }
        public PaymentStateKind Kind { get; set; } = PaymentStateKind.Avance;
        public double AnticipoPercent { get; set; }
        public double AnticipoAmortization { get; set; }
        public double RetentionPercent { get; set; }
        public double Additionals { get; set; }
        public bool IsIssued { get; set; }
        public bool RetentionFrozen { get; set; }
        /// <summary>
        /// When set, the Frozen* percentages replace the budget's current coefficients.
        /// </summary>
        public bool CoefficientsFrozen { get; set; }
        /// <summary>
        /// When set, each line's Frozen* amounts replace the current item's amounts.
        /// </summary>
        public bool AmountsFrozen { get; set; }
        public double FrozenOverheadPercent { get; set; }
        public double FrozenProfitPercent { get; set; }
        public double FrozenTaxPercent { get; set; }
        public bool FrozenIvaApplyMaterial { get; set; } = true;
        public bool FrozenIvaApplyLabor { get; set; } = true;
        public bool FrozenIvaApplyEquipment { get; set; } = true;
        public bool FrozenIvaApplySubcontract { get; set; } = true;
        public bool FrozenIvaIncludeOverheadProfit { get; set; }
        public bool FrozenLegacyIvaEngine { get; set; }
        public double FrozenAnticipoPercent { get; set; }
        public double FrozenFactorsBeforeTaxPercent { get; set; }
        public double FrozenFactorsAfterTaxPercent { get; set; }
        public int DocumentSnapshotVersion { get; set; }
        public List<PaymentStateLine> Lines { get; set; } = new();

        public string DisplayName => "EDP " + Number;
    }

    public class PaymentStateLine
    {
        public string ItemCode { get; set; } = "";
        /// <summary>
        /// Identity of the budget item across files; empty for lines written before it existed.
        /// </summary>
        public string StableId { get; set; } = "";
        public double AccumulatedPercent { get; set; }
        public double FrozenMaterial { get; set; }
        public double FrozenLabor { get; set; }
        public double FrozenEquipment { get; set; }
        public double FrozenSubcontract { get; set; }
        public double FrozenUndistributed { get; set; }
        public string FrozenItemCode { get; set; } = "";
        public string FrozenItemName { get; set; } = "";
        public string FrozenUnit { get; set; } = "";
        public double? FrozenQuantity { get; set; }
        public string FrozenChapterPath { get; set; } = "";
        public string FrozenChapterLabel { get; set; } = "";
    }
}
