/*
 * Turns a validated ProgressStatement into two export forms: a ClosedXML workbook with summary,
 * detail, curve, diary and chart sheets, and a PDF whose table pages come from a MigraDoc document
 * and whose curve pages are then drawn with PdfSharpCore. Both paths run
 * ProgressStatementService.Validate before building. Numbers go through the same Number, Percent
 * and Points helpers, in a culture chosen from the document language, and labels are resolved
 * through T and Localize. One DrawChart routine plots the curves through three drawing callbacks,
 * so the bitmap in the workbook and the vector chart in the PDF share one layout. Both export
 * methods write to a temporary file beside the target, then pass it to
 * ExportService.AtomicReplace.
 */
using ClosedXML.Excel;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using Bribenia.Helpers;
using Bribenia.Models;
using System.IO;

namespace Bribenia.Services
{
    public static class ProgressStatementExporter
    {
        /// <summary>
        /// Localization key suffixes for the 16 Detail sheet columns, in column order.
        /// BuildWorkbook writes line fields to columns 1 to 16 by position, so reordering or
        /// inserting a key must be matched in that loop.
        /// </summary>
        private static readonly string[] HeaderKeys =
        [
            "Chapter", "Code", "Item", "Unit", "Quantity", "Weight", "Previous", "Period", "Current", "Planned", "Deviation",
            "Identity", "Path", "Start", "End", "Adjustment"
        ];

        /// <summary>
        /// Disposes the workbook once it is saved. BuildWorkbook itself returns an undisposed
        /// workbook for callers that need it in memory.
        /// </summary>
        public static void ExportExcel(ProgressStatement document, string path)
        {
            using var workbook = BuildWorkbook(document);
            SaveAtomically(path, temp => workbook.SaveAs(temp));
        }

        /// <summary>
        /// The caller owns the returned workbook and must dispose it. Sheets are added in the order
        /// Summary, Detail, Curves, Diary, Chart.
        /// </summary>
        public static XLWorkbook BuildWorkbook(ProgressStatement document)
        {
            // Validation runs before any sheet is created, so an invalid statement throws without
            // leaving a partial workbook.
            ProgressStatementService.Validate(document);
            var workbook = new XLWorkbook();
            var summary = workbook.AddWorksheet(T(document, "Summary"));
            // row advances with each pair, so after the loop row - 1 is the last written row and
            // bounds the wrap range below.
            var row = 1;
            foreach (var item in Summary(document))
            {
                summary.Cell(row, 1).Value = item.Label;
                summary.Cell(row++, 2).Value = item.Value;
            }
            summary.Column(1).Width = 30;
            summary.Column(2).Width = 85;
            summary.Range(1, 1, row - 1, 2).Style.Alignment.WrapText = true;
            summary.Column(1).Style.Font.Bold = true;

            var detail = workbook.AddWorksheet(T(document, "Detail"));
            // Header text is the localized key; for example, "Quantity" is looked up as
            // L_ProgressDoc_Quantity.
            for (var i = 0; i < HeaderKeys.Length; i++) detail.Cell(1, i + 1).Value = T(document, HeaderKeys[i]);
            row = 2;
            foreach (var line in document.Lines)
            {
                detail.Cell(row, 1).Value = line.ChapterName; detail.Cell(row, 2).Value = line.Code; detail.Cell(row, 3).Value = line.Name; detail.Cell(row, 4).Value = line.Unit;
                detail.Cell(row, 5).Value = line.Quantity; detail.Cell(row, 6).Value = line.Weight;
                // Previous, Current and Planned are stored as percentages, and Period and
                // Deviation as percentage points. PutNumber leaves the cell empty when a value is
                // null rather than writing zero.
                PutNumber(detail.Cell(row, 7), line.PreviousPercent, true); PutNumber(detail.Cell(row, 8), line.PeriodPercent, false);
                PutNumber(detail.Cell(row, 9), line.CurrentPercent, true); PutNumber(detail.Cell(row, 10), line.PlannedPercent, true); PutNumber(detail.Cell(row, 11), line.DeviationPercent, false);
                detail.Cell(row, 12).Value = line.StableId; detail.Cell(row, 13).Value = line.ItemPath;
                // A missing date leaves the cell blank instead of writing a default date.
                if (line.StartDate.HasValue) detail.Cell(row, 14).Value = line.StartDate.Value;
                if (line.EndDate.HasValue) detail.Cell(row, 15).Value = line.EndDate.Value;
                detail.Cell(row, 16).Value = line.IsAdjustment ? T(document, "Yes") : "";
                row++;
            }
            // StyleTable sets every table column to width 18, so it must run before the specific
            // widths below or it would overwrite them.
            StyleTable(detail, row - 1, HeaderKeys.Length);
            detail.Column(1).Width = 32;
            detail.Column(3).Width = 60;
            // Columns 14 and 15 are Start and End, and 5 and 6 are Quantity and Weight, matching
            // their positions in HeaderKeys.
            detail.Columns(14, 15).Style.DateFormat.Format = "yyyy-mm-dd";
            detail.Columns(5, 6).Style.NumberFormat.Format = "#,##0.00";

            var curves = workbook.AddWorksheet(T(document, "Curves"));
            string[] curveHeaders = ["Series", "Date", "Value", "Percent", "ReferenceTotal", "Unit", "Reference", "Notes"];
            for (var i = 0; i < curveHeaders.Length; i++) curves.Cell(1, i + 1).Value = T(document, curveHeaders[i]);
            row = 2;
            // One row per sample of every selected series. This includes series without a positive
            // ReferenceTotal, which DrawChart leaves out, so the sheet can list data the chart
            // does not plot.
            foreach (var series in SelectedCurves(document))
            foreach (var sample in series.Samples)
            {
                curves.Cell(row, 1).Value = Localize(document, series.LabelKey); curves.Cell(row, 2).Value = sample.Date;
                if (sample.Value.HasValue) curves.Cell(row, 3).Value = sample.Value.Value;
                // Percent is the sample value over the series ReferenceTotal; for example, 30 of
                // 120 gives 25, written as 0.25 with a percent format. The cell stays blank when
                // either value is missing or the total is not positive.
                PutNumber(curves.Cell(row, 4), Normalize(sample.Value, series.ReferenceTotal), true);
                if (series.ReferenceTotal.HasValue) curves.Cell(row, 5).Value = series.ReferenceTotal.Value;
                // The Reference column joins label and version with a space, even when the version
                // is empty.
                curves.Cell(row, 6).Value = series.Unit; curves.Cell(row, 7).Value = $"{Localize(document, series.ReferenceLabel)} {series.ReferenceVersion}"; curves.Cell(row, 8).Value = Localize(document, series.Note);
                row++;
            }
            StyleTable(curves, row - 1, curveHeaders.Length);
            curves.Column(2).Style.DateFormat.Format = "yyyy-mm-dd";
            curves.Columns(1, 1).Width = 38; curves.Columns(7, 8).Width = 60;

            var diary = workbook.AddWorksheet(T(document, "Diary"));
            string[] diaryHeaders = ["Date", "Kind", "Origin", "Notes"];
            for (var i = 0; i < diaryHeaders.Length; i++) diary.Cell(1, i + 1).Value = T(document, diaryHeaders[i]);
            row = 2;
            foreach (var note in document.DiaryNotes)
            {
                diary.Cell(row, 1).Value = note.DateUtc; diary.Cell(row, 2).Value = note.Kind; diary.Cell(row, 3).Value = note.Origin; diary.Cell(row, 4).Value = note.Text; row++;
            }
            // The 4 matches diaryHeaders.Length.
            StyleTable(diary, row - 1, 4);
            diary.Column(4).Width = 100;

            var chart = workbook.AddWorksheet(T(document, "Chart"));
            chart.Cell(1, 1).Value = Title(document); chart.Cell(2, 1).Value = document.ProjectName;
            // The image height grows by 24 pixels per selected series to make room for DrawChart's
            // legend rows.
            using var png = RenderChartImage(document);
            // The picture is anchored at row 4, which leaves rows 1 and 2 for the title and
            // project name.
            chart.AddPicture(png).MoveTo(chart.Cell(4, 1));
            return workbook;
        }

