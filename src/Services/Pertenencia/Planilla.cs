using System;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Una fila tal y como la entregó el puente: los textos de cada campo visible y el parseo
/// ya hecho de esos mismos textos. Una fila sin <paramref name="Parseada"/> no se admite
/// en la vista.
/// </summary>
public sealed record FilaCruda(IReadOnlyList<string> Celdas, BudgetItem Parseada);

/// <summary>
/// Lo que una tabla contiene respecto a una operación, con la ocultación ya resuelta.
/// Inmutable: no retiene la tabla viva ni mantiene contacto con ella, de modo que
/// un solo valor basta mientras el lote se ejecuta.
/// </summary>
public sealed class DefinicionViva
{
    /// <summary>True cuando la maqueta tiene su campo de unidad de decisión visible.</summary>
    public bool Itemizada { get; }

    /// <summary>True cuando algún campo visible es de escala material.</summary>
    public bool ComputoDeMateriales { get; }
    /// <summary>
    /// Position c in this list is column c of every row in VistaDeTabla.
    /// </summary>
    public IReadOnlyList<int> CamposVisibles { get; }

    /// <summary>
    /// Los campos por los que los hijos se agrupan bajo una partida.
    /// </summary>
    public IReadOnlyList<int> Agrupadores { get; }

    // Nulo cuando no se proporcionó el conjunto de campos no estándar.
    public IReadOnlyCollection<int> CamposNoEstandar { get; }

    private DefinicionViva(
        bool itemizada, bool computoDeMateriales,
        int[] camposVisibles, int[] agrupadores, int[] camposNoEstandar)
    {
        Itemizada = itemizada;
        ComputoDeMateriales = computoDeMateriales;
        // Read-only wrappers over the arrays; the arrays come from ToArray in Crear and are never
        // exposed, so callers cannot change them.
        CamposVisibles = Array.AsReadOnly(camposVisibles);
        Agrupadores = Array.AsReadOnly(agrupadores);
        CamposNoEstandar = camposNoEstandar == null ? null : Array.AsReadOnly(camposNoEstandar);
    }

    /// <summary>
    /// Construye la definición y rechaza la ausencia de campos. Es la única forma de
    /// obtenerla: los campos visibles deben existir, no ser negativos ni repetirse,
    /// y los agrupadores deben existir sin negativos ni repeticiones.
    /// </summary>
    public static CreacionDeDefinicion Crear(
        bool itemizada, bool computoDeMateriales,
        IEnumerable<int> camposVisibles, IEnumerable<int> agrupadores,
        IEnumerable<int> camposNoEstandar)
    {
        // El ancho de la vista sale de la cardinalidad de esta lista y cada fila trae
        // exactamente tantas celdas como ella declara.
        var visibles = camposVisibles?.ToArray();
        // The list may not be empty or hold negatives or repeats. With a repeated field, Celda
        // would always return the first column that matches.
        if (visibles == null || visibles.Length == 0 ||
            visibles.Any(f => f < 0) || visibles.Distinct().Count() != visibles.Length)
        {
            return new CreacionDeDefinicion.Rechazada(MotivoDeCapturaInvalida.CamposVisiblesInvalidos);
        }

        var agr = agrupadores?.ToArray();
        // An empty list of grouping fields is allowed; only null, negatives or repeats are
        // rejected.
        if (agr == null || agr.Any(f => f < 0) || agr.Distinct().Count() != agr.Length)
        {
            return new CreacionDeDefinicion.Rechazada(MotivoDeCapturaInvalida.AgrupadoresInvalidos);
        }

        // Los no estándar no se validan y pueden faltar.
        var noEst = camposNoEstandar?.ToArray();

        return new CreacionDeDefinicion.Creada(
            new DefinicionViva(itemizada, computoDeMateriales, visibles, agr, noEst));
    }
}

/// <summary>
/// La creación de una definición, como tipo en vez de un retorno nulo: quien posee
/// una definición la ha recibido sin ambigüedad posible.
/// </summary>
public abstract record CreacionDeDefinicion
{
    /// <summary>
    /// A private constructor means Creada and Rechazada are the only possible outcomes.
    /// </summary>
    private CreacionDeDefinicion() { }

    public sealed record Creada(DefinicionViva Definicion) : CreacionDeDefinicion;
    public sealed record Rechazada(MotivoDeCapturaInvalida Motivo) : CreacionDeDefinicion;
}

/// <summary>
/// La maqueta y el contenido de una tabla tomados juntos: el valor de una
/// operación, no una superficie que pueda mutarse por separado.
///
/// No existe un constructor público que pueda combinar una maqueta de una lectura con filas
/// de otra. Nada retiene un <c>ItemView</c> vivo: el valor es un inmutable autosuficiente.
///
/// Basta una fila ausente, de ancho distinto o sin parseo para que la vista se rechace
/// entera, y cada fila aceptada lleva una copia de su <c>BudgetItem</c>.
/// </summary>
public sealed class VistaDeTabla
{
    // Inmutables tras la construcción: la vista es un valor tomado.
    private readonly string[][] _celdas;
    /// <summary>
    /// These are clones made in Desde, so changes to the caller's BudgetItem after capture do not
    /// reach the view.
    /// </summary>
    private readonly BudgetItem[] _parseadas;
    /// <summary>
    /// An entry is null for a row that has any null cell; HashDeFila then returns null.
    /// </summary>
    private readonly string[] _hashes;

    /// <summary>Clave estable de la tabla (id o nombre) bajo la que se firmó la comprobación.</summary>
    public ClaveDeTabla Tabla { get; }

    /// <summary>Identificador único de esta lectura.</summary>
    public Guid LecturaId { get; }

    /// <summary>Lo que la tabla contiene respecto a la operación presentada.</summary>
    public DefinicionViva Definicion { get; }

