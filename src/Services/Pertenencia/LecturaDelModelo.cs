using Autodesk.Revit.DB;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Lo que una pasada leyó de una partida: la verificación lograda, o la abstención (con su texto) o el fallo
/// por el que no se pudo leer.
/// </summary>
public sealed record LecturaDePartida(BudgetItem Partida, ResultadoDeVerificacion? Resultado,
    MotivoDeAbstencion? Abstencion, MotivoDePertenencia? Fallo);

/// <summary>
/// La pasada de lectura sobre los documentos del anfitrión, en el contexto de su API: cada tabla del plan se
/// captura con su exportación de texto (la vista) y con el cuerpo de identidad del lector (las filas con el
/// UniqueId de su elemento), y cada partida vinculada se resuelve y verifica contra la captura de su tabla.
/// </summary>
public static class LecturaDelModelo
{
    public static IReadOnlyList<LecturaDePartida> Leer(SesionDeComprobacion sesion, IReadOnlyList<BudgetItem> partidas,
        IReadOnlyDictionary<string, Document> documentos, IScheduleIdentityReader lector, out ContextoVigente contexto)
    {
        foreach (var doc in documentos.Values) RevitDocumentContext.EnsureOpenInApiContext(doc);
        var capturas = PlanDeLectura.Crear(partidas).Ejecutar(sesion, (tabla, pasada) =>
            documentos.TryGetValue(tabla.ModelKey, out var doc) ? Capturar(tabla, pasada, doc, lector) : null!);
        var vigente = contexto = sesion.Ahora(documentos.ToDictionary(d => d.Key, d => RevitDocumentContext.Read(d.Value)));
        return partidas.Select(partida =>
        {
            var tabla = ContextoDelVinculo.DesdePartida(partida).Tabla;
            var leida = tabla is null ? null : capturas.GetValueOrDefault(tabla);
            var captura = leida?.Captura;
            // La ruta de sincronización decide primero: lo que se abstiene no llega a verificarse.
            if (SyncDeGrupo.Resolver(partida, () => captura is null ? null! : new CreacionDeVista.Creada(captura.Vista))
                is ResultadoDeSyncDeGrupo.Abstencion abstencion)
                return new LecturaDePartida(partida, null, abstencion.Motivo, null);
            var resultado = sesion.Verificar(partida, captura!, vigente);
            return resultado.Exito
                ? new LecturaDePartida(partida, resultado, null, null)
                : new LecturaDePartida(partida, null, null, captura is null ? leida?.Motivo ?? resultado.Motivo : resultado.Motivo);
        }).ToList();
    }

    /// <summary>La captura de una tabla: null si la tabla ya no está en el documento.</summary>
    private static ResultadoDeCaptura? Capturar(ClaveDeTabla tabla, PasadaDeLectura pasada, Document doc,
        IScheduleIdentityReader lector)
    {
        if (doc.GetElement(tabla.ScheduleUniqueId) is not ViewSchedule tablaViva) return null;
        var consulta = new ConsultaDeElementos(doc, tabla.ModelKey);
        var antes = consulta.Documento;
        var def = tablaViva.Definition;
        var campos = def.GetFieldOrder().Select(def.GetField).Where(f => !f.IsHidden).ToList();
        // Una tabla sin desglosar junta las filas por sus campos de orden: esos son los agrupadores.
        var agrupadores = Enumerable.Range(0, def.GetSortGroupFieldCount()).Select(i => def.GetSortGroupField(i).FieldId.IntegerValue);
        if (DefinicionViva.Crear(def.IsItemized, def.IsMaterialTakeoff, campos.Select(f => f.FieldId.IntegerValue), agrupadores,
                campos.Where(f => f.IsCalculatedField).Select(f => f.FieldId.IntegerValue))
            is not CreacionDeDefinicion.Creada { Definicion: var definicion }) return null;
        var carpeta = Directory.CreateTempSubdirectory("bribenia-tabla").FullName;
        string texto;
        try
        {
            tablaViva.Export(carpeta, "tabla.txt", new ViewScheduleExportOptions { Title = false, HeadersFootersBlanks = false });
            texto = File.ReadAllText(Path.Combine(carpeta, "tabla.txt"));
        }
        finally { Directory.Delete(carpeta, true); }
        var encabezados = campos.Select(f => string.IsNullOrEmpty(f.ColumnHeading) ? f.GetName() : f.ColumnHeading).ToList();
        if (ExportacionDeTabla.Leer(texto, encabezados)!.CrearVista(tabla, definicion, _ => new BudgetItem())
            is not CreacionDeVista.Creada { Vista: var vista }) return null;
        var cuerpo = lector.ReadBody(tablaViva, doc, true);
        return pasada.RecibirCaptura(tabla, vista, cuerpo!, antes, consulta.Documento, consulta, true);
    }
}