        /// <summary>
        /// Order matters: MigraDoc renders the table pages first, then AppendCurvePages draws onto
        /// the same PdfDocument. The curve pages therefore come last and continue the page count.
        /// </summary>
        public static void ExportPdf(ProgressStatement document, string path)
        {
            ProgressStatementService.Validate(document);
            var renderer = new PdfDocumentRenderer { Document = BuildDocument(document) };
            renderer.RenderDocument();
            AppendCurvePages(renderer.PdfDocument, document);
            SaveAtomically(path, temp => renderer.PdfDocument.Save(temp));
        }

        /// <summary>
        /// Builds only the MigraDoc model; rendering and the extra curve pages happen in ExportPdf.
        /// </summary>
        public static Document BuildDocument(ProgressStatement document)
        {
            ProgressStatementService.Validate(document);
            var pdf = new Document();
            pdf.Info.Title = Title(document); pdf.Info.Author = document.Responsible;
            var normal = pdf.Styles["Normal"]; normal.Font.Name = "Arial"; normal.Font.Size = 8.5;
            var section = pdf.AddSection();
            section.PageSetup.PageFormat = PageFormat.A4;
            section.PageSetup.Orientation = MigraDocCore.DocumentObjectModel.Orientation.Landscape;
            // A4 landscape is 29.7 cm wide, and the two 1.3 cm margins leave 27.1 cm. The detail,
            // identity and KPI tables are each sized to fill exactly that width.
            section.PageSetup.LeftMargin = Unit.FromCentimeter(1.3); section.PageSetup.RightMargin = Unit.FromCentimeter(1.3); section.PageSetup.TopMargin = Unit.FromCentimeter(1.5); section.PageSetup.BottomMargin = Unit.FromCentimeter(1.5);
            section.Headers.Primary.AddParagraph($"{Title(document)} · {document.ProjectName}").Format.Font.Size = 8;
            // The page field is filled in at render time, so each page shows its own number.
            var footer = section.Footers.Primary.AddParagraph(); footer.AddText($"{T(document, "Page")} "); footer.AddPageField();

            var heading = section.AddParagraph(Title(document));
            heading.Format.Font.Size = 18; heading.Format.Font.Bold = true; heading.Format.SpaceAfter = Unit.FromPoint(9);
            ComposeCompactSummary(section, document);
            var detailHeading = section.AddParagraph(T(document, "Detail"));
            detailHeading.Format.Font.Bold = true; detailHeading.Format.Font.Size = 10;
            // KeepWithNext keeps the heading on the same page as the table that follows it.
            detailHeading.Format.SpaceBefore = Unit.FromPoint(12); detailHeading.Format.SpaceAfter = Unit.FromPoint(5); detailHeading.Format.KeepWithNext = true;

            var table = section.AddTable();
            table.Borders.Width = Unit.FromPoint(.3); table.Borders.Color = new Color(210, 215, 224);
            table.LeftPadding = table.RightPadding = Unit.FromPoint(3); table.TopPadding = table.BottomPadding = Unit.FromPoint(3);
            // These ten widths sum to 27.1 cm, the printable width, so adding a column means
            // shrinking others. Weight and the date, identity, path and adjustment columns of the
            // workbook are not shown here.
            foreach (var width in new[] { 3.9, 1.6, 7.4, 1.2, 2.0, 2.1, 2.0, 2.25, 2.25, 2.4 }) table.AddColumn(Unit.FromCentimeter(width));
            // HeadingFormat makes MigraDoc repeat this row at the top of every page the table
            // spans.
            var header = table.AddRow(); header.HeadingFormat = true; header.Format.Font.Size = 7.4; header.Format.Font.Bold = true; header.Shading.Color = new Color(230, 236, 246); header.VerticalAlignment = VerticalAlignment.Center;
            string[] headers = ["Chapter", "Code", "Item", "Unit", "Quantity", "Previous", "Period", "Current", "Planned", "Deviation"];
            for (var i = 0; i < headers.Length; i++) header.Cells[i].AddParagraph(T(document, headers[i]));
            foreach (var line in document.Lines)
            {
                var row = table.AddRow(); row.Format.Font.Size = 8;
                // Values follow the order of headers. Period and Deviation use Points, the others
                // use Percent, and null values print as an em dash.
                string[] values =
                [
                    line.ChapterName, line.Code, line.Name, line.Unit, Number(document, line.Quantity), Percent(document, line.PreviousPercent),
                    Points(document, line.PeriodPercent), Percent(document, line.CurrentPercent), Percent(document, line.PlannedPercent), Points(document, line.DeviationPercent)
                ];
                for (var i = 0; i < values.Length; i++) row.Cells[i].AddParagraph(values[i]);
                // Adjustment lines get a pale shading instead of a separate column.
                if (line.IsAdjustment) row.Shading.Color = new Color(255, 245, 224);
            }
            // The note is added after the table unconditionally, whether or not any value is
            // missing.
            var missingNote = section.AddParagraph(T(document, "MissingValueNote"));
            missingNote.Format.Font.Size = 7.5; missingNote.Format.Font.Italic = true; missingNote.Format.SpaceBefore = Unit.FromPoint(6);
            // The diary heading and entries appear only when there is at least one note.
            if (document.DiaryNotes.Count > 0)
            {
                var diaryHeading = section.AddParagraph(T(document, "Diary"));
                diaryHeading.Format.Font.Bold = true; diaryHeading.Format.SpaceBefore = Unit.FromPoint(12); diaryHeading.Format.SpaceAfter = Unit.FromPoint(4); diaryHeading.Format.KeepWithNext = true;
                foreach (var note in document.DiaryNotes) section.AddParagraph($"{note.DateUtc} · {note.Text}").Format.SpaceAfter = Unit.FromPoint(4);
            }
            return pdf;
        }

