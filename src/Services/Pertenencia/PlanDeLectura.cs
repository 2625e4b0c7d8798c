using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

public sealed class PlanDeLectura
{
    public IReadOnlyList<ClaveDeTabla> Tablas { get; }

    private PlanDeLectura(ClaveDeTabla[] tablas)
    {
        Tablas = Array.AsReadOnly(tablas);
    }

    /// <summary>Tablas a leer: las de partidas de aporte único cuyo sello vigente apunta a esa misma tabla (salvo pie de grupo) o que, sin sello, tienen guía (CeldaEstablePrimaria). Se dedupea por clave.</summary>
    public static PlanDeLectura Crear(IEnumerable<BudgetItem> partidas)
    {
        var destinos = new List<ClaveDeTabla>();
        var claves = new HashSet<ClaveDeTabla>();
        foreach (var item in partidas)
        {
            var ctx = ContextoDelVinculo.DesdePartida(item);
            if (ctx.Tabla == null || ctx.EsMultiAporte) continue;
            var lec = LecturaDeSello.DesdePartida(item);
            // Accepted are tables with a current seal pointing at the same table that is not a
            // group footer, and tables with no seal that have a primary stable cell; claves.Add
            // keeps only the first occurrence, in input order.
            if (((lec is LecturaDeSello.Vigente v && v.Sello.Tabla.Equals(ctx.Tabla) && v.Sello.Naturaleza != NaturalezaDelVinculo.PieDeGrupo) ||
                 (lec is LecturaDeSello.Ausente && ctx.CeldaEstablePrimaria != null)) &&
                claves.Add(ctx.Tabla))
                destinos.Add(ctx.Tabla);
        }

        return new PlanDeLectura(destinos.ToArray());
    }

    /// <summary>Una pasada para todas las tablas del plan; la lectura es del cliente.
    /// Una excepción del cliente en una tabla no descarta a las demás: queda como «no se pudo leer la tabla».</summary>
    public IReadOnlyDictionary<ClaveDeTabla, ResultadoDeCaptura> Ejecutar(SesionDeComprobacion sesion, Func<ClaveDeTabla, PasadaDeLectura, ResultadoDeCaptura> leer)
    {
        // One pass is shared by all tables, so a table repeated within it would be rejected as
        // CapturaRepetida.
        var pasada = sesion.NuevaPasada();
        var resultados = new Dictionary<ClaveDeTabla, ResultadoDeCaptura>();
        foreach (var t in Tablas)
        {
            // A null from the reader counts as SinCaptura; any exception is recorded only for that
            // table and the loop goes on.
            try { resultados[t] = leer(t, pasada) ?? new ResultadoDeCaptura(null, MotivoDePertenencia.SinCaptura); }
            catch { resultados[t] = new ResultadoDeCaptura(null, MotivoDePertenencia.ConsultaFallida); } // por tabla
        }

        return new ReadOnlyDictionary<ClaveDeTabla, ResultadoDeCaptura>(resultados);
    }
}
