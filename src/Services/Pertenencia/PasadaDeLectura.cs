/*
 * Takes table captures within one reading pass and accepts one only if it passes checks in a fixed
 * order: required arguments, freshness, matching table and model key, unchanged document state,
 * completeness of the body, then uniqueness by table and by reading id. A failure returns a
 * ResultadoDeCaptura with no capture and a reason. A success wraps a CapturaDeTabla stamped with
 * this pass's Id and the document state after the read.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

public sealed class PasadaDeLectura
{
    private readonly SesionDeComprobacion _sesion;
    /// <summary>
    /// Tables already accepted in this pass; a second capture for the same key is refused.
    /// </summary>
    private readonly HashSet<ClaveDeTabla> _tablas = new();

    public Guid Id { get; } = Guid.NewGuid();

    internal PasadaDeLectura(SesionDeComprobacion sesion)
    {
        _sesion = sesion;
    }

    /// <summary>Pone en cuarentena. Todo salvo una captura completa del lector = vista sin capturar + motivo. Además, si a la misma clave de tabla le llega una segunda captura, la rechaza.</summary>
    public ResultadoDeCaptura RecibirCaptura(
        ClaveDeTabla tabla, VistaDeTabla vista, ScheduleBody cuerpo,
        EstadoDelDocumento antes, EstadoDelDocumento despues,
        IConsultaDeElementos consulta,
        bool lecturaFresca)
    {
        ResultadoDeCaptura Fallo(MotivoDePertenencia m) => new(null, m);

        if (tabla is null || vista is null || cuerpo is null || consulta is null)
            return Fallo(MotivoDePertenencia.SinCaptura);
        if (!lecturaFresca)
            return Fallo(MotivoDePertenencia.LecturaNoFresca);
        if (!tabla.Equals(vista.Tabla) || !StringComparer.Ordinal.Equals(tabla.ModelKey, consulta.ModelKey))
            return Fallo(MotivoDePertenencia.CapturaAjena);
        // The document state must be valid and equal before and after the read, and the query must
        // see that same state.
        if (!antes.Valido || antes != despues || consulta.Documento != despues)
            return Fallo(MotivoDePertenencia.ContextoCambio);

        // A null ColumnNames gives width zero, which fails the completeness check below.
        var ancho = cuerpo.ColumnNames?.Count ?? 0;
        // Example: with three columns and the id at index 0, ColumnFieldIds must look like [-1,
        // 12, 7], with {12, 7} equal to the view's visible fields. Distinct allows -1 only at the
        // id column, and every row must have three non-null cells.
        if (Enumerable.Range(0, vista.Filas).Any(fila => !vista.FilaCompleta(fila)) ||
            !cuerpo.CeldasDeFilasDeDatos ||
            cuerpo.NoSeDejaronMarcar != 0 ||
            cuerpo.CeldasNoLeidas != 0 ||
            cuerpo.Rows is null ||
            ancho == 0 ||
            cuerpo.IdColumnIndex < 0 ||
            cuerpo.IdColumnIndex >= ancho ||
            cuerpo.ColumnFieldIds is null ||
            cuerpo.ColumnFieldIds.Count != ancho ||
            cuerpo.ColumnFieldIds[cuerpo.IdColumnIndex] != -1 ||
            cuerpo.ColumnFieldIds.Distinct().Count() != ancho ||
            !cuerpo.ColumnFieldIds.Where((_, i) => i != cuerpo.IdColumnIndex)
                .ToHashSet().SetEquals(vista.Definicion.CamposVisibles) ||
            cuerpo.Rows.Any(r => r is null || r.Length != ancho || r.Any(c => c is null)))
        {
            return Fallo(MotivoDePertenencia.CapturaIncompleta);
        }

        // All other checks come first, so a rejected capture never registers its reading id.
        // RegistrarLectura runs only when the table is new, and a false result means the session
        // already holds that reading.
        if (_tablas.Contains(tabla) || !_sesion.RegistrarLectura(vista.LecturaId))
            return Fallo(MotivoDePertenencia.CapturaRepetida);
        _tablas.Add(tabla);
        return new ResultadoDeCaptura(new CapturaDeTabla(_sesion, Id, vista, cuerpo, despues, consulta), null);
    }
}