        /// <summary>
        /// Writes the identity block, the KPI strip and the optional scope and comment notes
        /// straight into the section, in that order, ahead of the detail heading.
        /// </summary>
        private static void ComposeCompactSummary(Section section, ProgressStatement document)
        {
            // Renders "label: value" inside a table cell, with the localized label in bold.
            void AddPair(Cell cell, string key, string value)
            {
                var paragraph = cell.AddParagraph();
                paragraph.AddFormattedText($"{T(document, key)}: ", TextFormat.Bold);
                paragraph.AddText(value);
            }

            // Uses the same label and value form as AddPair, but as a free paragraph in the
            // section after the tables.
            void AddNote(string key, string value)
            {
                var paragraph = section.AddParagraph();
                paragraph.Format.SpaceBefore = Unit.FromPoint(6);
                paragraph.AddFormattedText($"{T(document, key)}: ", TextFormat.Bold);
                paragraph.AddText(value);
            }

            var identity = section.AddTable();
            // Two 13.55 cm columns fill the 27.1 cm printable width.
            identity.AddColumn(Unit.FromCentimeter(13.55));
            identity.AddColumn(Unit.FromCentimeter(13.55));
            identity.TopPadding = identity.BottomPadding = Unit.FromPoint(3);
            identity.RightPadding = Unit.FromPoint(12);
            (string LeftKey, string LeftValue, string RightKey, string RightValue)[] rows =
            {
                ("Project", document.ProjectName, "Responsible", document.Responsible),
                ("Cutoff", document.CutoffDate.ToString("yyyy-MM-dd"), "Issued", document.IssuedAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'") ?? T(document, "Draft")),
                ("PeriodStart", document.PeriodStart?.ToString("yyyy-MM-dd") ?? T(document, "NoPrevious"), "Program", string.IsNullOrWhiteSpace(document.ProgramReference) ? T(document, "CapturedProgram") : document.ProgramReference),
                ("Basis", Localize(document, document.WeightReference),
                    "ReferenceTotal", Number(document, document.ReferenceTotal) + (document.WeightBasis == CurveWeightBasis.Cost ? " " + document.CurrencyCode : document.WeightBasis == CurveWeightBasis.HH ? " HH" : " d"))
            };
            // Each tuple fills one row of two label and value pairs. The reference total gets a
            // unit suffix from WeightBasis: the currency code for Cost, HH for HH, and d for any
            // other basis. An unset IssuedAtUtc shows the Draft label, and an unset PeriodStart
            // shows the NoPrevious label.
            foreach (var item in rows)
            {
                var row = identity.AddRow();
                AddPair(row.Cells[0], item.LeftKey, item.LeftValue);
                AddPair(row.Cells[1], item.RightKey, item.RightValue);
            }
            // A tiny empty paragraph separates the two tables, which would otherwise sit flush.
            section.AddParagraph().Format.Font.Size = 3;

            var kpis = section.AddTable();
            kpis.LeftPadding = Unit.FromPoint(8);
            kpis.BottomPadding = kpis.TopPadding = Unit.FromPoint(5);
            // Five columns of 5.42 cm also total 27.1 cm.
            for (var i = 0; i < 5; i++) kpis.AddColumn(Unit.FromCentimeter(5.42));
            var labels = kpis.AddRow(); labels.Shading.Color = new Color(230, 236, 246); labels.Format.Font.Size = 8; labels.Format.Font.Bold = true;
            var values = kpis.AddRow(); values.Shading.Color = new Color(245, 247, 251); values.Format.Font.Size = 14;
            string[] kpiKeys = ["Previous", "Period", "Current", "Planned", "Deviation"];
            string[] kpiValues =
            [
                Percent(document, document.PreviousPercent), Points(document, document.PeriodPercent), Percent(document, document.CurrentPercent),
                Percent(document, document.PlannedPercent), Points(document, document.DeviationPercent)
            ];
            // kpiKeys and kpiValues are paired by index, so both arrays must keep the same length
            // and order.
            for (var i = 0; i < kpiKeys.Length; i++) { labels.Cells[i].AddParagraph(T(document, kpiKeys[i])); values.Cells[i].AddParagraph(kpiValues[i]); }
            // Notes are added only for non-blank values, so an empty scope or comment leaves no
            // stray label.
            if (!string.IsNullOrWhiteSpace(document.ScopeChangeNoteKey)) AddNote("Scope", Localize(document, document.ScopeChangeNoteKey));
            if (!string.IsNullOrWhiteSpace(document.Comments)) AddNote("Comments", document.Comments);
        }

        /// <summary>
        /// Draws the curve chart, a legend table and numbered footnotes onto new landscape A4 pages
        /// appended to the already rendered PDF.
        /// </summary>
        private static void AppendCurvePages(PdfSharpCore.Pdf.PdfDocument pdf, ProgressStatement document)
        {
            var selected = SelectedCurves(document);
            // Only series with a positive ReferenceTotal are plotted. This list fixes their colour
            // order, matching DrawChart, which filters the same way.
            var charted = selected.Where(c => c.ReferenceTotal is > 0).ToList();
            // Distinct note lines across all selected series, in first-seen order. A note's
            // position plus one is the footnote number printed beside each series that uses it.
            var notes = selected.SelectMany(c => Localize(document, c.Note).Split('\n')).Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.Ordinal).ToList();
            var font = new XFont("Arial", 7.5); var headingFont = new XFont("Arial", 8, XFontStyle.Bold);
            // page, graphics and y are shared with the local functions, which reassign them on
            // every new page.
            PdfPage page = null!; XGraphics graphics = null!; double y = 0;
            // Opens a page, releasing the previous page's XGraphics first, then draws the running
            // header and page number and leaves y just below the header.
            void NewPage()
            {
                graphics?.Dispose();
                page = pdf.AddPage(); page.Size = PdfSharpCore.PageSize.A4; page.Orientation = PdfSharpCore.PageOrientation.Landscape;
                graphics = XGraphics.FromPdfPage(page);
                y = DrawWrapped(graphics, $"{Title(document)} · {document.ProjectName}", new XFont("Arial", 11, XFontStyle.Bold), XBrushes.Black, 36, 20, page.Width.Point - 72) + 9;
                // pdf.PageCount already includes the page just added, so numbering continues after
                // the MigraDoc pages.
                graphics.DrawString($"{T(document, "Page")} {pdf.PageCount}", font, XBrushes.DimGray, 36, page.Height.Point - 18);
            }
            // The x positions 50, 227 and 745 must match the DrawLines calls in the series loop.
            void Legend()
            {
                graphics.DrawString(T(document, "Series"), headingFont, XBrushes.Black, 50, y + 8); graphics.DrawString(T(document, "Reference"), headingFont, XBrushes.Black, 227, y + 8); graphics.DrawString(T(document, "Notes"), headingFont, XBrushes.Black, 745, y + 8); y += 15;
            }
            try
            {
                NewPage();
                // The graphics state is saved and restored so the translation and scaling apply
                // only to the chart.
                var chartState = graphics.Save();
                graphics.TranslateTransform(28, y);
                // At 0.63 the chart's 1060-unit plot width becomes about 668 points, which fits
                // the landscape page with the 28-point offset.
                graphics.ScaleTransform(0.63);
                // The PDF variant draws no legend and uses a 240-unit plot. Its text callback adds
                // the font size to y, so y marks the top of the text as it does in the bitmap.
                DrawChart(document,
                    (a, b, c, d, color, width) => graphics.DrawLine(new XPen(XColor.FromArgb(255, color.R, color.G, color.B), width), a, b, c, d),
                    (x, yy, color) => graphics.DrawEllipse(new XSolidBrush(XColor.FromArgb(255, color.R, color.G, color.B)), x - 3, yy - 3, 6, 6),
                    (text, x, yy, size, color) => graphics.DrawString(text, new XFont("Arial", size), new XSolidBrush(XColor.FromArgb(255, color.R, color.G, color.B)), x, yy + size),
                    false, 240);
                graphics.Restore(chartState);
                // 219.9 points is 349 chart units at the 0.63 scale. That covers the 55-unit top
                // offset, the 240-unit plot and the date labels beneath it.
                y += 219.9; Legend();
                foreach (var series in selected)
                {
                    // The widths 169, 499 and 60 fit the gaps between the legend columns at 50,
                    // 227 and 745.
                    var labels = WrapText(graphics, Localize(document, series.LabelKey), font, 169);
                    var reference = Number(document, series.ReferenceTotal) + " " + series.Unit + " · " + Localize(document, series.ReferenceLabel) + (string.IsNullOrWhiteSpace(series.ReferenceVersion) ? "" : " · " + series.ReferenceVersion);
                    var referenceLines = WrapText(graphics, reference, font, 499);
                    var noteLines = WrapText(graphics, string.Join(", ", Localize(document, series.Note).Split('\n').Where(n => !string.IsNullOrWhiteSpace(n)).Select(n => (notes.IndexOf(n) + 1).ToString(System.Globalization.CultureInfo.InvariantCulture))), font, 60);
                    // 9.4 is the 7.5-point font times the 1.25 spacing used by DrawLines, rounded.
                    // For example, a two-line label with one-line reference and notes gives 2 ×
                    // 9.4 + 7 = 25.8 points.
                    var rowHeight = Math.Max(labels.Count, Math.Max(referenceLines.Count, noteLines.Count)) * 9.4 + 7;
                    // Rows stop 34 points above the page bottom, clear of the page number drawn 18
                    // points above it. A row that would cross that line moves to a new page, and
                    // the legend header is repeated there.
                    if (y + rowHeight > page.Height.Point - 34) { NewPage(); Legend(); }
                    var seriesIndex = charted.FindIndex(s => s.Id == series.Id);
                    // Uncharted series get a gray marker, while charted ones take the same palette
                    // slot they have in DrawChart.
                    var color = seriesIndex < 0 ? System.Drawing.Color.Gray : System.Drawing.ColorTranslator.FromHtml("#" + Palette[seriesIndex % Palette.Length]);
                    graphics.DrawLine(new XPen(XColor.FromArgb(255, color.R, color.G, color.B), 2), 36, y + 6, 45, y + 6);
                    DrawLines(graphics, labels, font, XBrushes.Black, 50, y); DrawLines(graphics, referenceLines, font, XBrushes.DimGray, 227, y); DrawLines(graphics, noteLines, font, XBrushes.DimGray, 745, y);
                    y += rowHeight; graphics.DrawLine(new XPen(XColors.LightGray, .3), 36, y - 3, page.Width.Point - 36, y - 3);
                }
                if (notes.Count > 0)
                {
                    // Starts a new page when the heading plus roughly one note would not fit.
                    if (y + 35 > page.Height.Point - 34) NewPage();
                    graphics.DrawString(T(document, "Notes"), headingFont, XBrushes.Black, 36, y + 8); y += 16;
                    // Two columns with an 18-point gutter; on a page about 842 points wide, each
                    // column is (842 − 72 − 18) / 2 = 376 points.
                    var columnTop = y; var column = 0; var width = (page.Width.Point - 72 - 18) / 2;
                    foreach (var (text, index) in notes.Select((text, i) => (text, i + 1)))
                    {
                        var lines = WrapText(graphics, $"{index}. {text}", font, width);
                        var height = lines.Count * 9.4 + 4;
                        // An overflowing note first moves to the top of the second column. If the
                        // second column overflows, a new page opens and layout restarts in the
                        // first column below the header.
                        if (y + height > page.Height.Point - 34)
                        {
                            if (column == 0) { column = 1; y = columnTop; }
                            else { NewPage(); columnTop = y; column = 0; }
                        }
                        DrawLines(graphics, lines, font, XBrushes.DimGray, 36 + column * (width + 18), y);
                        y += height;
                    }
                }
            }
            finally { graphics?.Dispose(); }
        }

