using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using ClosedXML.Excel;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// El registro de identidades de un libro: una hoja oculta, "_ChapterIds", con una fila por
/// capítulo: columnas Path / Id / CodeAtSave / NameAtSave y la huella de su contenido directo. Sin
/// esto, cada apertura daría a todos los capítulos Id nuevos y todo quedaría como «cambiado».
///
/// Lo escribe Write al guardar y, al abrir, Apply devuelve los Id al modelo: un capítulo recupera
/// el suyo sólo si su ruta en el árbol y su contenido coinciden con lo guardado. Si la tabla es
/// ambigua (filas huérfanas, rutas repetidas o capítulos sin fila) no se aplica ninguna identidad.
/// </summary>
public static class ChapterIdSheet
{
    /// <summary>Nombre de la hoja-registro de identidades al guardar el presupuesto.</summary>
    public const string SheetName = "_ChapterIds";

    /// <summary>
    /// NumeroDeFila is the row number in the worksheet, starting at 2 for data. It is used only to
    /// name incomplete rows in the reason text.
    /// </summary>
    public sealed record Fila(int NumeroDeFila, string Ruta, string Id, string Codigo, string Nombre,
        string? SubcapitulosDirectos = null, string? PartidasDirectas = null, string? HuellaDePartidas = null);

    // Encabezados fijos de la hoja. La búsqueda de columnas ignora mayúsculas/minúsculas.
    public const string EncabezadoRuta = "Path";
    public const string EncabezadoId = "Id";
    public const string EncabezadoCodigo = "CodeAtSave";
    public const string EncabezadoNombre = "NameAtSave";
    public const string EncabezadoSubcapitulos = "DirectSubChaptersAtSave";
    public const string EncabezadoPartidas = "DirectItemsAtSave";
    public const string EncabezadoHuellaPartidas = "DirectItemsDigestAtSave";

    // Claves localizables: el servicio no conoce a la UI y devuelve una clave, no el texto en
    // español. ClaveAviso tiene dos parámetros: los capítulos que cambiaron y el total del libro.
    public const string ClaveAviso = "L_Sta_CapitulosIdentidadNueva";

    /// <summary>
    /// El aviso, localizado, de los capítulos que recibieron identidad nueva al abrir. El texto lo
    /// da el formateador que se inyecta, para poder probarse sin la UI.
    ///
    /// Devuelve cadena vacía si no hay nada que avisar.
    /// </summary>
    public static string RedactarAviso(Resultado? resultado, Func<string, object?[], string> formatear)
    {
        // A null result or formatter gives an empty string instead of an exception, which the
        // caller reads as "no warning".
        if (resultado is null || formatear is null || !resultado.DebeAvisar) return string.Empty;
        return formatear(ClaveAviso, [resultado.CapitulosConIdentidadNueva, resultado.Capitulos]);
    }

    /// <summary>
    /// El estado con el que queda la ventana después de abrir: el aviso de identidad nueva, si lo
    /// hay, delante del estado que venía, separados por « · ». Sin aviso, el estado tal cual.
    /// </summary>
    public static string EstadoAlTerminarDeAbrir(string? estado, Resultado? resultado,
        Func<string, object?[], string> formatear)
    {
        var aviso = RedactarAviso(resultado, formatear);
        // With no warning, the status comes back as it was, with null turned into an empty string.
        if (aviso.Length == 0) return estado ?? string.Empty;
        // If the previous status is blank, the warning is shown alone so there is no trailing « ·
        // ».
        return string.IsNullOrWhiteSpace(estado) ? aviso : $"{aviso} · {estado}";
    }

    // Qué partidas y subcapítulos cuelgan DIRECTAMENTE de un capítulo: la huella con la que se
    // comprueba que la fila guardada sigue describiendo al mismo capítulo. Los recuentos se
    // escriben en cultura invariante.

