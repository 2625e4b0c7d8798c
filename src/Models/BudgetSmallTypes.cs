namespace Bribenia.Models;

/// <summary>Clase de un recurso: el desglose de los totales por tipo.</summary>
public enum ResourceType { Material, Labor, Equipment, Subcontract }

/// <summary>Cuenta del plan de cuentas del proyecto.</summary>
public sealed class AccountingAccount
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public double Cost { get; set; }
}

/// <summary>Factor propio del presupuesto: porcentaje del costo directo, o del neto más el IVA si va después del IVA.</summary>
public sealed class BudgetCustomFactor
{
    public string Name { get; set; } = "";
    public double Percent { get; set; }
    public bool AppliesBeforeTax { get; set; } = true;
}

/// <summary>Línea base guardada del presupuesto.</summary>
public sealed class BudgetBaseline
{
    public string Name { get; set; } = "";
    public DateTime Timestamp { get; set; }
    public List<BaselineEntry> Entries { get; set; } = new();
}

public sealed class BaselineEntry
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string ChapterPath { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitCost { get; set; }
    public double Total { get; set; }
    public List<BaselineResource> Resources { get; set; } = new();
}

public sealed class BaselineResource
{
    public string Code { get; set; } = "";
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public string Type { get; set; } = "";
    public double Quantity { get; set; }
    public double UnitPrice { get; set; }
    public double Total { get; set; }
    public bool IsCalculated { get; set; }
}

/// <summary>Cifras de dinero del presupuesto en un momento dado (sólo lectura).</summary>
public sealed class BudgetMoneySnapshot
{
    public double CostoDirecto { get; init; }
    public double GgPct { get; init; }
    public double Gg { get; init; }
    public double UtPct { get; init; }
    public double Ut { get; init; }
    public double BaseImponible { get; init; }
    public double Total { get; init; }
    public double Material { get; init; }
    public double ManoObra { get; init; }
    public double Equipos { get; init; }
    public double Subcontratos { get; init; }
    public double SinDesglose { get; init; }
    public double IvaPct { get; init; }
    public double Iva { get; init; }
    public bool IvaExenciones { get; init; }
    public IReadOnlyList<string>? IvaCategorias { get; init; }
    public bool IvaBasePlana { get; init; }
    public IReadOnlyList<HtmlFactorLine>? FactoresPre { get; init; }
    public IReadOnlyList<HtmlFactorLine>? FactoresPost { get; init; }
}

public sealed class HtmlFactorLine
{
    public string Nombre { get; init; } = "";
    public double Pct { get; init; }
    public double Monto { get; init; }
}

/// <summary>Avance de un elemento vinculado a una partida.</summary>
public sealed class ElementProgressEntry
{
    public long ElementId { get; set; }
    public string UniqueId { get; set; } = "";
    public string ElementName { get; set; } = "";
    public string Unit { get; set; } = "";
    public double Quantity { get; set; }
    public double ProgressPercent { get; set; }
}

/// <summary>Foto del avance en una fecha: por código de partida, por id estable y por fila de planificación.</summary>
public sealed class ProgressSnapshot
{
    public DateTime Date { get; set; }
    public Dictionary<string, double> ByItemCode { get; set; } = new();
    public Dictionary<string, double> ByStableId { get; set; } = new();
    public Dictionary<int, double> ByRowId { get; set; } = new();
    public Dictionary<int, string> RowCode { get; set; } = new();
    public Dictionary<int, string> RowStableId { get; set; } = new();
    public Dictionary<int, int> RowWorkers { get; set; } = new();
}

/// <summary>Entrada de la bitácora de obra.</summary>
public sealed class DiaryEntry
{
    public string? DateUtc { get; set; }
    public string? Kind { get; set; }
    public string? Origin { get; set; }
    public string? Text { get; set; }
}

/// <summary>Un elemento del modelo que aporta a la cantidad de una partida enlazada.</summary>
public sealed record LinkedElementDetail
{
    public string UniqueId { get; set; } = "";
    public long ElementId { get; set; }
    public double Quantity { get; set; }
    public string? RowKeyHint { get; set; }
}

/// <summary>Un cambio en el historial de cantidades de una partida.</summary>
public sealed record QuantityChange
{
    public DateTime Timestamp { get; set; }
    public double OldValue { get; set; }
    public double NewValue { get; set; }
    public string Source { get; set; } = "";
    public ItemEventType EventType { get; set; }
    public string Description { get; set; } = "";
}

public enum ItemEventType { Linked }

public enum SyncStatus { Synced }
