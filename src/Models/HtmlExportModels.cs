namespace Bribenia.Models;

/// <summary>Hasta qué nivel del árbol llega el export HTML interactivo.</summary>
public enum HtmlExportDepth { Capitulos, Subcapitulos, Partidas }

/// <summary>La fecha del documento: texto para mostrar e ISO.</summary>
public sealed record HtmlDate(string Texto, string Iso);

/// <summary>La empresa que emite el documento; el logo va como data URI (o null).</summary>
public sealed record HtmlCompany(string Nombre, string Contacto, string? Logo, string Color);

/// <summary>Las opciones del visor: el idioma inicial.</summary>
public sealed record HtmlOptions(string Idioma);

/// <summary>Cómo se muestra el dinero: código, símbolo, decimales y factor de conversión.</summary>
public sealed record HtmlMoney(string Codigo, string Simbolo, int Decimales, double Factor);

/// <summary>Una partida del documento.</summary>
public sealed record HtmlPartida(string Codigo, string Nombre, string Unidad, double Cantidad, double PrecioUnitario,
    double Total, bool Con3D);

/// <summary>Un capítulo del documento, con sus subcapítulos y partidas según la profundidad.</summary>
public sealed record HtmlCapitulo(string Codigo, string Nombre, double Total,
    IReadOnlyList<HtmlCapitulo> Capitulos, IReadOnlyList<HtmlPartida> Partidas);

/// <summary>Un material del set, con su costo en el presupuesto.</summary>
public sealed record HtmlMaterial(string Clave, string Nombre, string Unidad, double Cantidad, double Total);

/// <summary>Las opciones del configurador (alternativas de materiales) y su efecto en el total.</summary>
public sealed record HtmlConfigurador(
    IReadOnlyDictionary<string, string> Nombres,
    IReadOnlyDictionary<string, double> Precios,
    IReadOnlyDictionary<string, double> Deltas,
    IReadOnlyDictionary<string, double> DeltaTotalPorOpcion,
    IReadOnlyDictionary<string, string> DeltaResumenPorOpcion,
    bool Verificado);

/// <summary>Lo que el visor HTML recibe, serializado como JSON dentro del documento.</summary>
public sealed class HtmlExportPayload
{
    public string Proyecto { get; init; } = "";
    public string Mandante { get; init; } = "";
    public string ProyectoId { get; init; } = "";
    public HtmlDate Fecha { get; init; } = new("", "");
    public HtmlCompany Empresa { get; init; } = new("", "", null, "");
    public HtmlMoney Moneda { get; init; } = new("", "", 0, 1);
    public HtmlMoney? MonedaConversion { get; init; }
    public HtmlOptions Opciones { get; init; } = new("es");
    public HtmlExportDepth Profundidad { get; init; }
    public IReadOnlyList<HtmlCapitulo> Capitulos { get; init; } = [];
    public double CostoDirecto { get; init; }
    public double Total { get; init; }
    public bool ConIva { get; init; }
    public BudgetMoneySnapshot? Dinero { get; init; }
    public IReadOnlyList<string> Notas { get; init; } = [];
    public IReadOnlyDictionary<string, IReadOnlyDictionary<string, string>> I18n { get; init; }
        = new Dictionary<string, IReadOnlyDictionary<string, string>>();
    public IReadOnlyList<HtmlMaterial>? Materiales { get; init; }
    public IReadOnlyDictionary<string, string> Fotos { get; init; } = new Dictionary<string, string>();
    public IReadOnlyDictionary<string, string> Encuadres { get; init; } = new Dictionary<string, string>();
    public HtmlConfigurador? Configurador { get; init; }
    public IReadOnlyList<string> ModelosSin3D { get; init; } = [];
}
