using System.Globalization;
using Bribenia.Models;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Utils;
using SixLabors.ImageSharp.PixelFormats;

namespace Bribenia.Services;

/// <summary>
/// Escribe la ficha técnica en PDF: cabecera con la partida, la tabla del modelo, el despiece con
/// el color de cada grupo y las imágenes de las vistas, cada una con su título.
/// </summary>
public static class TechnicalSheetPdfExporter
{
    private static readonly Color Shade = new(230, 236, 246);

    public static void Export(TechnicalSheet sheet, string path)
    {
        ArgumentNullException.ThrowIfNull(sheet);
        // Las imágenes se leen con ImageSharp.
        ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
        var pdf = new Document();
        var normal = pdf.Styles["Normal"]; normal.Font.Name = "Arial"; normal.Font.Size = 9;
        var section = pdf.AddSection();
        // Works on a clone so the document's default page setup is not changed.
        section.PageSetup = pdf.DefaultPageSetup.Clone();
        section.PageSetup.PageFormat = PageFormat.A4;
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromCentimeter(1.8);
        // The usable width in points. On A4 (about 595 pt wide) with 1.8 cm margins (about 51 pt
        // each) this is about 493 pt.
        double width = section.PageSetup.PageWidth.Point - section.PageSetup.LeftMargin.Point - section.PageSetup.RightMargin.Point;

        var title = section.AddParagraph("Ficha técnica");
        title.Format.Font.Size = 16; title.Format.Font.Bold = true;
        var item = section.AddParagraph($"{sheet.ItemCode} · {sheet.ItemName}");
        item.Format.Font.Size = 11; item.Format.SpaceAfter = Unit.FromPoint(10);

        // The table is written only when it has both headers and at least one row, and it is sized
        // to the header count.
        if (sheet.ScheduleHeaders.Count > 0 && sheet.ScheduleRows.Count > 0)
        {
            Heading(section, "Tabla del modelo");
            // Equal columns. For example, 4 headers over 493 pt give about 123 pt each.
            var table = NewTable(section, Enumerable.Repeat(width / sheet.ScheduleHeaders.Count, sheet.ScheduleHeaders.Count));
            AddRow(table, sheet.ScheduleHeaders, true);
            foreach (var row in sheet.ScheduleRows) AddRow(table, row, false);
        }

        if (sheet.Despiece.Count > 0)
        {
            Heading(section, $"Despiece por {sheet.DespieceParameter}");
            // Fixed columns: 18 pt for the colour swatch, 60 pt for the count and 110 pt for the
            // total, with the rest for the label (about 305 pt on A4).
            var table = NewTable(section, new[] { 18d, width - 18 - 60 - 110, 60, 110 });
            // The Total header is shown only if at least one group has a sum.
            AddRow(table, new[] { "", "Grupo", "Elementos", sheet.Despiece.Any(g => g.HasSum) ? "Total" : "" }, true);
            foreach (var g in sheet.Despiece)
            {
                var r = AddRow(table, new[] { "", g.Label, g.Count.ToString(CultureInfo.CurrentCulture),
                    g.HasSum ? $"{g.TotalValue:N2} {g.Unit}".Trim() : "" }, false);
                // The first, empty cell shows the group's colour.
                r.Cells[0].Shading.Color = new Color(g.ColorR, g.ColorG, g.ColorB);
                // Con longitudes, una fila por longitud: longitud × piezas = subtotal.
                foreach (var pieza in g.Rows)
                    AddRow(table, new[] { "", $"    {pieza.Length:N2} m × {pieza.Count}", "", $"{pieza.Subtotal:N2} m" }, false)
                        .Format.Font.Size = 8;
            }
        }

        // Images whose file no longer exists are skipped without notice.
        foreach (var image in sheet.Images.Where(i => File.Exists(i.Path)))
        {
            Heading(section, image.Title);
            var picture = section.AddImage(ImageSource.FromFile(image.Path));
            picture.LockAspectRatio = true;
            // Scaled to the full usable width; the height follows the aspect ratio.
            picture.Width = Unit.FromPoint(width);
        }

        // true asks the renderer for Unicode text, so accented titles such as "Ficha técnica"
        // render.
        var renderer = new PdfDocumentRenderer(true) { Document = pdf };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(path);
    }

    private static void Heading(Section section, string text)
    {
        var p = section.AddParagraph(text);
        p.Format.Font.Bold = true; p.Format.Font.Size = 11;
        p.Format.SpaceBefore = Unit.FromPoint(12); p.Format.SpaceAfter = Unit.FromPoint(4);
        // Keeps a heading on the same page as the table or image after it.
        p.Format.KeepWithNext = true;
    }

    private static Table NewTable(Section section, IEnumerable<double> widths)
    {
        var table = section.AddTable();
        table.Borders.Width = 0.4;
        table.Borders.Color = new Color(190, 190, 190);
        foreach (var w in widths) table.AddColumn(Unit.FromPoint(w));
        return table;
    }

    private static Row AddRow(Table table, IReadOnlyList<string> cells, bool heading)
    {
        var row = table.AddRow();
        // Heading rows repeat at the top of each page the table spans.
        if (heading) { row.HeadingFormat = true; row.Format.Font.Bold = true; row.Shading.Color = Shade; }
        // Cells beyond the column count are dropped, and missing cells stay empty. A null cell
        // writes as empty text.
        for (int c = 0; c < table.Columns.Count && c < cells.Count; c++) row.Cells[c].AddParagraph(cells[c] ?? "");
        return row;
    }
}
