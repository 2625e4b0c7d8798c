/*
 * Holds one accepted table capture from a reading pass: the session, the pass id, the view, the
 * document state and the query object, together with a private copy of the schedule body that is
 * only ever handed out as further copies.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Bribenia.Services.Pertenencia;

public sealed class CapturaDeTabla
{
    // Snapshot defensivo: celdas por copia, sin referencias vivas al cuerpo leído.
    private readonly ScheduleBody _cuerpo;

    internal SesionDeComprobacion Sesion { get; }
    internal IConsultaDeElementos Consulta { get; }
    internal long Secuencia { get; }
    public Guid PasadaId { get; }
    public VistaDeTabla Vista { get; }
    public ClaveDeTabla Tabla => Vista.Tabla;
    public EstadoDelDocumento Documento { get; }

    internal CapturaDeTabla(
        SesionDeComprobacion sesion,
        Guid pasada,
        VistaDeTabla vista,
        ScheduleBody cuerpo,
        EstadoDelDocumento documento,
        IConsultaDeElementos consulta)
    {
        Sesion = sesion;
        // Secuencia records the session's LecturaActual at construction, so later reads in the
        // session do not change it.
        Secuencia = sesion.LecturaActual;
        PasadaId = pasada;
        Vista = vista;
        Documento = documento;
        Consulta = consulta;
        // The caller's body is copied here, so later edits to its rows or lists do not reach this
        // capture.
        _cuerpo = Copiar(cuerpo);
    }

    /// <summary>
    /// Each call returns a fresh copy, so a consumer that edits the result leaves the stored body
    /// intact.
    /// </summary>
    internal ScheduleBody CopiarCuerpo() => Copiar(_cuerpo);

    /// <summary>
    /// Each row array is cloned, and ColumnNames and ColumnFieldIds go into new lists (a null
    /// ColumnFieldIds stays null); the remaining fields are passed as they are.
    /// </summary>
    private static ScheduleBody Copiar(ScheduleBody body) =>
        new ScheduleBody(
            body.Rows.Select(r => (string[])r.Clone()).ToList(),
            body.IdColumnIndex,
            new List<string>(body.ColumnNames),
            body.CeldasDeFilasDeDatos,
            body.NoSeDejaronMarcar,
            body.ColumnFieldIds == null ? null : new List<int>(body.ColumnFieldIds),
            body.CeldasNoLeidas);
}