        /// <summary>
        /// Greedy word wrap: words are added while the measured line still fits the width, and a
        /// word too long on its own is broken character by character. Carriage returns are dropped,
        /// each newline starts a new line, and null or empty text yields a single empty line.
        /// </summary>
        private static List<string> WrapText(XGraphics graphics, string text, XFont font, double width)
        {
            var lines = new List<string>();
            foreach (var paragraph in (text ?? "").Replace("\r", "").Split('\n'))
            {
                var current = "";
                foreach (var token in paragraph.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                {
                    var candidate = current.Length == 0 ? token : current + " " + token;
                    if (graphics.MeasureString(candidate, font).Width <= width) { current = candidate; continue; }
                    if (current.Length > 0) { lines.Add(current); current = ""; }
                    foreach (var character in token)
                    {
                        if (current.Length > 0 && graphics.MeasureString(current + character, font).Width > width) { lines.Add(current); current = ""; }
                        current += character;
                    }
                }
                // Added even when empty, so a blank paragraph still takes up a line.
                lines.Add(current);
            }
            return lines;
        }

        /// <summary>
        /// Each line is drawn at y + font size so that y is the top of the first line, and lines
        /// advance by 1.25 × the font size.
        /// </summary>
        private static void DrawLines(XGraphics graphics, List<string> lines, XFont font, XBrush brush, double x, double y)
        {
            foreach (var line in lines)
            {
                graphics.DrawString(line, font, brush, x, y + font.Size);
                y += font.Size * 1.25;
            }
        }

        /// <summary>
        /// Returns the y just below the last line; for example, two lines at 11 points starting
        /// from y 20 return 20 + 2 × 13.75 = 47.5.
        /// </summary>
        private static double DrawWrapped(XGraphics graphics, string text, XFont font, XBrush brush, double x, double y, double width)
        {
            var lines = WrapText(graphics, text, font, width);
            DrawLines(graphics, lines, font, brush, x, y);
            return y + lines.Count * font.Size * 1.25;
        }

        /// <summary>
        /// Eight hex colours without the leading #. Series cycle through them by index, so the
        /// ninth charted series reuses the first colour.
        /// </summary>
        private static readonly string[] Palette = ["2563EB", "059669", "D97706", "9333EA", "DC2626", "0891B2", "475569", "DB2777"];

        /// <summary>
        /// A null SelectedCurveIds selects every curve. Otherwise ids are matched with ordinal
        /// comparison, and an empty list selects none. Document order is kept in both cases.
        /// </summary>
        private static List<ProgressCurveSeries> SelectedCurves(ProgressStatement document)
            => document.Curves.Where(c => document.SelectedCurveIds == null || document.SelectedCurveIds.Contains(c.Id, StringComparer.Ordinal)).ToList();

        /// <summary>
        /// The temporary file sits in the target's own directory with the target's extension. The
        /// finally removes it if it still exists, whether after the replacement or after a failure
        /// in write.
        /// </summary>
        private static void SaveAtomically(string path, Action<string> write)
        {
            var fullPath = Path.GetFullPath(path);
            var temp = Path.Combine(Path.GetDirectoryName(fullPath)!, ".bribenia-progress-" + Guid.NewGuid().ToString("N") + Path.GetExtension(fullPath));
            try { write(temp); ExportService.AtomicReplace(temp, fullPath); }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }

        /// <summary>
        /// Label and value pairs for the Summary sheet. Currency and Scope rows are skipped when
        /// blank, while Comments is always yielded, even when empty.
        /// </summary>
        private static IEnumerable<(string Label, string Value)> Summary(ProgressStatement d)
        {
            yield return (T(d, "Title"), Title(d)); yield return (T(d, "Project"), d.ProjectName); yield return (T(d, "Cutoff"), d.CutoffDate.ToString("yyyy-MM-dd")); yield return (T(d, "PeriodStart"), d.PeriodStart?.ToString("yyyy-MM-dd") ?? T(d, "NoPrevious"));
            yield return (T(d, "Issued"), d.IssuedAtUtc?.ToString("yyyy-MM-dd HH:mm 'UTC'") ?? T(d, "Draft")); yield return (T(d, "Responsible"), d.Responsible);
            yield return (T(d, "Program"), string.IsNullOrWhiteSpace(d.ProgramReference) ? T(d, "CapturedProgram") : d.ProgramReference); yield return (T(d, "Basis"), Localize(d, d.WeightReference));
            if (!string.IsNullOrWhiteSpace(d.CurrencyCode)) yield return (T(d, "Currency"), d.CurrencyCode);
            yield return (T(d, "ReferenceTotal"), Number(d, d.ReferenceTotal)); yield return (T(d, "Previous"), Percent(d, d.PreviousPercent)); yield return (T(d, "Period"), Points(d, d.PeriodPercent));
            yield return (T(d, "Current"), Percent(d, d.CurrentPercent)); yield return (T(d, "Planned"), Percent(d, d.PlannedPercent)); yield return (T(d, "Deviation"), Points(d, d.DeviationPercent));
            if (!string.IsNullOrWhiteSpace(d.ScopeChangeNoteKey)) yield return (T(d, "Scope"), Localize(d, d.ScopeChangeNoteKey));
            yield return (T(d, "Comments"), d.Comments);
        }

        /// <summary>
        /// A draft reads as the title followed by the Draft label. Otherwise, Number 7 with
        /// Revision 2 gives the title, "#7 · ", the Revision label and " 2", and Revision 0 omits
        /// the revision part.
        /// </summary>
        private static string Title(ProgressStatement d) => $"{T(d, "Title")} {(d.Status == ProgressStatementStatus.Draft ? T(d, "Draft") : "#" + d.Number + (d.Revision > 0 ? " · " + T(d, "Revision") + " " + d.Revision : ""))}";
        /// <summary>
        /// Only "en" selects en-US; any other language value, including null, formats with es-CL.
        /// </summary>
        private static System.Globalization.CultureInfo Culture(ProgressStatement d) => System.Globalization.CultureInfo.GetCultureInfo(d.Language == "en" ? "en-US" : "es-CL");
        /// <summary>
        /// Uses two decimals with the culture's separators: 1234.5 gives 1,234.50 in en-US and
        /// 1.234,50 in es-CL, and null gives an em dash.
        /// </summary>
        private static string Number(ProgressStatement d, double? number) => number?.ToString("N2", Culture(d)) ?? "—";
        private static string Percent(ProgressStatement d, double? number) => number == null ? "—" : Number(d, number) + "%";
        /// <summary>
        /// Adds the pp suffix used for Period and Deviation, which are differences between
        /// percentages.
        /// </summary>
        private static string Points(ProgressStatement d, double? number) => number == null ? "—" : Number(d, number) + " pp";
        /// <summary>
        /// Every fixed label key is prefixed with L_ProgressDoc_.
        /// </summary>
        private static string T(ProgressStatement d, string suffix) => Localize(d, "L_ProgressDoc_" + suffix);
        /// <summary>
        /// Each newline-separated part is handled on its own. Parts beginning with L_ are looked up
        /// in the document language through L10n.GetIn, and any other text passes through
        /// unchanged, so stored notes can mix keys and literal lines.
        /// </summary>
        private static string Localize(ProgressStatement d, string text) => string.Join("\n", (text ?? "").Split('\n').Select(key =>
        {
            // Two curve note keys are swapped for their progress-document counterparts before the
            // lookup.
            key = key switch { "L_Curves_NoteLiveWeights" => "L_ProgressDoc_FrozenBasisNote", "L_Curves_NoteLiveContract" => "L_ProgressDoc_FrozenContractNote", _ => key };
            return key.StartsWith("L_", StringComparison.Ordinal) ? L10n.GetIn(key, d.Language) : key;
        }));
        /// <summary>
        /// Returns value as a percentage of total, or null unless both values are finite and total
        /// is above zero.
        /// </summary>
        private static double? Normalize(double? value, double? total) => value is double v && double.IsFinite(v) && total is double t && double.IsFinite(t) && t > 0 ? v / t * 100 : null;
        /// <summary>
        /// Percent values are stored as fractions so Excel's 0.00% format shows them correctly; for
        /// example, 25.34 becomes 0.2534. Other values keep their number and get a pp format, and a
        /// null leaves the cell untouched.
        /// </summary>
        private static void PutNumber(IXLCell cell, double? value, bool percent)
        {
            if (!value.HasValue) return;
            cell.Value = percent ? value.Value / 100 : value.Value;
            cell.Style.NumberFormat.Format = percent ? "0.00%" : "0.00 \"pp\"";
        }
        /// <summary>
        /// rows is the last used row, counting the header, and Math.Max keeps the range at least
        /// one row. The first row is frozen and carries the autofilter.
        /// </summary>
        private static void StyleTable(IXLWorksheet sheet, int rows, int columns)
        {
            sheet.Row(1).Style.Font.Bold = true; sheet.Row(1).Style.Fill.BackgroundColor = XLColor.FromHtml("#E6ECF6"); sheet.Columns(1, columns).Width = 18;
            sheet.Range(1, 1, Math.Max(1, rows), columns).Style.Alignment.WrapText = true; sheet.SheetView.FreezeRows(1); sheet.Range(1, 1, Math.Max(1, rows), columns).SetAutoFilter();
        }

        /// <summary>
        /// Draws the chart with System.Drawing onto a white bitmap and returns it as a PNG stream
        /// rewound to position 0. The caller disposes the stream.
        /// </summary>
        private static MemoryStream RenderChartImage(ProgressStatement d)
        {
            using var bitmap = new System.Drawing.Bitmap(1220, 590 + 24 * SelectedCurves(d).Count);
            using (var graphics = System.Drawing.Graphics.FromImage(bitmap))
            {
                graphics.Clear(System.Drawing.Color.White);
                graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                DrawChart(d, (a, b, c, e, color, width) =>
                {
                    using var pen = new System.Drawing.Pen(color, width);
                    graphics.DrawLine(pen, a, b, c, e);
                }, (x, y, color) =>
                {
                    using var brush = new System.Drawing.SolidBrush(color);
                    graphics.FillEllipse(brush, x - 3, y - 3, 6, 6);
                }, (text, x, y, size, color) =>
                {
                    using var font = new System.Drawing.Font("Arial", size, System.Drawing.GraphicsUnit.Pixel);
                    using var brush = new System.Drawing.SolidBrush(color);
                    graphics.DrawString(text, font, brush, x, y);
                });
            }
            var result = new MemoryStream(); bitmap.Save(result, System.Drawing.Imaging.ImageFormat.Png); result.Position = 0; return result;
        }

        /// <summary>
        /// Drawing goes through the line, dot and text callbacks in chart units: a 1060-wide plot
        /// starting at x 75, and a plotHeight-high plot starting at y 55. Only selected series with
        /// a positive ReferenceTotal are drawn, in the order SelectedCurves returns them.
        /// </summary>
        private static void DrawChart(ProgressStatement d, Action<float, float, float, float, System.Drawing.Color, float> line, Action<float, float, System.Drawing.Color> dot, Action<string, float, float, float, System.Drawing.Color> text,
            bool showLegend = true, float plotHeight = 420f)
        {
            float height = plotHeight;
            var series = SelectedCurves(d).Where(c => c.ReferenceTotal is > 0).ToList();
            var samples = series.SelectMany(s => s.Samples).ToList();
            text(T(d, "ChartTitle"), 75, 6, 20, System.Drawing.Color.Black);
            // With no samples, only the title and a NoCurveData message are drawn.
            if (samples.Count == 0) { text(T(d, "NoCurveData"), 75, 55, 16, System.Drawing.Color.Gray); return; }
            // days is at least 1, so samples that all share one date do not divide by zero; every
            // point then sits at x 75.
            var first = samples.Min(s => s.Date).Date; var last = samples.Max(s => s.Date).Date; var days = Math.Max(1, (last - first).TotalDays);
            var values = series.SelectMany(s => s.Samples.Select(p => Normalize(p.Value, s.ReferenceTotal))).Where(v => v.HasValue).Select(v => v!.Value).ToList();
            // The axis always spans at least 0 to 100 and widens to include values outside that
            // range; a peak of 120, for example, makes max 120. max − min is therefore at least
            // 100.
            double min = Math.Min(0, values.DefaultIfEmpty(0).Min()), max = Math.Max(100, values.DefaultIfEmpty(100).Max());
            // Example: with first at day 0 and days = 10, a sample on day 5 maps to 75 + 0.5 ×
            // 1060 = 605.
            float X(DateTime date) => 75 + (float)((date.Date - first).TotalDays / days) * 1060;
            // With min 0, max 100 and height 420, a value of 50 maps to 55 + 420 − 210 = 265;
            // larger values rise toward y 55.
            float Y(double value) => 55 + height - (float)((value - min) / (max - min)) * height;
            // Draws five gridlines labelled from max at the top down to min at the bottom, plus
            // five evenly spaced date labels under the plot.
            for (var i = 0; i <= 4; i++)
            {
                var y = 55 + height * i / 4; line(75, y, 1135, y, System.Drawing.Color.LightGray, 1); text((max - (max - min) * i / 4).ToString("0.#", Culture(d)) + "%", 5, y - 8, 14, System.Drawing.Color.DimGray);
                var date = first.AddDays(days * i / 4); var x = 75 + 1060f * i / 4; text(date.ToString("dd/MM/yy"), x - 25, 55 + height + 10, 13, System.Drawing.Color.DimGray);
            }
            // The cutoff line is drawn only when the cutoff falls within the sampled dates. Its
            // label x is capped at 975 so the text stays inside the plot.
            if (d.CutoffDate >= first && d.CutoffDate <= last) { var x = X(d.CutoffDate); line(x, 55, x, 55 + height, System.Drawing.Color.DarkGray, 1); text(T(d, "Cutoff") + " " + d.CutoffDate.ToString("dd/MM/yy"), Math.Min(x + 5, 975), 59, 12, System.Drawing.Color.DimGray); }
            int index = 0;
            foreach (var currentSeries in series)
            {
                var color = System.Drawing.ColorTranslator.FromHtml("#" + Palette[index % Palette.Length]);
                (float x, float y)? previous = null;
                // Samples are sorted by date here. A sample without a usable percentage resets
                // previous, which leaves a gap in the line.
                foreach (var sample in currentSeries.Samples.OrderBy(p => p.Date))
                {
                    var normalized = Normalize(sample.Value, currentSeries.ReferenceTotal);
                    if (normalized == null) { previous = null; continue; }
                    var x = X(sample.Date); var y = Y(normalized.Value);
                    // Observed series that are not steps get dots but no connecting lines. Step
                    // series draw a horizontal then a vertical segment, holding the earlier value
                    // until the new date.
                    if (previous is { } before && (!currentSeries.IsObserved || currentSeries.IsStep))
                    {
                        if (currentSeries.IsStep) { line(before.x, before.y, x, before.y, color, 2); line(x, before.y, x, y, color, 2); }
                        else line(before.x, before.y, x, y, color, 2);
                    }
                    // Autocomputed series are continuous models, not report observations:
                    // drawing a dot for every generated sample would make them read as survey points.
                    if (currentSeries.IsObserved || currentSeries.Samples.Count == 1) dot(x, y, color);
                    // The point is remembered only after drawing, so the next sample connects back
                    // to it.
                    previous = (x, y);
                }
                if (showLegend)
                {
                    // Legend rows start 55 units below the plot and take 24 units each, the space
                    // RenderChartImage reserves in the bitmap height.
                    var legendY = 55 + height + 55 + index * 24;
                    line(75, legendY + 8, 100, legendY + 8, color, 3);
                    text(Localize(d, currentSeries.LabelKey) + " · " + T(d, "ReferenceTotal") + ": " + Number(d, currentSeries.ReferenceTotal) + " " + currentSeries.Unit, 110, legendY, 14, color);
                }
                // index counts charted series only, which keeps colours aligned with the PDF
                // legend's lookup into its charted list.
                index++;
            }
        }
    }
}