    /// <summary>Cuántos subcapítulos cuelgan de un capítulo de forma directa.</summary>
    public static string SubcapitulosDirectosDe(BudgetChapter capitulo)
        => capitulo.SubChapters.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>Cuántas partidas cuelgan de un capítulo de forma directa.</summary>
    public static string PartidasDirectasDe(BudgetChapter capitulo)
        => capitulo.Items.Count.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// La huella del contenido propio de un capítulo: sólo sus partidas DIRECTAS —código y nombre
    /// de cada una, normalizados— y no las de los capítulos que cuelgan debajo. Un SHA-256 en
    /// hexadecimal en minúsculas.
    /// </summary>
    public static string HuellaDePartidasDe(BudgetChapter capitulo)
    {
        var b = new StringBuilder();
        foreach (var item in capitulo.Items)
        {
            // With length prefixes, the items ("ab","c") give "2:ab1:c" and ("a","bc") give
            // "1:a2:bc". Without them, both pairs would concatenate to "abc" and produce the same
            // digest.
            CampoConLongitud(b, Normalizar(item.Code));
            // An item without a CustomName is keyed by its TypeName, so replacing one with the
            // other counts as a change only when the text differs.
            CampoConLongitud(b, Normalizar(item.CustomName ?? item.TypeName));
        }

        // A chapter with no direct items hashes the empty text, which still gives a fixed
        // 64-character value. That value is not blank, so the row passes the completeness check.
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(b.ToString()))).ToLowerInvariant();
    }

    /// <summary>
    /// Un campo con su longitud por delante: sin ella, la cola de un campo y el comienzo del
    /// siguiente podrían confundirse con otro reparto del mismo texto.
    /// </summary>
    private static void CampoConLongitud(StringBuilder texto, string valor)
        => texto.Append(valor.Length.ToString(CultureInfo.InvariantCulture)).Append(':').Append(valor);

    /// <summary>
    /// Escribe (o vuelve a escribir) la hoja de registro, oculta, en un libro ClosedXML
    /// recién generado desde el modelo. Sin capítulos, sólo se quita la hoja anterior.
    /// </summary>
    public static void Write(IXLWorkbook wb, IEnumerable<BudgetChapter> chapters)
    {
        // El registro se escribe siempre desde cero.
        if (wb.Worksheets.Contains(SheetName))
            wb.Worksheets.Delete(SheetName);

        var filas = ChapterIdentity.Recorrer(chapters).ToList();
        // With no chapters no sheet is written. On the next Read, whether that is legacy or
        // unreadable depends on what the manifest says.
        if (filas.Count == 0) return;

        var ws = wb.Worksheets.Add(SheetName);
        ws.Cell(1, 1).Value = EncabezadoRuta;
        ws.Cell(1, 2).Value = EncabezadoId;
        ws.Cell(1, 3).Value = EncabezadoCodigo;
        ws.Cell(1, 4).Value = EncabezadoNombre;
        ws.Cell(1, 5).Value = EncabezadoSubcapitulos;
        ws.Cell(1, 6).Value = EncabezadoPartidas;
        ws.Cell(1, 7).Value = EncabezadoHuellaPartidas;

        var fila = 2;
        foreach (var (ruta, capitulo) in filas)
        {
            ws.Cell(fila, 1).Value = ruta;
            ws.Cell(fila, 2).Value = capitulo.Id ?? string.Empty;
            ws.Cell(fila, 3).Value = capitulo.Code ?? string.Empty;
            ws.Cell(fila, 4).Value = capitulo.Name ?? string.Empty;
            ws.Cell(fila, 5).Value = SubcapitulosDirectosDe(capitulo);
            ws.Cell(fila, 6).Value = PartidasDirectasDe(capitulo);
            ws.Cell(fila, 7).Value = HuellaDePartidasDe(capitulo);
            fila++;
        }
        // The sheet is hidden only after it has been filled, so the user never sees it, but it is
        // still saved with the workbook.
        ws.Hide();
    }

    /// <summary>
    /// Lee el registro del libro. <see cref="Tabla.Presente"/> falso si no hay hoja y el manifiesto
    /// del libro no la declara (archivo legado); <see cref="Tabla.Ilegible"/> con el motivo si la
    /// hoja falta pese al manifiesto, tiene encabezados repetidos o ausentes, filas sin la huella
    /// completa o no se pudo leer. Las filas sin Id ni Path se ignoran.
    /// </summary>
    public static Tabla Read(IXLWorkbook wb)
    {
        if (!wb.Worksheets.Contains(SheetName))
        {
            // Sin hoja: sólo es legado si el manifiesto dice que no la hubo. Si la declara, o no se
            // pudo consultar, la tabla se da por ilegible.
            bool? declaradaEnElManifiesto = ElManifiestoLaDeclara(wb);
            // Only an explicit "not declared" counts as a legacy file. A manifest that names the
            // sheet, or one that can't be parsed, makes the missing sheet unreadable.
            if (declaradaEnElManifiesto == false) return Tabla.Ausente;
            return new Tabla
            {
                Presente = true,
                Ilegible = declaradaEnElManifiesto == true
                    ? "el manifiesto del libro declara la hoja y la hoja falta"
                    : "la hoja falta y el manifiesto del libro no se pudo leer",
            };
        }
        try
        {
            var ws = wb.Worksheet(SheetName);
            // An empty sheet gives 0, which means no header is found and every column is reported
            // as missing.
            var ultimaCol = ws.LastColumnUsed()?.ColumnNumber() ?? 0;
            string[] cabeceras = [EncabezadoRuta, EncabezadoId, EncabezadoCodigo, EncabezadoNombre, EncabezadoSubcapitulos, EncabezadoPartidas, EncabezadoHuellaPartidas];
            var columna = new int[cabeceras.Length];
            var repetidas = new List<string>();
            for (var c = 1; c <= ultimaCol; c++)
            {
                var titulo = ws.Cell(1, c).GetString().Trim();
                // Headers are trimmed and matched ignoring case, so " path " is accepted as Path.
                // Columns may be in any order.
                var i = Array.FindIndex(cabeceras, h => titulo.Equals(h, StringComparison.OrdinalIgnoreCase));
                if (i >= 0)
                {
                    // A header that appears twice is an error rather than first-wins, because
                    // either copy could hold the real values.
                    if (columna[i] != 0) { repetidas.Add(titulo); continue; }
                    columna[i] = c;
                }
            }
            if (repetidas.Count > 0)
                return new Tabla { Presente = true, Ilegible = $"encabezado repetido: {string.Join(", ", repetidas)}" };
            var faltan = cabeceras.Where((_, i) => columna[i] == 0).ToList();
            if (faltan.Count > 0)
                return new Tabla { Presente = true, Ilegible = $"faltan columnas: {string.Join(", ", faltan)}" };

            var filas = new List<Fila>();
            // If no row is used this defaults to the header row, so the loop does not run and the
            // table has no rows.
            var ultimaFila = ws.LastRowUsed()?.RowNumber() ?? 1;
            for (var r = 2; r <= ultimaFila; r++)
            {
                var ruta = ws.Cell(r, columna[0]).GetString();
                var id = ws.Cell(r, columna[1]).GetString();
                // A row with neither a path nor an Id counts as padding. A row with only one of
                // the two is kept, so that it shows up as an orphan or an invalid Id.
                if (string.IsNullOrWhiteSpace(ruta) && string.IsNullOrWhiteSpace(id)) continue;
                filas.Add(new Fila(r,
                    ruta, id,
                    ws.Cell(r, columna[2]).GetString(),
                    ws.Cell(r, columna[3]).GetString(),
                    ws.Cell(r, columna[4]).GetString(),
                    ws.Cell(r, columna[5]).GetString(),
                    ws.Cell(r, columna[6]).GetString()));
            }

            // Read sets both content flags itself, so the check that follows only looks at the
            // rows.
            var tabla = new Tabla
            {
                Presente = true,
                TraeContenido = true,
                TraeContenidoDirecto = true,
                Filas = filas,
            };
            var motivoIncompleta = MotivoDeTablaIncompleta(tabla);
            return motivoIncompleta != null
                ? new Tabla { Presente = true, Ilegible = motivoIncompleta }
                : tabla;
        }
        catch (Exception ex)
        {
            // Una hoja que no se puede leer no debe tumbar la apertura: se toma por ilegible.
            return new Tabla { Presente = true, Ilegible = $"no se pudo leer: {ex.Message}" };
        }
    }

    /// <summary>
    /// Si el manifiesto de hojas internas del libro declara la hoja de registro: falso si no hay
    /// manifiesto o no la nombra; null si el manifiesto no se pudo interpretar.
    /// </summary>
    private static bool? ElManifiestoLaDeclara(IXLWorkbook wb)
    {
        try
        {
            var propiedad = wb.CustomProperties.FirstOrDefault(p =>
                string.Equals(p.Name, "Bribenia.InternalSheets", StringComparison.OrdinalIgnoreCase));
            if (propiedad is null) return false;

            // GetValue<string> or Parse throwing on a property that is not JSON text ends up in
            // the catch and yields null, meaning the sheet is treated as unreadable rather than as
            // legacy.
            using var manifiesto = JsonDocument.Parse(propiedad.GetValue<string>());
            if (manifiesto.RootElement.ValueKind != JsonValueKind.Array) return null;
            foreach (var hoja in manifiesto.RootElement.EnumerateArray())
            {
                // A manifest entry that is not a string makes the whole manifest uninterpretable.
                // This holds even if a later entry would have named the sheet.
                if (hoja.ValueKind != JsonValueKind.String) return null;
                if (string.Equals(hoja.GetString(), SheetName, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Por qué una tabla leída no basta para reconocer capítulos por su contenido, o null si basta.
    /// </summary>
    private static string? MotivoDeTablaIncompleta(Tabla tabla)
    {
        if (!tabla.TraeContenido || !tabla.TraeContenidoDirecto)
            return "faltan columnas de la huella";

        // Code and name may be empty, since that is a valid saved value, but they may not be null.
        // The counts and the digest must not be blank, because a blank value could never match.
        var incompletas = tabla.Filas
            .Where(f => f.Codigo == null || f.Nombre == null || string.IsNullOrWhiteSpace(f.SubcapitulosDirectos) ||
                string.IsNullOrWhiteSpace(f.PartidasDirectas) || string.IsNullOrWhiteSpace(f.HuellaDePartidas))
            .Select(f => f.NumeroDeFila.ToString(CultureInfo.InvariantCulture))
            .ToList();
        return incompletas.Count != 0
            ? "fila(s) sin la huella completa: " + string.Join(", ", incompletas)
            : null;
    }

    /// <summary>
    /// Si el Id es un Guid en forma CANÓNICA «D», comparado de forma ORDINAL: un Id con espacios,
    /// otra capitalización o sin guiones no se reintegra sino que se da por nuevo.
    /// </summary>
    public static bool EsIdValido(string? id)
        => id != null && Guid.TryParseExact(id, "D", out var g)
            && string.Equals(g.ToString("D"), id, StringComparison.Ordinal);

    /// <summary>
    /// Normaliza un texto para compararlo: saltos de línea unificados, sin espacios a los lados y
    /// sin el apóstrofe inicial con el que Excel marca un texto.
    /// </summary>
    private static string Normalizar(string? s)
        => (s ?? string.Empty).Replace("\r\n", "\n").Replace('\r', '\n').Trim().TrimStart('\'').Trim();

    /// <summary>La ruta del capítulo padre («X.03.02» → «X.03»), o null si es de primer nivel.</summary>
    private static string? RutaDelPadre(string ruta)
    {
        var punto = ruta.LastIndexOf('.');
        // A path with no dot, such as "X", is top level and does not depend on any parent
        // confirmation.
        return punto >= 0 ? ruta.Substring(0, punto) : null;
    }

    /// <summary>Si la fila guardada describe el contenido actual del capítulo.</summary>
    private static bool CoincideLaHuella(Fila fila, BudgetChapter capitulo)
        => Coincide(fila.Codigo, Normalizar(capitulo.Code))
            && Coincide(fila.Nombre, Normalizar(capitulo.Name))
            && Coincide(fila.SubcapitulosDirectos, SubcapitulosDirectosDe(capitulo))
            && Coincide(fila.PartidasDirectas, PartidasDirectasDe(capitulo))
            && Coincide(fila.HuellaDePartidas, HuellaDePartidasDe(capitulo));

    /// <summary>
    /// Devuelve a los capítulos los Id del registro y da uno nuevo a todo capítulo que no lo
    /// recupere. Un capítulo recupera el suyo si su ruta tiene una sola fila, el Id es válido y
    /// único en la hoja, la huella coincide y su padre también lo recuperó.
    /// </summary>
    public static Resultado Apply(IEnumerable<BudgetChapter> chapters, Tabla tabla)
    {
        // A null chapter collection is treated as empty. The result then reports zero chapters and
        // no Id is assigned.
        var lista = chapters?.ToList() ?? [];
        var recorrido = ChapterIdentity.Recorrer(lista).ToList();
        // Each chapter object is counted once, by reference, even if the walk yields the same
        // instance more than once. This total feeds the warning and does not depend on whether the
        // sheet could be used.
        var capitulos = recorrido.Select(x => x.Capitulo).Distinct<object>(ReferenceEqualityComparer.Instance).Count();
        var identidades = new Dictionary<BudgetChapter, string>(ReferenceEqualityComparer.Instance);
        var motivos = new List<string>();

        var legado = tabla == null || !tabla.Presente;
        // The table's own reason is used if it has one. Otherwise the completeness check runs
        // again, for tables that were not built by Read.
        var motivoIlegible = legado ? null : tabla!.Ilegible ?? MotivoDeTablaIncompleta(tabla);
        var ilegible = motivoIlegible != null;
        var ambigua = false;
        var rechazadas = 0;

        if (legado)
        {
            motivos.Add("archivo sin la hoja (legado): identidades nuevas hasta el próximo guardado");
        }
        else if (ilegible)
        {
            // When the sheet is unreadable, every row counts as rejected and no chapter keeps its
            // Id.
            rechazadas = tabla!.Filas.Count;
            motivos.Add("hoja ilegible o incompleta (" + motivoIlegible + "): no se restaura ninguna identidad");
        }
        else
        {
            // Paths are compared ordinally, so "x.03" and "X.03" are different chapters.
            var rutasDelArbol = new HashSet<string>(recorrido.Select(x => x.Ruta), StringComparer.Ordinal);
            var filasPorRuta = tabla!.Filas
                .GroupBy(f => f.Ruta, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.ToList(), StringComparer.Ordinal);
            var vecesPorId = tabla.Filas
                .GroupBy(f => f.Id, StringComparer.Ordinal)
                .ToDictionary(g => g.Key, g => g.Count(), StringComparer.Ordinal);

            var huerfanas = tabla.Filas.Count(f => !rutasDelArbol.Contains(f.Ruta));
            var rutasRepetidas = filasPorRuta.Count(kv => kv.Value.Count > 1);
            var sinFila = recorrido.Count(x => !filasPorRuta.ContainsKey(x.Ruta));
            // A single orphan row, a repeated path or a chapter with no row is enough to discard
            // the whole table. A partly matching table could otherwise hand an Id to the wrong
            // chapter.
            ambigua = huerfanas > 0 || rutasRepetidas > 0 || sinFila > 0;

            if (huerfanas > 0)
                motivos.Add($"{huerfanas} fila(s) huérfana(s): su ruta no existe en el árbol cargado");
            if (rutasRepetidas > 0)
                motivos.Add($"{rutasRepetidas} ruta(s) repetida(s)");
            if (sinFila > 0)
                motivos.Add($"{sinFila} capítulo(s) sin fila en la hoja");

            if (ambigua)
            {
                rechazadas = tabla.Filas.Count;
                motivos.Add("tabla de rutas ambigua: no se aplica ninguna identidad");
            }
            else
            {
                var confirmadas = new HashSet<string>(StringComparer.Ordinal);
                var idsInvalidos = 0;
                var idsRepetidos = 0;
                var huellasDistintas = 0;
                var padresSinIdentidad = 0;

                foreach (var (ruta, capitulo) in recorrido)
                {
                    var rutaDelPadre = RutaDelPadre(ruta);
                    // This relies on the walk listing each parent before its children. A child is
                    // checked only when its parent's path is already in confirmadas. If the order
                    // were reversed, every child would be counted as parent-less and would get a
                    // new Id.
                    if (rutaDelPadre != null && !confirmadas.Contains(rutaDelPadre))
                    {
                        padresSinIdentidad++;
                        continue;
                    }

                    // The check above has already made sure that each path in the walk has exactly
                    // one row. This test only keeps the indexing below from failing.
                    if (!filasPorRuta.TryGetValue(ruta, out var candidatas) || candidatas.Count != 1) continue;

                    var fila = candidatas[0];
                    if (!EsIdValido(fila.Id))
                        idsInvalidos++;
                    else if (vecesPorId[fila.Id] > 1)
                        idsRepetidos++;
                    else if (!CoincideLaHuella(fila, capitulo))
                        huellasDistintas++;
                    else
                    {
                        identidades[capitulo] = fila.Id;
                        confirmadas.Add(ruta);
                    }
                }

                // The table is unambiguous at this point, so rows and paths match one to one. For
                // example, 10 rows with 7 chapters restored gives 3 rejected.
                rechazadas = tabla.Filas.Count - identidades.Count;
                if (idsInvalidos > 0)
                    motivos.Add($"{idsInvalidos} Id(s) con formato inválido");
                if (idsRepetidos > 0)
                    motivos.Add($"{idsRepetidos} capítulo(s) con un Id que otra fila repite: se regeneran TODOS");
                if (huellasDistintas > 0)
                    motivos.Add($"{huellasDistintas} ruta(s) cuyo contenido (código, nombre o partidas y subcapítulos directos) ya no es el guardado");
                if (padresSinIdentidad > 0)
                    motivos.Add($"{padresSinIdentidad} capítulo(s) cuyo padre no recuperó su identidad: la ruta de un hijo sólo vale si el padre se confirmó");
            }
        }

        // Every chapter in the walk is overwritten, including chapters that already carried an Id.
        // A new Guid.ToString() uses the «D» form, so it passes EsIdValido on the next open once
        // it has been saved.
        foreach (var (_, capitulo) in recorrido)
            capitulo.Id = identidades.TryGetValue(capitulo, out var id) ? id : Guid.NewGuid().ToString();

        return new Resultado(identidades.Count, rechazadas, legado, ilegible, ambigua, motivos, capitulos);
    }

    /// <summary>Si el valor guardado, normalizado, es exactamente el actual.</summary>
    internal static bool Coincide(string? guardado, string actual)
        => guardado != null && string.Equals(Normalizar(guardado), actual, StringComparison.Ordinal);

    /// <summary>El registro tal como se leyó del libro.</summary>
    public sealed class Tabla
    {
        /// <summary>La tabla de un libro sin registro (legado).</summary>
        public static readonly Tabla Ausente = new();

        /// <summary>
        /// Presente is false only for a legacy workbook. An unreadable sheet is still Presente with
        /// a reason in Ilegible.
        /// </summary>
        public bool Presente { get; init; }
        /// <summary>
        /// A non-null Ilegible makes Apply skip every row, whatever the other members hold.
        /// </summary>
        public string? Ilegible { get; init; }
        /// <summary>
        /// Both content flags must be true. Otherwise the table is treated as incomplete and no
        /// identity is restored.
        /// </summary>
        public bool TraeContenido { get; init; }
        public bool TraeContenidoDirecto { get; init; }
        /// <summary>
        /// This defaults to empty, so Ausente and error tables can be counted without checking for
        /// null.
        /// </summary>
        public IReadOnlyList<Fila> Filas { get; init; } = Array.Empty<Fila>();
    }

    /// <summary>
    /// Cómo quedó la aplicación del registro. <see cref="Aplicadas"/> son los capítulos que
    /// recuperaron su Id y <see cref="Rechazadas"/> las filas del registro que no se aplicaron.
    /// <see cref="Capitulos"/> es cuántos capítulos lleva el libro EN TOTAL y sirve para el aviso de
    /// <see cref="RedactarAviso"/>: no se deduce de las otras dos, que en un libro legado o con la
    /// hoja ilegible no cuentan los capítulos.
    /// </summary>
    public sealed record Resultado(int Aplicadas, int Rechazadas, bool Legado, bool Ilegible,
        bool Ambigua, IReadOnlyList<string> Motivos, int Capitulos = 0)
    {
        /// <summary>Cuántos capítulos recibieron identidad nueva.</summary>
        public int CapitulosConIdentidadNueva => Math.Max(0, Capitulos - Aplicadas);

        /// <summary>
        /// Si hay que avisar: un libro con registro del que salen capítulos con identidad nueva. Un
        /// libro legado no avisa.
        /// </summary>
        public bool DebeAvisar => !Legado && CapitulosConIdentidadNueva > 0;
    }
}
