using System;
using System.IO;
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// Perfil de la empresa que firma las portadas: nombre y texto de contacto.
/// </summary>
public sealed class CompanyProfile
{
    public string CompanyName { get; set; } = "";
    public string ContactText { get; set; } = "";
}

/// <summary>
/// La portada del presupuesto: la hoja visible "Portada" y la hoja oculta "_CoverAssets" que
/// guarda las imágenes (3D y logo) dentro del propio libro.
/// </summary>
public static class CoverPageService
{
    public const string SheetName = "Portada";
    public const string AssetsSheetName = "_CoverAssets";

    // Límite de texto por celda de Excel, con margen: las imágenes en base64 van por trozos.
    private const int Trozo = 32000;

    /// <summary>Los datos con que se dibuja la portada.</summary>
    public sealed class CoverData
    {
        public string ProjectName { get; set; } = "";
        public string ClientName { get; set; } = "";
        public string ProjectStatus { get; set; } = "";
        public string CompanyName { get; set; } = "";
        public string ContactText { get; set; } = "";
        public string Date { get; set; } = "";
        public string CurrencyCode { get; set; } = "";
        public bool ShowTotal { get; set; }
        public double Total { get; set; }
        public byte[]? Logo { get; set; }
        public byte[]? Image3D { get; set; }
        public string BandColor { get; set; } = "#1F4D3D";
        public string AccentColor { get; set; } = "#D4820B";
    }

    /// <summary>Carpeta del perfil: company.json y el logo de la empresa.</summary>
    private static string PerfilJson => CarpetaDeDatos.En("company.json");
    private static string LogoPng => CarpetaDeDatos.En("company-logo.png");

    /// <summary>El perfil guardado, o uno vacío si no hay o no se puede leer.</summary>
    public static CompanyProfile LoadCompanyProfile()
    {
        try
        {
            if (File.Exists(PerfilJson))
                return JsonSerializer.Deserialize<CompanyProfile>(File.ReadAllText(PerfilJson)) ?? new CompanyProfile();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        {
            Logger.LogWarning($"[Portada] Perfil de empresa ilegible: {ex.Message}");
        }
        return new CompanyProfile();
    }

    /// <summary>Los bytes del logo de la empresa, o null si no hay.</summary>
    public static byte[]? LoadCompanyLogo()
    {
        try { return File.Exists(LogoPng) ? File.ReadAllBytes(LogoPng) : null; }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return null; }
    }

    /// <summary>
    /// Arma los datos de portada: los textos sobrescritos mandan sobre el perfil, y el logo
    /// propio del presupuesto sobre el de la empresa.
    /// </summary>
    public static CoverData BuildCoverData(ExportService.BudgetFileMetadata meta, CompanyProfile company,
        byte[]? logoOverride, byte[]? image3D, bool showTotal, string? companyOverride, string? contactOverride)
    {
        static string Primero(string? a, string? b) => !string.IsNullOrWhiteSpace(a) ? a.Trim() : (b ?? "").Trim();
        var data = new CoverData
        {
            ProjectName = meta.ProjectName ?? "",
            ClientName = meta.ClientName ?? "",
            ProjectStatus = meta.ProjectStatus ?? "",
            CompanyName = Primero(companyOverride, company?.CompanyName),
            ContactText = Primero(contactOverride, company?.ContactText),
            Date = Primero(meta.StatusDate, meta.CreatedDate),
            CurrencyCode = meta.CurrencyCode ?? "",
            ShowTotal = showTotal,
            Total = meta.GrandTotalCached,
            Logo = logoOverride is { Length: > 0 } ? logoOverride : LoadCompanyLogo(),
            Image3D = image3D is { Length: > 0 } ? image3D : null,
        };
        if (CoverPageDraft.TryNormalizeColor(meta.CoverBandColorOverride, false, out var band)) data.BandColor = band;
        if (CoverPageDraft.TryNormalizeColor(meta.CoverAccentColorOverride, false, out var accent)) data.AccentColor = accent;
        return data;
    }

