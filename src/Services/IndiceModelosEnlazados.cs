using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// Índice de los presupuestos guardados y los modelos que declaran enlazados (el dueño y los
/// vinculados), en la carpeta de datos. Se actualiza al guardar; sirve para ofrecer, al abrir un
/// modelo, los presupuestos que lo enlazan.
/// </summary>
public static class IndiceModelosEnlazados
{
    public sealed class Modelo
    {
        public string ModelKey { get; set; } = "";
        public string Title { get; set; } = "";
        public string Path { get; set; } = "";
    }

    public sealed class Ficha
    {
        public string Ruta { get; set; } = "";
        public string Nombre { get; set; } = "";
        public string DuenioModelKey { get; set; } = "";
        public string DuenioTitulo { get; set; } = "";
        public List<Modelo> Modelos { get; set; } = new();
    }

    internal static string FilePath => CarpetaDeDatos.En("indice-modelos.json");

    public static IReadOnlyList<Ficha> Fichas()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<List<Ficha>>(File.ReadAllText(FilePath)) ?? new List<Ficha>();
        }
        catch (Exception ex) { Logger.LogWarning("[Índice] Ilegible: " + ex.Message); }
        return new List<Ficha>();
    }

    /// <summary>Reemplaza la ficha del archivo con los modelos que declara hoy.</summary>
    public static void Registrar(string ruta, string nombre, string duenioModelKey, string duenioTitulo,
        IEnumerable<LinkedModelEntry> enlazados)
    {
        try
        {
            var fichas = Fichas().Where(f => !string.Equals(f.Ruta, ruta, StringComparison.OrdinalIgnoreCase)).ToList();
            fichas.Add(new Ficha
            {
                Ruta = ruta, Nombre = nombre, DuenioModelKey = duenioModelKey ?? "", DuenioTitulo = duenioTitulo ?? "",
                Modelos = enlazados.Select(m => new Modelo { ModelKey = m.ModelKey, Title = m.Title, Path = m.Path }).ToList()
            });
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(FilePath)!);
            File.WriteAllText(FilePath, JsonSerializer.Serialize(fichas));
        }
        catch (Exception ex) { Logger.LogWarning("[Índice] No se pudo guardar: " + ex.Message); }
    }
}

/// <summary>Decide qué presupuestos del índice ofrecer para los modelos abiertos.</summary>
public static class OfertaPresupuestoEnlazado
{
    /// <summary>¿El modelo del índice es uno de los abiertos? Por GUID, o por ruta/título.</summary>
    private static ModelProbe? Abierto(string modelKey, string titulo, string ruta, IReadOnlyList<ModelProbe> probes)
        => probes.FirstOrDefault(p => (modelKey.Length > 0 && string.Equals(p.ProjectGuid, modelKey, StringComparison.OrdinalIgnoreCase))
                                      || ModelLinkAuditService.MismoArchivo(p.Ruta, p.Nombre, ruta, titulo));

    /// <summary>Las fichas cuyo archivo existe y declaran un modelo abierto; como mucho <paramref name="tope"/>.</summary>
    public static List<IndiceModelosEnlazados.Ficha> PreFiltrar(
        IReadOnlyList<IndiceModelosEnlazados.Ficha> indice, IReadOnlyList<ModelProbe> probes, int tope)
        => indice.Where(f => File.Exists(f.Ruta)
                             && (Abierto(f.DuenioModelKey, f.DuenioTitulo, "", probes) != null
                                 || f.Modelos.Any(m => Abierto(m.ModelKey, m.Title, m.Path, probes) != null)))
                 .Take(tope).ToList();

    /// <summary>
    /// Lee el dueño que el archivo declara (hoja _BudgetMeta, B1) y confirma que un modelo abierto
    /// es ese dueño o uno de los enlazados; null si el archivo ya no lo declara o no se lee.
    /// </summary>
    public static PresupuestoQueEnlaza? VerificarContraElArchivo(IndiceModelosEnlazados.Ficha ficha, IReadOnlyList<ModelProbe> probes)
    {
        string duenio;
        try
        {
            using var fs = new FileStream(ficha.Ruta, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var wb = new XLWorkbook(fs);
            if (!wb.Worksheets.TryGetWorksheet("_BudgetMeta", out var ws)) return null;
            duenio = ws.Cell(1, 2).GetString().Trim();
        }
        catch { return null; }

        var delDuenio = Abierto(duenio, "", "", probes);
        ModelProbe? abierto = delDuenio;
        string clave = duenio;
        if (abierto == null)
        {
            foreach (var m in ficha.Modelos)
            {
                abierto = Abierto(m.ModelKey, m.Title, m.Path, probes);
                if (abierto != null) { clave = m.ModelKey; break; }
            }
        }
        if (abierto == null) return null;
        return new PresupuestoQueEnlaza
        {
            Ruta = ficha.Ruta, Nombre = ficha.Nombre, ModelKeyAbierto = clave, TituloModeloAbierto = abierto.Nombre,
            DuenioModelKey = duenio, DuenioTitulo = ficha.DuenioTitulo, AbiertoEsElDuenio = delDuenio != null
        };
    }

    /// <summary>Los verificados, sin repetir ruta y sin el ya ofrecido.</summary>
    public static IReadOnlyList<PresupuestoQueEnlaza> Decidir(IEnumerable<PresupuestoQueEnlaza> verificados, string? rutaYaOfrecida)
        => verificados.Where(v => !string.Equals(v.Ruta, rutaYaOfrecida ?? "", StringComparison.OrdinalIgnoreCase))
                      .GroupBy(v => v.Ruta, StringComparer.OrdinalIgnoreCase).Select(g => g.First()).ToList();
}
