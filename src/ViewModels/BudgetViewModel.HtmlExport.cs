using Bribenia.Helpers;
using Bribenia.Models;
using Bribenia.Services;

namespace Bribenia.ViewModels;

/// <summary>La preparación del export HTML interactivo: dinero, materiales, configurador y documento.</summary>
public partial class BudgetViewModel
{
    /// <summary>Los montos del presupuesto tal como se publican (HTML, resumen del asistente).</summary>
    internal BudgetMoneySnapshot FotoDeDinero()
    {
        RefreshBudgetTotals();
        var antes = CustomFactors.Where(f => f.AppliesBeforeTax)
            .Select(f => new HtmlFactorLine { Nombre = f.Name, Pct = f.Percent, Monto = DirectCost * f.Percent / 100.0 }).ToList();
        var despues = CustomFactors.Where(f => !f.AppliesBeforeTax)
            .Select(f => new HtmlFactorLine { Nombre = f.Name, Pct = f.Percent, Monto = BaseDeFactoresPosteriores * f.Percent / 100.0 }).ToList();
        return new BudgetMoneySnapshot
        {
            CostoDirecto = DirectCost, GgPct = _overheadPercent, Gg = OverheadAmount,
            UtPct = _profitPercent, Ut = ProfitAmount,
            BaseImponible = DirectCost + OverheadAmount + ProfitAmount + CustomFactorsBeforeTaxTotal,
            Total = GrandTotal,
            Material = MaterialTotal, ManoObra = LaborTotal, Equipos = EquipmentTotal, Subcontratos = SubcontractTotal,
            SinDesglose = DirectCost - MaterialTotal - LaborTotal - EquipmentTotal - SubcontractTotal,
            IvaPct = _taxPercent, Iva = TaxAmount, IvaExenciones = IvaHasExemptions,
            IvaCategorias = IvaCategoriasClaves(), IvaBasePlana = !IvaIncludeOverheadProfit,
            FactoresPre = antes, FactoresPost = despues,
        };
    }

    /// <summary>
    /// Los materiales marcados del set, en el orden del set, con su cantidad y costo en el
    /// presupuesto (por <paramref name="factor"/>), las fotos guardadas y sus encuadres.
    /// </summary>
    private (List<HtmlMaterial>? materiales, Dictionary<string, string> fotos, Dictionary<string, string> encuadres)
        SetDeMateriales(double factor)
    {
        var fotos = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var e in MaterialesDelSet.Where(e => !string.IsNullOrWhiteSpace(e.Foto)))
            fotos.TryAdd(e.Clave, e.Foto!);
        var tildadas = MaterialSetTilde.ClavesTildadas(Chapters);
        if (tildadas.Count == 0) return (null, fotos, new Dictionary<string, string>());

        var orden = MaterialesDelSet.GroupBy(e => e.Clave).ToDictionary(g => g.Key, g => g.First().Orden);
        var usos = Chapters.SelectMany(c => c.GetAllItems())
            .SelectMany(i => i.Resources.Where(r => !r.IsCalculated).Select(r => (i, r)))
            .Where(p => tildadas.Contains(MaterialSetTilde.Clave(p.r.Name)))
            .GroupBy(p => MaterialSetTilde.Clave(p.r.Name));
        var materiales = usos
            .OrderBy(g => orden.TryGetValue(g.Key, out var o) ? o : int.MaxValue)
            .Select(g => new HtmlMaterial(g.Key, g.First().r.Name, g.First().r.Unit ?? "",
                g.Sum(p => p.r.Quantity * p.i.Quantity), g.Sum(p => p.r.TotalPrice * p.i.Quantity) * factor))
            .ToList();
        return (materiales, fotos, new Dictionary<string, string>());
    }

    /// <summary>Las opciones del configurador. El presupuesto no guarda alternativas: va vacío.</summary>
    private Configurador ConfiguradorParaExportar(BudgetMoneySnapshot dinero) => new();

    private sealed class Configurador
    {
        public Dictionary<string, string> Fotos { get; } = new();
        public Dictionary<string, double> Deltas { get; } = new();
        public Dictionary<string, double> DeltaTotalPorOpcion { get; } = new();
        public Dictionary<string, string> DeltaResumenPorOpcion { get; } = new();
        public bool Verificado => true;
        public Dictionary<string, string> Nombres { get; } = new();
        public Dictionary<string, double> Precios { get; } = new();
    }

    /// <summary>
    /// Escribe el documento HTML interactivo a la profundidad pedida. Las partidas cuyos elementos
    /// están en un modelo abierto llevan el distintivo 3D; los modelos sin marco compartido se
    /// nombran en el documento.
    /// </summary>
    public void ExportarHtmlInteractivo(string ruta, HtmlExportDepth profundidad)
    {
        var items = Chapters.SelectMany(c => c.GetAllItems()).Select(i => (i.Code ?? "", i)).ToList();
        var grupos = RepartirPartidasPorDocumento(items, out var planes, out var mapaDocs, out _, out _);
        var cosechados = ArmarDocumentosDeCosecha(planes, mapaDocs, DuenioModelKey, out var descartados);
        var con3D = grupos.Where(g => cosechados.Any(d => ReferenceEquals(d.Doc, g.Doc)))
            .SelectMany(g => g.Partidas.Select(p => p.Label)).ToHashSet(StringComparer.Ordinal);
        var payload = InteractiveExportBuilder.Build(Chapters.ToList(), ContextoDeMedicion() with { Profundidad = profundidad },
            con3D, descartados);
        File.WriteAllText(ruta, HtmlExportBundler.Bundle(payload), new System.Text.UTF8Encoding(false));
        StatusMessage = string.Format(L10n.Get("L_Sta_HtmlExportado"), Path.GetFileName(ruta));
    }
}