    /// <summary>Escribe (o reescribe) la hoja "Portada" como primera hoja del libro.</summary>
    public static void WriteCoverSheet(XLWorkbook wb, CoverData data)
    {
        if (wb.Worksheets.Contains(SheetName)) wb.Worksheets.Delete(SheetName);
        var ws = wb.Worksheets.Add(SheetName, 1);
        ws.ShowGridLines = false;
        ws.Column(1).Width = 4;
        ws.Columns(2, 8).Width = 14;
        var band = ws.Range(1, 1, 3, 9);
        band.Style.Fill.BackgroundColor = XLColor.FromHtml(data.BandColor);
        ws.Cell(2, 2).Value = data.CompanyName;
        ws.Cell(2, 2).Style.Font.FontColor = XLColor.White;
        ws.Cell(2, 2).Style.Font.Bold = true;
        ws.Cell(2, 2).Style.Font.FontSize = 14;

        int row = 6;
        void Linea(string texto, double size, bool bold, string? color = null)
        {
            if (string.IsNullOrWhiteSpace(texto)) return;
            var c = ws.Cell(row++, 2);
            c.Value = texto;
            c.Style.Font.FontSize = size;
            c.Style.Font.Bold = bold;
            if (color != null) c.Style.Font.FontColor = XLColor.FromHtml(color);
        }
        Linea(data.ProjectName, 24, true);
        Linea(data.ClientName, 14, false);
        Linea(data.ProjectStatus, 12, false, data.AccentColor);
        Linea(data.Date, 11, false);
        if (data.ShowTotal && data.Total > 0)
        {
            row++;
            ws.Cell(row, 2).Value = "Total";
            ws.Cell(row, 2).Style.Font.Bold = true;
            ws.Cell(row, 4).Value = data.Total;
            ws.Cell(row, 4).Style.NumberFormat.Format = "#,##0";
            ws.Cell(row, 5).Value = data.CurrencyCode;
            row++;
        }
        row++;
        Linea(data.ContactText, 10, false, "#555555");

        if (data.Logo is { Length: > 0 }) Imagen(ws, data.Logo, ws.Cell(1, 8), 60);
        if (data.Image3D is { Length: > 0 }) Imagen(ws, data.Image3D, ws.Cell(row + 1, 2), 360);
    }

    private static void Imagen(IXLWorksheet ws, byte[] bytes, IXLCell celda, int alto)
    {
        try
        {
            var pic = ws.AddPicture(new MemoryStream(bytes)).MoveTo(celda);
            if (pic.Height > alto) pic.ScaleHeight((double)alto / pic.Height, true);
        }
        catch (Exception ex)
        {
            // Una imagen que ClosedXML no reconoce no impide escribir la portada.
            Logger.LogWarning($"[Portada] Imagen no insertada: {ex.Message}");
        }
    }

    /// <summary>
    /// Hoja oculta "_CoverAssets": cada imagen en base64, partida en trozos que caben en una
    /// celda (columna A = "3D" o "Logo", B = índice del trozo, C = el trozo). Sin imágenes no hay hoja.
    /// </summary>
    public static void WriteCoverAssetsSheet(XLWorkbook wb, byte[]? image3D, byte[]? logo)
    {
        if (wb.Worksheets.Contains(AssetsSheetName)) wb.Worksheets.Delete(AssetsSheetName);
        if (image3D is not { Length: > 0 } && logo is not { Length: > 0 }) return;
        var ws = wb.Worksheets.Add(AssetsSheetName);
        ws.Cell(1, 1).Value = "Asset"; ws.Cell(1, 2).Value = "Part"; ws.Cell(1, 3).Value = "Base64";
        int r = 2;
        void Guardar(string clave, byte[]? bytes)
        {
            if (bytes is not { Length: > 0 }) return;
            var b64 = Convert.ToBase64String(bytes);
            for (int i = 0, parte = 0; i < b64.Length; i += Trozo, parte++)
            {
                ws.Cell(r, 1).Value = clave;
                ws.Cell(r, 2).Value = parte;
                ws.Cell(r, 3).Value = b64.Substring(i, Math.Min(Trozo, b64.Length - i));
                r++;
            }
        }
        Guardar("3D", image3D);
        Guardar("Logo", logo);
        ws.Hide();
    }

    /// <summary>Lee las imágenes de "_CoverAssets"; null la que no está o no se puede leer.</summary>
    internal static (byte[]? Image3D, byte[]? Logo) ReadCoverAssetsSheet(XLWorkbook wb)
    {
        if (!wb.Worksheets.Contains(AssetsSheetName)) return (null, null);
        var ws = wb.Worksheet(AssetsSheetName);
        var partes = new Dictionary<string, SortedDictionary<int, string>>(StringComparer.Ordinal);
        int last = ws.LastRowUsed()?.RowNumber() ?? 1;
        for (int r = 2; r <= last; r++)
        {
            var clave = ws.Cell(r, 1).GetString();
            if (!int.TryParse(ws.Cell(r, 2).GetString(), out var parte)) continue;
            if (!partes.TryGetValue(clave, out var lista)) partes[clave] = lista = new SortedDictionary<int, string>();
            lista[parte] = ws.Cell(r, 3).GetString();
        }
        byte[]? Unir(string clave)
        {
            if (!partes.TryGetValue(clave, out var lista)) return null;
            try { return Convert.FromBase64String(string.Concat(lista.Values)); }
            catch (FormatException) { return null; }
        }
        return (Unir("3D"), Unir("Logo"));
    }
}
