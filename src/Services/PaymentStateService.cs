using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// One row of a payment statement as certified: its contract amount (the line's direct cost at
    /// 100 %) and the accumulated, previous and period amounts. IsCurrent is false for a line that
    /// only the previous statement holds.
    /// </summary>
    public sealed record PaymentDocumentRow(
        string StableId,
        bool IsCurrent,
        string Code,
        string Name,
        string Unit,
        double? Quantity,
        double ContractTotal,
        double AccumulatedAmount,
        double PreviousAmount,
        double PeriodAmount);

    /// <summary>
    /// Amounts of a payment statement (EDP): each line's direct cost, split by resource type, comes
    /// from its frozen amounts when the statement froze them and otherwise from the current budget
    /// item; the accumulated column takes the line's accumulated percent, the previous column the
    /// percent the previous statement certified for the same line, and the period is the difference.
    /// </summary>
    public static class PaymentStateService
    {
        /// <summary>
        /// True when the statement froze both its amounts and its coefficients, so that it can be
        /// valued without the current budget.
        /// </summary>
        public static bool HasFinancialSnapshot(PaymentState state)
            => state.AmountsFrozen && state.CoefficientsFrozen;

        /// <summary>
        /// The statement's frozen coefficients when it froze them, else the current ones.
        /// </summary>
        public static PaymentCoefficients EffectiveCoefficients(PaymentState state, PaymentCoefficients current)
            => !state.CoefficientsFrozen ? current : new PaymentCoefficients
            {
                OverheadPercent = state.FrozenOverheadPercent,
                ProfitPercent = state.FrozenProfitPercent,
                TaxPercent = state.FrozenTaxPercent,
                FactorsBeforeTaxPercent = state.FrozenFactorsBeforeTaxPercent,
                FactorsAfterTaxPercent = state.FrozenFactorsAfterTaxPercent,
                IvaApplyMaterial = state.FrozenIvaApplyMaterial,
                IvaApplyLabor = state.FrozenIvaApplyLabor,
                IvaApplyEquipment = state.FrozenIvaApplyEquipment,
                IvaApplySubcontract = state.FrozenIvaApplySubcontract,
                IvaIncludeOverheadProfit = state.FrozenIvaIncludeOverheadProfit,
                LegacyIvaEngine = state.FrozenLegacyIvaEngine
            };

        /// <summary>
        /// The issued progress statement that comes right before <paramref name="state"/> in date
        /// and number order; null for the first one.
        /// </summary>
        public static PaymentState? FindPrevious(IEnumerable<PaymentState> documents, PaymentState state)
            => documents
                .Where(d => !ReferenceEquals(d, state) && d.IsIssued && d.Kind == PaymentStateKind.Avance
                    && (d.Date.Date < state.Date.Date || d.Date.Date == state.Date.Date && d.Number < state.Number))
                .OrderBy(d => d.Date.Date).ThenBy(d => d.Number)
                .LastOrDefault();

        /// <summary>
        /// A statement's amounts can be checked when its number is its own and both it and the
        /// statement before it hold a financial snapshot.
        /// </summary>
        public static bool CanVerifyAmounts(PaymentState state, IEnumerable<PaymentState> documents)
        {
            var all = documents.ToList();
            if (!HasFinancialSnapshot(state) || all.Any(d => !ReferenceEquals(d, state) && d.Number == state.Number))
                return false;
            var previous = FindPrevious(all, state);
            return previous is null || HasFinancialSnapshot(previous);
        }

        public static PaymentStateResult Calculate(
            PaymentState state, PaymentState? previous,
            IReadOnlyList<BudgetChapter> roots, PaymentCoefficients coefficients)
        {
            var lines = Lines(state, previous, roots).Select(l => l.Input).ToList();
            var effective = EffectiveCoefficients(state, coefficients);
            var accumulated = Totals(lines, l => l.AccumulatedPercent, effective);
            var previousTotals = Totals(lines, l => l.PreviousPercent, effective);
            return new PaymentStateResult
            {
                Accumulated = accumulated,
                Previous = previousTotals,
                Period = Difference(accumulated, previousTotals)
            };
        }

        /// <summary>
        /// The statement's lines valued at 100 %: the contract the statement certifies against.
        /// </summary>
        public static PaymentTotals DocumentContractTotals(
            PaymentState state, IReadOnlyList<BudgetChapter> roots, PaymentCoefficients coefficients)
            => Totals(Lines(state, null, roots).Select(l => l.Input), _ => 100.0,
                EffectiveCoefficients(state, coefficients));

        public static IReadOnlyList<PaymentDocumentRow> BuildDocumentRows(
            PaymentState state, PaymentState? previous, IReadOnlyList<BudgetChapter> roots)
            => Lines(state, previous, roots).Select(l =>
            {
                double contract = l.Input.Total + l.Input.Undistributed;
                double accumulated = contract * l.Input.AccumulatedPercent / 100.0;
                double prior = contract * l.Input.PreviousPercent / 100.0;
                return new PaymentDocumentRow(l.Line.StableId, l.IsCurrent,
                    Text(l.Line.FrozenItemCode, l.Item?.Code, l.Line.ItemCode),
                    Text(l.Line.FrozenItemName, l.Item?.DisplayName, ""),
                    Text(l.Line.FrozenUnit, l.Item?.Unit, ""),
                    l.Line.FrozenQuantity ?? l.Item?.Quantity,
                    contract, accumulated, prior, accumulated - prior);
            }).ToList();

        private sealed record ValuedLine(PaymentStateLine Line, BudgetItem? Item, PaymentLineInput Input, bool IsCurrent);

        /// <summary>
        /// The statement's lines, each with the percent the previous statement certified for it,
        /// followed by the previous statement's lines this one no longer holds (at 0 % accumulated).
        /// </summary>
        private static List<ValuedLine> Lines(PaymentState state, PaymentState? previous, IReadOnlyList<BudgetChapter> roots)
        {
            var items = roots.SelectMany(c => c.GetAllItems()).ToList();
            var result = new List<ValuedLine>();
            var matched = new HashSet<PaymentStateLine>(ReferenceEqualityComparer.Instance);
            foreach (var line in state.Lines)
            {
                var before = previous?.Lines.FirstOrDefault(p => !matched.Contains(p) && SameLine(p, line));
                if (before is not null) matched.Add(before);
                var item = state.AmountsFrozen ? null : FindItem(items, line);
                result.Add(new ValuedLine(line, item ?? FindItem(items, line),
                    Input(line, item, line.AccumulatedPercent, before?.AccumulatedPercent ?? 0), true));
            }
            if (previous is not null)
                foreach (var line in previous.Lines.Where(p => !matched.Contains(p)))
                {
                    var item = previous.AmountsFrozen ? null : FindItem(items, line);
                    result.Add(new ValuedLine(line, item ?? FindItem(items, line),
                        Input(line, item, 0, line.AccumulatedPercent), false));
                }
            return result;
        }

        private static PaymentLineInput Input(PaymentStateLine line, BudgetItem? item, double accumulated, double previous)
        {
            var input = new PaymentLineInput
            {
                ItemCode = line.ItemCode,
                AccumulatedPercent = accumulated,
                PreviousPercent = previous
            };
            if (item is null)
            {
                input.Material = line.FrozenMaterial;
                input.Labor = line.FrozenLabor;
                input.Equipment = line.FrozenEquipment;
                input.Subcontract = line.FrozenSubcontract;
                input.Undistributed = line.FrozenUndistributed;
            }
            else
            {
                input.Material = item.MaterialTotal;
                input.Labor = item.LaborTotal;
                input.Equipment = item.EquipmentTotal;
                input.Subcontract = item.SubcontractTotal;
                input.Undistributed = item.TotalCost - input.Total;
            }
            return input;
        }

        private static bool SameLine(PaymentStateLine a, PaymentStateLine b)
            => !string.IsNullOrEmpty(a.StableId) && !string.IsNullOrEmpty(b.StableId)
                ? a.StableId == b.StableId
                : string.Equals(a.ItemCode, b.ItemCode, StringComparison.Ordinal);

        /// <summary>
        /// The budget item of a line by its stable id, else by its code when only one item has it.
        /// </summary>
        private static BudgetItem? FindItem(List<BudgetItem> items, PaymentStateLine line)
        {
            if (!string.IsNullOrEmpty(line.StableId))
                return items.FirstOrDefault(i => i.Id == line.StableId);
            var byCode = items.Where(i => i.Code == line.ItemCode).Take(2).ToList();
            return byCode.Count == 1 ? byCode[0] : null;
        }

        /// <summary>
        /// Direct cost at the given percent per line, then overhead, profit and the factors as
        /// percents of the direct cost, and IVA on the taxed part.
        /// </summary>
        private static PaymentTotals Totals(
            IEnumerable<PaymentLineInput> lines, Func<PaymentLineInput, double> percent, PaymentCoefficients c)
        {
            var t = new PaymentTotals();
            double undistributed = 0;
            foreach (var line in lines)
            {
                double f = percent(line) / 100.0;
                t.Material += line.Material * f;
                t.Labor += line.Labor * f;
                t.Equipment += line.Equipment * f;
                t.Subcontract += line.Subcontract * f;
                undistributed += line.Undistributed * f;
            }
            t.DirectCost = t.Material + t.Labor + t.Equipment + t.Subcontract + undistributed;
            t.Overhead = t.DirectCost * c.OverheadPercent / 100.0;
            t.Profit = t.DirectCost * c.ProfitPercent / 100.0;
            t.FactorsBeforeTax = t.DirectCost * c.FactorsBeforeTaxPercent / 100.0;
            t.NetTotal = t.DirectCost + t.Overhead + t.Profit + t.FactorsBeforeTax;
            bool allTaxed = c.IvaApplyMaterial && c.IvaApplyLabor && c.IvaApplyEquipment && c.IvaApplySubcontract;
            double taxed = c.LegacyIvaEngine ? t.NetTotal
                : (c.IvaApplyMaterial ? t.Material : 0) + (c.IvaApplyLabor ? t.Labor : 0)
                  + (c.IvaApplyEquipment ? t.Equipment : 0) + (c.IvaApplySubcontract ? t.Subcontract : 0)
                  + (allTaxed ? undistributed : 0) + t.FactorsBeforeTax
                  + (c.IvaIncludeOverheadProfit ? t.Overhead + t.Profit : 0);
            t.Tax = taxed * c.TaxPercent / 100.0;
            t.FactorsAfterTax = t.DirectCost * c.FactorsAfterTaxPercent / 100.0;
            t.GrossTotal = t.NetTotal + t.Tax + t.FactorsAfterTax;
            return t;
        }

        private static PaymentTotals Difference(PaymentTotals a, PaymentTotals b) => new()
        {
            Material = a.Material - b.Material,
            Labor = a.Labor - b.Labor,
            Equipment = a.Equipment - b.Equipment,
            Subcontract = a.Subcontract - b.Subcontract,
            DirectCost = a.DirectCost - b.DirectCost,
            Overhead = a.Overhead - b.Overhead,
            Profit = a.Profit - b.Profit,
            FactorsBeforeTax = a.FactorsBeforeTax - b.FactorsBeforeTax,
            FactorsAfterTax = a.FactorsAfterTax - b.FactorsAfterTax,
            NetTotal = a.NetTotal - b.NetTotal,
            Tax = a.Tax - b.Tax,
            GrossTotal = a.GrossTotal - b.GrossTotal
        };

        private static string Text(string? frozen, string? current, string fallback)
            => !string.IsNullOrEmpty(frozen) ? frozen : current ?? fallback;
    }
}