    /// <summary>Número de filas leídas.</summary>
    public int Filas { get; }

    private VistaDeTabla(
        ClaveDeTabla tabla, DefinicionViva definicion,
        string[][] celdas, BudgetItem[] parseadas, string[] hashes)
    {
        Tabla = tabla;
        Definicion = definicion;
        _celdas = celdas;
        _parseadas = parseadas;
        _hashes = hashes;
        Filas = celdas.Length;
        // A fresh Guid for every construction: two views of identical content still count as
        // different readings.
        LecturaId = Guid.NewGuid();
    }

    /// <summary>
    /// Contenido del campo <paramref name="fieldId"/> en la fila, o <c>null</c> si el campo
    /// no figura entre los visibles o la fila no existe. Direccionado por campo y no por
    /// columna: la maqueta puede ordenarse de otro modo sin alterar quién es cada valor.
    /// </summary>
    public string Celda(int fila, int fieldId)
    {
        var visibles = Definicion.CamposVisibles;
        // A linear search by field id; with fields that do not repeat, at most one column can
        // match. Example: visible fields [7, 3] and fieldId 3 give column 1.
        for (int c = 0; c < visibles.Count; c++)
            if (visibles[c] == fieldId)
                return CeldaEnColumna(fila, c);
        return null;
    }

    /// <summary>Contenido exacto de la columna, o <c>null</c> fuera de rango.</summary>
    public string CeldaEnColumna(int fila, int columna)
    {
        if (fila < 0 || fila >= _celdas.Length)
            return null;

        var celdas = _celdas[fila];
        // Every row has exactly as many cells as there are visible fields, so this bound agrees
        // with the layout.
        return columna >= 0 && columna < celdas.Length
            ? celdas[columna]
            : null;
    }

    /// <summary>True cuando todas las celdas de la fila se leyeron.</summary>
    public bool FilaCompleta(int fila)
    {
        if (fila < 0 || fila >= _celdas.Length)
            return false;

        // A row with no visible fields cannot occur here, because an empty visible list is
        // rejected in Crear.
        foreach (var celda in _celdas[fila])
            if (celda == null)
                return false;

        return true;
    }

    /// <summary>Firma de la fila (<c>LinkingHelper.ComputeRowHash</c>) o <c>null</c> si falta una celda.</summary>
    public string HashDeFila(int fila)
    {
        if (fila < 0 || fila >= _hashes.Length)
            return null;
        return _hashes[fila];
    }

    /// <summary>
    /// La partida de la fila publicada con la base viva indicada, sin escribir en la tabla
    /// viva.
    /// </summary>
    public BudgetItem PublicarFila(int fila, double baseViva)
    {
        if (fila < 0 || fila >= _parseadas.Length)
            return null;
        // The clone taken at capture is passed on, not the live row, so the live table is not
        // written to.
        return SyncQuantityPolicy.PublicarFilaFresca(_parseadas[fila], baseViva);
    }

    /// <summary>
    /// La maqueta como <c>DataTable</c>, con los huecos como <c>DBNull</c> para no colarse
    /// en la inferencia de tipos. Construido en memoria: no toca la tabla viva.
    /// </summary>
    public DataTable CopiarPrevia()
    {
        var dt = new DataTable();
        foreach (var f in Definicion.CamposVisibles)
            dt.Columns.Add("F" + f.ToString(CultureInfo.InvariantCulture), typeof(object));

        foreach (var fila in _celdas)
        {
            var vals = new object[fila.Length];
            // Every column is of type object, and a null cell becomes DBNull so it reads as empty
            // instead of an empty string.
            for (int i = 0; i < fila.Length; i++)
                vals[i] = (object)fila[i] ?? DBNull.Value;
            dt.Rows.Add(vals);
        }
        return dt;
    }

    /// <summary>
    /// La vista a partir de la maqueta y las filas de una misma lectura; no existe un
    /// segundo camino que ensamble el valor a partir de piezas sueltas.
    /// </summary>
    public static CreacionDeVista Desde(
        ClaveDeTabla tabla, DefinicionViva definicion, IReadOnlyList<FilaCruda> filas)
    {
        if (tabla == null)
            return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.TablaAusente);
        if (definicion == null)
            return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.DefinicionAusente);
        if (filas == null)
            return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.FilasAusentes);

        var ancho = definicion.CamposVisibles.Count;
        // The arrays are sized up front and filled row by row. Any rejection returns before
        // construction, so a partial view is never built.
        var celdas = new string[filas.Count][];
        var parseadas = new BudgetItem[filas.Count];
        var hashes = new string[filas.Count];

        for (int i = 0; i < filas.Count; i++)
        {
            var fila = filas[i];
            if (fila?.Celdas == null)
                return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.FilaAusente);
            // Ancho uniforme: una fila que no coincida con la maqueta no se lee a ciegas.
            if (fila.Celdas.Count != ancho)
                return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.AnchoDistinto);
            if (fila.Parseada == null)
                return new CreacionDeVista.Rechazada(MotivoDeCapturaInvalida.ParseoAusente);

            // The cells are copied into a private array, so a later change to the caller's list
            // does not change the view.
            var copia = new string[ancho];
            for (int c = 0; c < ancho; c++) copia[c] = fila.Celdas[c];

            celdas[i] = copia;
            parseadas[i] = fila.Parseada.Clone();
            // The hash is taken from the copied cells, so it matches exactly what CeldaEnColumna
            // returns.
            hashes[i] = copia.All(c => c != null) ? LinkingHelper.ComputeRowHash(copia) : null;
        }

        return new CreacionDeVista.Creada(
            new VistaDeTabla(tabla, definicion, celdas, parseadas, hashes));
    }
}
