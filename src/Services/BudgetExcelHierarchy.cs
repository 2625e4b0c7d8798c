/*
 * Rebuilds the chapter/subchapter/item hierarchy of a budget worksheet from text in the nature
 * column and from single-cell subtotal formulas. Each chapter's total and price formulas point to
 * the row where its range ends. The result maps each recognized row to its parent row. When the
 * layout cannot be recognized, non-native workbooks get null and native workbooks get an
 * exception.
 */
using ClosedXML.Excel;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;

namespace Bribenia.Services
{
    public static class BudgetExcelHierarchy
    {
        private sealed record NodeRow(int Row, bool IsChapter, bool IsSubChapter, int EndRow);

        public static IReadOnlyDictionary<int, int?>? ReadParents(IXLWorksheet sheet, int headerRow, int natColumn, int priceColumn, int totalColumn, bool nativeWorkbook = false)
        {
            // Without price and total columns, no hierarchy can be read.
            if (priceColumn <= 0 || totalColumn <= 0) return null;
            int lastRow = sheet.LastRowUsed()?.RowNumber() ?? headerRow;
            string totalLetter = ColumnLetter(totalColumn);
            // Matches a formula that is exactly one cell in the total column, with optional $
            // markers. For example, "$H$42" or "h42" captures 42; a leading zero, a range or
            // arithmetic does not match.
            var chapterFormula = new Regex(@"^\$?" + totalLetter + @"\$?([1-9][0-9]*)$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
            var nodes = new List<NodeRow>();
            int eligibleChapters = 0;
            bool unrecognized = false;
            for (int row = headerRow + 1; row <= lastRow; row++)
            {
                string nat = sheet.Cell(row, natColumn).GetString().Trim();
                bool containsChapter = IsChapter(nat);
                if (containsChapter || nat.Contains("Partida", StringComparison.OrdinalIgnoreCase))
                {
                    int endRow = 0;
                    if (containsChapter)
                    {
                        var total = chapterFormula.Match(sheet.Cell(row, totalColumn).FormulaA1.Trim().TrimStart('='));
                        var price = chapterFormula.Match(sheet.Cell(row, priceColumn).FormulaA1.Trim().TrimStart('='));
                        // A chapter is eligible when both formulas point to the same row. If no
                        // chapter is eligible, the sheet is not using this layout.
                        if (total.Success && price.Success && total.Groups[1].Value == price.Groups[1].Value) eligibleChapters++;
                        // The end row must come after the chapter, lie within the used rows and
                        // have a blank nature cell.
                        bool valid = total.Success && price.Success &&
                            int.TryParse(total.Groups[1].Value, out endRow) &&
                            total.Groups[1].Value == price.Groups[1].Value &&
                            endRow > row && endRow <= lastRow &&
                            string.IsNullOrWhiteSpace(sheet.Cell(endRow, natColumn).GetString());
                        unrecognized |= !valid;
                    }
                    // A "Subcap" label counts as both a chapter and a subchapter.
                    nodes.Add(new NodeRow(row, containsChapter, nat.Contains("Subcap", StringComparison.OrdinalIgnoreCase), endRow));
                }
            }
            // A sheet with no eligible chapters gets null, even when it is native.
            if (eligibleChapters == 0) return null;
            if (unrecognized) return UnrecognizedOrInvalid(nativeWorkbook);
            var result = new Dictionary<int, int?>();
            var stack = new Stack<NodeRow>();
            foreach (var node in nodes)
            {
                while (stack.Count > 0 && node.Row > stack.Peek().EndRow) stack.Pop();
                int? parent = stack.Count > 0 ? stack.Peek().Row : null;
                if (node.IsChapter)
                {
                    // A subchapter must be nested and a top-level chapter must not be. A nested
                    // range must also end strictly before its enclosing range. For example,
                    // Capítulo row 5 "=H20", Subcapítulo row 6 "=H12" and Partida row 7 give
                    // 5→null, 6→5 and 7→6, while a Partida at row 13 would map to 5.
                    if (node.IsSubChapter != parent.HasValue || (stack.Count > 0 && node.EndRow >= stack.Peek().EndRow))
                        return UnrecognizedOrInvalid(nativeWorkbook);
                    stack.Push(node);
                }
                else if (!parent.HasValue) return UnrecognizedOrInvalid(nativeWorkbook);
                result.Add(node.Row, parent);
            }
            return result;
        }

        public static bool IsChapter(string nat) =>
            nat.Contains("Capítulo", StringComparison.OrdinalIgnoreCase) ||
            nat.Contains("Capitulo", StringComparison.OrdinalIgnoreCase) ||
            nat.Contains("Subcap", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Bijective base-26 conversion: 1→A, 26→Z, 27→AA (26%26 gives 'A', then 1 becomes 0 and
        /// gives 'A'). Zero or a negative number gives "".
        /// </summary>
        private static string ColumnLetter(int number)
        {
            string letters = "";
            while (number > 0)
            {
                number--;
                letters = (char)('A' + number % 26) + letters;
                number /= 26;
            }
            return letters;
        }

        private static IReadOnlyDictionary<int, int?>? UnrecognizedOrInvalid(bool nativeWorkbook)
        {
            // For non-native workbooks, an unrecognized layout means no hierarchy rather than an
            // error.
            if (!nativeWorkbook) return null;
            throw new InvalidDataException(Bribenia.Helpers.L10n.Get("L_Workbook_CompatibilityUnreadable"),
                new InvalidDataException("Bribenia chapter subtotal ranges are incomplete or overlap. Positional metadata was not applied."));
        }
    }
}
