using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Todo lo que el export HTML interactivo necesita además del árbol del presupuesto.</summary>
public sealed record InteractiveExportContext(
    string Proyecto,
    string Mandante,
    HtmlDate Fecha,
    DateTime GeneradoEn,
    double Escala,
    HtmlCompany Empresa,
    HtmlMoney Moneda,
    HtmlMoney? MonedaConversion,
    HtmlOptions Opciones,
    BudgetMoneySnapshot Dinero,
    IReadOnlyList<string> Notas,
    IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> I18n,
    HtmlExportDepth Profundidad,
    string Version,
    IReadOnlyList<HtmlMaterial>? Materiales,
    bool IncluirPrecios,
    IReadOnlyDictionary<string, string> Fotos,
    IReadOnlyDictionary<string, string> Encuadres,
    IReadOnlyDictionary<string, double> Deltas,
    IReadOnlyDictionary<string, double> DeltaTotalPorOpcion,
    IReadOnlyDictionary<string, string> DeltaResumenPorOpcion,
    bool Verificado,
    IReadOnlyDictionary<string, string> Nombres,
    IReadOnlyDictionary<string, double> Precios,
    string ProyectoId,
    bool ConIva);

/// <summary>Arma la carga útil del visor HTML a partir del árbol y el contexto.</summary>
public static class InteractiveExportBuilder
{
    /// <summary>
    /// El árbol hasta la profundidad del contexto, con los montos por la escala del contexto.
    /// <paramref name="partidasCon3D"/>: códigos de las partidas con geometría;
    /// <paramref name="modelosSin3D"/>: los modelos que quedaron sin 3D.
    /// </summary>
    public static HtmlExportPayload Build(List<BudgetChapter> chapters, InteractiveExportContext ctx,
        IReadOnlySet<string>? partidasCon3D, IReadOnlyList<string>? modelosSin3D)
    {
        double k = ctx.Escala;
        HtmlCapitulo Capitulo(BudgetChapter c) => new(
            c.Code ?? "", c.Name ?? "", c.Subtotal * k,
            ctx.Profundidad == HtmlExportDepth.Capitulos ? [] : c.SubChapters.Select(Capitulo).ToList(),
            ctx.Profundidad != HtmlExportDepth.Partidas ? [] : c.Items.Select(i => new HtmlPartida(
                i.Code ?? "", i.DisplayName ?? "", i.Unit ?? "", i.Quantity,
                ctx.IncluirPrecios ? i.ComputedUnitCost * k : 0, ctx.IncluirPrecios ? i.TotalCost * k : 0,
                partidasCon3D?.Contains(i.Code ?? "") == true)).ToList());

        return new HtmlExportPayload
        {
            Proyecto = ctx.Proyecto, Mandante = ctx.Mandante, ProyectoId = ctx.ProyectoId, Fecha = ctx.Fecha,
            Empresa = ctx.Empresa, Moneda = ctx.Moneda, MonedaConversion = ctx.MonedaConversion,
            Opciones = ctx.Opciones, Profundidad = ctx.Profundidad,
            Capitulos = chapters.Select(Capitulo).ToList(),
            CostoDirecto = chapters.Sum(c => c.Subtotal) * k,
            Total = (ctx.ConIva ? ctx.Dinero.Total : ctx.Dinero.BaseImponible) * k,
            ConIva = ctx.ConIva, Dinero = ctx.Dinero, Notas = ctx.Notas, I18n = ctx.I18n,
            Materiales = ctx.Materiales is { Count: > 0 } ? ctx.Materiales : null,
            Fotos = ctx.Fotos, Encuadres = ctx.Encuadres,
            Configurador = ctx.Nombres.Count == 0 ? null : new HtmlConfigurador(
                ctx.Nombres, ctx.Precios, ctx.Deltas, ctx.DeltaTotalPorOpcion, ctx.DeltaResumenPorOpcion, ctx.Verificado),
            ModelosSin3D = modelosSin3D ?? [],
        };
    }

    /// <summary>El logo como data URI PNG; null sin logo.</summary>
    public static string? LogoParaHtml(byte[]? logo)
        => logo is { Length: > 0 } ? "data:image/png;base64," + Convert.ToBase64String(logo) : null;
}

/// <summary>Cómo se escribe el dinero en el HTML según la moneda.</summary>
public static class HtmlMoneyPresets
{
    public static HtmlMoney Resolve(string code, double factor)
    {
        var c = (code ?? "").Trim().ToUpperInvariant();
        return c switch
        {
            "CLP" => new HtmlMoney("CLP", "$", 0, factor),
            "USD" => new HtmlMoney("USD", "US$", 2, factor),
            "EUR" => new HtmlMoney("EUR", "€", 2, factor),
            "UF" => new HtmlMoney("UF", "UF", 2, factor),
            _ => new HtmlMoney(c, c, 2, factor),
        };
    }
}

/// <summary>Cuántos modelos del export tendrían 3D, y por qué los demás no.</summary>
public sealed record CoberturaDelExport(
    IReadOnlyList<string> Con3D,
    IReadOnlyList<string> SinAbrir,
    IReadOnlyList<string> Ambiguos)
{
    public static CoberturaDelExport Vacia { get; } = new([], [], []);
}

public static class ExportModelCoverage
{
    /// <summary>
    /// Un modelo tiene 3D si su documento está vivo (el del dueño, solo si las acciones sobre el
    /// modelo son seguras); si no, queda ambiguo (varios candidatos abiertos) o sin abrir. Los
    /// modelos se nombran con su etiqueta del registro, o con su clave.
    /// </summary>
    public static CoberturaDelExport Evaluar(IEnumerable<BudgetItem> items, string duenio,
        IReadOnlyList<string> modelosVivos, IReadOnlyDictionary<string, string> etiquetas, bool accionesSeguras,
        IReadOnlyList<string> modelosConVinculosCandidatos)
    {
        var con = new List<string>(); var sin = new List<string>(); var amb = new List<string>();
        string Nombre(string m) => etiquetas.TryGetValue(m, out var t) && t.Length > 0 ? t : m;
        foreach (var m in LinkAttribution.ModelosDeLosVinculos(items, duenio))
        {
            bool vivo = modelosVivos.Contains(m, StringComparer.Ordinal) && (accionesSeguras || m != duenio);
            if (vivo) con.Add(Nombre(m));
            else if (modelosConVinculosCandidatos.Contains(m, StringComparer.Ordinal)) amb.Add(Nombre(m));
            else sin.Add(Nombre(m));
        }
        return new CoberturaDelExport(con, sin, amb);
    }
}
