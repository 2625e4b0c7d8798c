/*
 * Gates every write of element identity and progress for budget items, using per-item checks kept
 * in a weak table keyed by item identity. Verificar reads a captured table and builds a result:
 * the selected rows, the weight summed per uniqueId and the live element behind each one. Any
 * failure there drops the item's registered check. The Publicar variants filter results for their
 * use and end in PublicarConCondicion, which tests the set before and after the caller's callback,
 * rewrites the linked element lists and registers a new Comprobacion per item. Progress then runs
 * AbrirAvance, a fresh Verificar, PrepararAvance and AplicarAvance, and each step re-proves the
 * ticket's check.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Vigencia de cada comprobacion: una instantanea emitida al verificar contra la captura con la que se comprobo y
/// el contexto documental en vigor. Toda publicacion pasa por aqui: la identidad resuelta exige una comprobacion
/// que aun pertenezca a este punto del gate y, si solo es de planificacion, que ademas corresponda a la captura en
/// vigor. Un documento de otro proyecto que comparta ruta, semilla y numeracion de elementos nunca resuelve
/// pertenencia por mucho que coincidan sus uniqueIds.
/// </summary>
public sealed class SesionDeComprobacion
{
    /// <summary>
    /// Distinct read ids recorded through RegistrarLectura. This class only ever adds to the set,
    /// so its count acts as a read sequence that never goes back. A repeated Guid does not advance
    /// it.
    /// </summary>
    private readonly HashSet<Guid> _lecturas = new();
    /// <summary>
    /// Registered check per item, matched by object identity. An entry disappears together with its
    /// item. A copied or cloned item is a different key, so it starts with no registration.
    /// </summary>
    private readonly ConditionalWeakTable<Bribenia.Models.BudgetItem, Comprobacion> _registro = new();

    /// <summary>Reapertura del avance guardado con <paramref name="item"/> contra la captura en vigor.</summary>
    public TicketDeAvance? AbrirAvance(Bribenia.Models.BudgetItem item, ContextoVigente contexto,
        out MotivoDePertenencia? motivo)
    {
        // Un avance con porcentajes pero sin identidad de medicion no se arregla adivinando: queda sin derecho.
        if (HayAvanceLegacySinIdentidad(item)) { motivo = MotivoDePertenencia.HistorialInvalido; return null; }
        // Without planning data there is no percent that a later AplicarAvance could write.
        if (item.PlanningData is null) { motivo = MotivoDePertenencia.SinPlanificacion; return null; }
        // On failure the reason from Comprobar is passed out unchanged, for example Pendiente when
        // the item was never published.
        if (!Comprobar(item, contexto, out var comprobacion, out motivo)) return null;
        // Historia entera o congelada: el cambio no inventa ni adivina porcentajes que no se midieron.
        if (!LeerHistoria(item, out var historia)) { motivo = MotivoDePertenencia.HistorialInvalido; return null; }
        // The ticket keeps the current read count. Revalidar later demands a fresh capture whose
        // Secuencia is higher, so the fresh result must come from a read made after this point.
        return new TicketDeAvance(this, item, comprobacion!, LecturaActual, historia);
    }

    /// <summary>
    /// Confirma que el conjunto vigente es el mismo observado en el momento de decidir y mantiene la identidad.
    /// </summary>
    /// <returns>True si la comprobacion del ticket sigue vigente y la re-prueba coincide; false en otro caso.</returns>
    public bool Revalidar(TicketDeAvance ticket, Bribenia.Models.BudgetItem item, ResultadoDeVerificacion fresca,
        ContextoVigente contexto)
    {
        // Fails when any of these holds: the ticket or fresh result belongs to another session or
        // item instance; the registered check is no longer the same object the ticket holds, which
        // happens after any republish; the history fingerprint moved since opening; or the fresh
        // result failed, has no writable context or carries another link fingerprint. It also
        // fails when the fresh capture is no newer than the ticket, reuses the registered read id,
        // comes from another document, differs in live quantity or has a different member count.
        if (ticket is null || fresca is null || !ReferenceEquals(ticket.Sesion, this) ||
            !ReferenceEquals(ticket.Partida, item) || !Comprobar(item, contexto, out var ahora, out _) ||
            !ReferenceEquals(ahora, ticket.Comprobacion) ||
            !LeerHistoria(item, out var historiaViva) || ticket.HistoriaAlAbrir != HuellasDePertenencia.Historia(item) ||
            !fresca.Exito || !ReferenceEquals(fresca.Sesion, this) ||
            !ReferenceEquals(fresca.Partida, item) || !ContextoParaEscritura(fresca.Captura, contexto) ||
            fresca.HuellaEntrada != HuellasDePertenencia.Vinculo(item) ||
            fresca.Captura.Secuencia <= ticket.LecturaAlAbrir ||
            fresca.Captura.Vista.LecturaId == ahora!.Captura.Vista.LecturaId ||
            fresca.Captura.Documento != ahora.Captura.Documento ||
            !Cerca(fresca.CantidadViva, ahora.Cantidad) || fresca.Miembros.Count != ahora.Miembros.Count)
            return false;
        // ToDictionary throws if the fresh result repeats a uniqueId.
        var actuales = fresca.Miembros.ToDictionary(m => m.UniqueId, StringComparer.Ordinal);
        // With equal counts, every registered member must reappear with the same ElementId and
        // exactly the same weight, so both member sets are identical.
        return ahora.Miembros.All(m =>
            actuales.TryGetValue(m.UniqueId, out var a1) && a1.ElementId == m.ElementId && a1.Peso == m.Peso);
    }

    /// <summary>Sin resultado fresco no se prepara ningun cambio: devuelve null con el motivo de falta de captura.</summary>
    public CambioDeAvance? PrepararAvance(TicketDeAvance ticket, Bribenia.Models.BudgetItem item,
        IReadOnlyList<Bribenia.Models.ElementProgressEntry> entradas, ContextoVigente contexto,
        out MotivoDePertenencia? motivo)
    {
        // This overload has no fresh result to revalidate against, so it always refuses.
        motivo = MotivoDePertenencia.SinCaptura;
        return null;
    }

    /// <summary>
    /// Prepara el cambio con la comprobacion de revalidacion adosada: el porcentaje persistido nace ya calculado
    /// sobre la comprobacion en vigor del ticket. No toca la partida: solo
    /// <see cref="AplicarAvance(CambioDeAvance,Bribenia.Models.BudgetItem,ContextoVigente,System.Action)"/> lo aplica.
    /// </summary>
    public CambioDeAvance? PrepararAvance(TicketDeAvance ticket, Bribenia.Models.BudgetItem item,
        IReadOnlyList<Bribenia.Models.ElementProgressEntry> entradas, ResultadoDeVerificacion fresca,
        ContextoVigente contexto, out MotivoDePertenencia? motivo)
    {
        // Preset so that any failure inside Revalidar is reported as a context change.
        motivo = MotivoDePertenencia.ContextoCambio;
        if (!Revalidar(ticket, item, fresca, contexto)) return null;
        // La instantanea fresca se rechaza o se revalida con la misma forma: nunca se mezcla con la del ticket.
        motivo = MotivoDePertenencia.DatosDeAvanceInvalidos;
        // Exactly one non-null entry is required per registered member. Extra or missing entries
        // fail here, before any lookup.
        if (entradas is null || entradas.Count != ticket.Comprobacion.Miembros.Count ||
            entradas.Any(e => e is null)) return null;
        var porId = new Dictionary<string, Bribenia.Models.ElementProgressEntry>(StringComparer.Ordinal);
        foreach (var e in entradas)
        {
            // TryAdd fails on a repeated UniqueId. Percents must be finite and within 0 to 100.
            if (string.IsNullOrWhiteSpace(e.UniqueId) || !porId.TryAdd(e.UniqueId, e) ||
                !double.IsFinite(e.ProgressPercent) || e.ProgressPercent is < 0 or > 100) return null;
        }
        var porcentajes = new Dictionary<string, double>(StringComparer.Ordinal);
        double total = 0, ponderado = 0;
        foreach (var m in ticket.Comprobacion.Miembros)
        {
            // The weight comparison is exact double equality, not Cerca: each entry must carry the
            // member's own weight.
            if (!porId.TryGetValue(m.UniqueId, out var e) || e.ElementId != m.ElementId || e.Quantity != m.Peso)
                return null;
            porcentajes.Add(m.UniqueId, e.ProgressPercent);
            // Weighted mean: members A with weight 2 at 50% and B with weight 6 at 100% give total
            // 8 and ponderado 700, so the stored percent is 87.5.
            total += m.Peso; ponderado += m.Peso * e.ProgressPercent;
        }
        // Rejects overflow to infinity and a zero or near-zero total weight, which would make the
        // division meaningless.
        if (!double.IsFinite(ponderado) || !double.IsFinite(total) || total <= 1e-09) return null;
        motivo = null;
        return new CambioDeAvance(ticket, fresca, porcentajes, ponderado / total);
    }

    /// <summary>
    /// Aplica un cambio preparado por la ruta de revalidacion de esta sesion. La re-prueba y la escritura comparten
    /// el mismo punto de decision: <paramref name="antesDeEscribir"/> es el ultimo paso antes de tocar la partida.
    /// </summary>
    /// <returns>True si se aplico; false si ya se aplico, el punto derroto o la re-prueba fallo.</returns>
    public bool AplicarAvance(CambioDeAvance cambio, Bribenia.Models.BudgetItem item, ContextoVigente contexto,
        Action antesDeEscribir)
    {
        // Consumido keeps a change from being applied twice. The first revalidation happens before
        // any work is done.
        if (cambio is null || cambio.Consumido || item.PlanningData is null || !Revalidar(cambio.Ticket, item, cambio.Fresca, contexto) ||
            !LeerHistoria(item, out _)) return false;
        var com = cambio.Ticket.Comprobacion;
        // New history records are written under the model key of the ticket's registered capture.
        var modelo = com.Captura.Tabla.ModelKey;
        // Copia independiente del historial: lo entregado no comparte estado con la partida.
        var historial = item.ElementProgressHistory
            .Select(h => new Bribenia.Models.ElementProgressRecord { ModelKey = h.ModelKey, UniqueId = h.UniqueId, ProgressPercent = h.ProgressPercent }).ToList();
        // Upserts one record per member under (modelo, uniqueId). Records of other models or other
        // uniqueIds remain as they were.
        foreach (var m in com.Miembros)
        {
            // LeerHistoria has already rejected repeated (model, uniqueId) pairs, so at most one
            // record matches here.
            var previo = historial.SingleOrDefault(x => x.ModelKey == modelo && x.UniqueId == m.UniqueId);
            if (previo is null) historial.Add(new Bribenia.Models.ElementProgressRecord
                { ModelKey = modelo, UniqueId = m.UniqueId, ProgressPercent = cambio.Valores[m.UniqueId] });
            else previo.ProgressPercent = cambio.Valores[m.UniqueId];
        }
        // The callback runs after the new values are computed but before the item is touched. It
        // may change state, so the next line repeats every check.
        antesDeEscribir();
        // Consumido is tested again because the callback itself may have applied this same change.
        if (cambio.Consumido || item.PlanningData is null || !Revalidar(cambio.Ticket, item, cambio.Fresca, contexto)) return false;
        // Porcentaje plano subordinado por fila: la identidad por uniqueId manda.
        item.ElementProgressHistory = historial;
        // The flat map is keyed by ElementId and holds the same percents as the history records
        // keyed by uniqueId.
        item.ElementProgress = com.Miembros.ToDictionary(m => m.ElementId, m => cambio.Valores[m.UniqueId]);
        item.ElementProgressModelKey = modelo;
        // Recording MedidoSobre lets AvanceContraComprobacion later tie the saved progress to this
        // exact member set.
        item.ElementProgressMedidoSobre = com.MedidoSobre;
        item.PlanningData.ProgressPercent = cambio.Porcentaje;
        // Any later AplicarAvance with the same change object now returns false.
        cambio.Consumido = true;
        return true;
    }

    /// <summary>
    /// Publica un apoyo de generacion solo con resultados ya revalidados contra su captura y el contexto vigente
    /// del handler: ningun resultado derivado se trata como vigente fuera de este gate. Indica ademas si se
    /// persistio algun ID o detalle nuevo, sin tratarlo como error.
    /// </summary>
    /// <returns>False si algun resultado no lo valida o la publicacion no pudo cerrarse.</returns>
    public bool PublicarParaApertura(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir, out bool huboCambiosPersistidos)
    {
        // Stays false on every early exit.
        huboCambiosPersistidos = false;
        // An empty list fails, and so does any result for an item without planning, with legacy
        // progress, with a base quantity far from the live one or with unreadable history.
        // Session, writable context and link fingerprint are checked inside PublicarConCondicion.
        if (resultados.Count == 0 || resultados.Any(r => !r.Exito || r.Partida.PlanningData is null ||
            // Avance legacy sin identidad de medicion: sin reemplazo tampoco durante la apertura.
            HayAvanceLegacySinIdentidad(r.Partida) ||
            // El avance guardado sigue el P vigente: un reemplazo sin resolver mantiene el anterior, no lo pisa
            // con ceros invalidados.
            !Cerca(r.Partida.LinkedBaseQuantity, r.CantidadViva) || !LeerHistoria(r.Partida, out _)))
            return false;
        // PublicarConCondicion also rejects two results for the same item.
        return Publicar(resultados, contexto, antesDeEscribir, out huboCambiosPersistidos);
    }

    /// <summary>
    /// Avance es escritura: solo resultados de esta sesion, del contexto vigente y de vinculos todavia vigentes
    /// pueden persistir una ID resuelta. Lo copiado de un clon nunca arrastra pertenencia (ConditionalWeakTable no
    /// es MemberwiseClone).
    /// </summary>
    public bool PublicarParaAvance(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir)
        => PublicarParaAvance(resultados, contexto, antesDeEscribir, out _);

    /// <summary>
    /// Como <see cref="PublicarParaAvance(IReadOnlyList{ResultadoDeVerificacion},ContextoVigente,Action)"/> e indica
    /// si se persistio algun ID o detalle nuevo en la comprobacion adosada, sin tratarlo como error.
    /// </summary>
    public bool PublicarParaAvance(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir, out bool huboCambiosPersistidos)
    {
        huboCambiosPersistidos = false;
        // For items with derived progress, the saved progress must match a check built from this
        // very result. Otherwise publishing new members would leave the stored percent measured on
        // the old ones.
        if (resultados.Count == 0 || resultados.Any(r =>
            !r.Exito || !ReferenceEquals(r.Sesion, this) || !ContextoValido(r.Captura, contexto) ||
            r.HuellaEntrada != HuellasDePertenencia.Vinculo(r.Partida) ||
            !Cerca(r.Partida.LinkedBaseQuantity, r.CantidadViva) ||
            (AvanceAutorizado.EsDerivado(r.Partida) &&
                !AvanceContraComprobacion(r.Partida, new Comprobacion(r), out _))))
            return false;
        // No extra set condition applies: Publicar passes a condition that is always true.
        return Publicar(resultados, contexto, antesDeEscribir, out huboCambiosPersistidos);
    }

    /// <summary>
    /// Publica para estados de pago: todas las partidas de los capitulos deben ser validas, cada partida con avance
    /// derivado debe tener su resultado y la estructura de capitulos y partidas no puede cambiar hasta escribir.
    /// </summary>
    public bool PublicarParaEstadosDePago(IReadOnlyList<ResultadoDeVerificacion> resultados,
        IEnumerable<Bribenia.Models.BudgetChapter> capitulos, ContextoVigente contexto, Action antesDeEscribir,
        out bool huboCambiosPersistidos)
    {
        huboCambiosPersistidos = false;
        // A null argument means there is nothing to validate, so the call refuses.
        if (resultados is null || capitulos is null) return false;
        // Snapshot of the chapters and their flattened items. EstructuraIntacta later compares
        // against it by reference.
        var raices = capitulos.ToArray();
        var partidas = raices.SelectMany(c => c.GetAllItems()).ToArray();
        // Results are matched to items by reference. A second result for the same item makes
        // TryAdd fail.
        var porPartida = new Dictionary<Bribenia.Models.BudgetItem, ResultadoDeVerificacion>(ReferenceEqualityComparer.Instance);
        foreach (var resultado in resultados)
        {
            if (resultado is null || !porPartida.TryAdd(resultado.Partida, resultado)) return false;
        }

        // One fingerprint per item joining its link and history hashes. It detects edits made
        // during the callback.
        static string HuellaDePartida(Bribenia.Models.BudgetItem p)
            => HuellasDePertenencia.Hash(new[] { HuellasDePertenencia.Vinculo(p), HuellasDePertenencia.Historia(p) });

        // Each item needs a non-blank, unique Id, a progress between 0 and 100 (no planning counts
        // as 0) and readable history. Derived-progress items also need a matching successful
        // result of this session whose check agrees with the saved progress.
        bool PartidasValidas(IReadOnlyList<Bribenia.Models.BudgetItem> items)
        {
            var ids = new HashSet<string>(StringComparer.Ordinal);
            var derivadas = 0;
            foreach (var partida in items)
            {
                if (string.IsNullOrWhiteSpace(partida.Id) || !ids.Add(partida.Id)) return false;
                var avance = partida.PlanningData?.ProgressPercent ?? 0;
                if (!double.IsFinite(avance) || avance < 0 || avance > 100 || !LeerHistoria(partida, out _)) return false;
                if (!AvanceAutorizado.EsDerivado(partida)) continue;
                derivadas++;
                if (!porPartida.TryGetValue(partida, out var resultado) || !resultado.Exito ||
                    !ReferenceEquals(resultado.Sesion, this) || !ContextoParaEscritura(resultado.Captura, contexto) ||
                    resultado.HuellaEntrada != HuellasDePertenencia.Vinculo(partida) ||
                    !Cerca(partida.LinkedBaseQuantity, resultado.CantidadViva) ||
                    !AvanceContraComprobacion(partida, new Comprobacion(resultado), out _))
                    return false;
            }
            // Each derived item used one distinct result. Equality therefore proves that no result
            // belongs to a non-derived item or an item outside the chapters. Three results with
            // only two derived items fail.
            return derivadas == porPartida.Count;
        }

        if (!PartidasValidas(partidas)) return false;
        // Fingerprints are taken before the callback runs.
        var huellas = partidas.Select(HuellaDePartida).ToArray();

        // Enumerates capitulos again, so a live collection is re-read. The same chapters and items
        // must appear in the same order by reference, still pass validation and keep their
        // fingerprints.
        bool EstructuraIntacta()
        {
            var actuales = capitulos.ToArray();
            if (!actuales.AsEnumerable().SequenceEqual(raices, ReferenceEqualityComparer.Instance)) return false;
            var items = actuales.SelectMany(c => c.GetAllItems()).ToArray();
            if (!items.AsEnumerable().SequenceEqual(partidas, ReferenceEqualityComparer.Instance) || !PartidasValidas(items)) return false;
            return items.Select(HuellaDePartida).SequenceEqual(huellas, StringComparer.Ordinal);
        }

        // With no results nothing gets written, and validation has already proven there are no
        // derived items. Only the structure is confirmed.
        if (resultados.Count == 0) return EstructuraIntacta();
        // EstructuraIntacta is evaluated by PublicarConCondicion both before and after the
        // callback.
        return PublicarConCondicion(resultados, contexto, antesDeEscribir, EstructuraIntacta, out huboCambiosPersistidos);
    }

    /// <summary>
    /// Counts as legacy when flat progress entries exist but the history, MedidoSobre or the model
    /// key is missing. Empty flat progress is never legacy.
    /// </summary>
    private static bool HayAvanceLegacySinIdentidad(Bribenia.Models.BudgetItem item)
        => item.ElementProgress.Count > 0 &&
           (item.ElementProgressHistory is null || item.ElementProgressHistory.Count == 0 ||
            string.IsNullOrEmpty(item.ElementProgressMedidoSobre) || string.IsNullOrEmpty(item.ElementProgressModelKey));

    /// <summary>Lee el historial de avance por (modelo, uniqueId); false si alguna entrada no es valida o se repite.</summary>
    internal static bool LeerHistoria(Bribenia.Models.BudgetItem item, out Dictionary<(string, string), double> historia)
    {
        // Assigned even on failure, so the out value may hold part of the records.
        historia = new Dictionary<(string, string), double>();
        // A null history fails. An empty list succeeds with an empty dictionary.
        if (item.ElementProgressHistory is null) return false;
        foreach (var registro in item.ElementProgressHistory)
        {
            // Rejects null records, blank model keys, uniqueIds that fail IsUniqueIdLike, percents
            // that are non-finite or outside 0 to 100, and repeated (model, uniqueId) pairs.
            if (registro is null || string.IsNullOrWhiteSpace(registro.ModelKey) ||
                !ScheduleIdentityMap.IsUniqueIdLike(registro.UniqueId ?? "") ||
                !double.IsFinite(registro.ProgressPercent) || registro.ProgressPercent < 0 || registro.ProgressPercent > 100 ||
                !historia.TryAdd((registro.ModelKey, registro.UniqueId!), registro.ProgressPercent))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Saved progress counts as current only if the registered check is still valid and the
    /// progress agrees with it.
    /// </summary>
    internal bool AvanceVigente(Bribenia.Models.BudgetItem item, ContextoVigente contexto, out MotivoDePertenencia? motivo)
    {
        if (!Comprobar(item, contexto, out var comprobacion, out motivo)) return false;
        return AvanceContraComprobacion(item, comprobacion!, out motivo);
    }

    private static bool AvanceContraComprobacion(Bribenia.Models.BudgetItem item, Comprobacion comprobacion,
        out MotivoDePertenencia? motivo)
    {
        // Progress measured on another model or another member set is treated as never measured
        // for this check.
        if (item.ElementProgressModelKey != comprobacion.Captura.Tabla.ModelKey ||
            item.ElementProgressMedidoSobre != comprobacion.MedidoSobre)
        {
            motivo = MotivoDePertenencia.AvanceNoMedido;
            return false;
        }
        if (!LeerHistoria(item, out var historia))
        {
            motivo = MotivoDePertenencia.HistorialInvalido;
            return false;
        }
        // Weighted sum of the history percents over the check's members. A member missing from the
        // history stops the check.
        double ponderado = 0;
        foreach (var m in comprobacion.Miembros)
        {
            if (!historia.TryGetValue((comprobacion.Captura.Tabla.ModelKey, m.UniqueId), out var avance))
            {
                motivo = MotivoDePertenencia.AvanceNoMedido;
                return false;
            }
            ponderado += m.Peso * avance;
        }
        // Divides by the check's Cantidad rather than the summed weights; Verificar keeps both
        // close. Example: weights 4 at 25% and 4 at 75% give 400 / 8 = 50, which must be Cerca the
        // planning percent.
        if (item.PlanningData is null || !Cerca(item.PlanningData.ProgressPercent, ponderado / comprobacion.Cantidad))
        {
            motivo = MotivoDePertenencia.AvanceDesalineado;
            return false;
        }
        motivo = null;
        return true;
    }

    /// <summary>
    /// Number of distinct reads so far. It never decreases.
    /// </summary>
    internal long LecturaActual => _lecturas.Count;

    /// <summary>
    /// Returns false for an id already recorded, and the count stays the same.
    /// </summary>
    internal bool RegistrarLectura(Guid id) => _lecturas.Add(id);

    public PasadaDeLectura NuevaPasada() => new PasadaDeLectura(this);

    /// <summary>
    /// The context is bound to this session. ContextoValido rejects contexts and captures that
    /// belong to other sessions.
    /// </summary>
    public ContextoVigente Ahora(IReadOnlyDictionary<string, EstadoDelDocumento> documentos)
        => new ContextoVigente(this, documentos);

    /// <summary>
    /// After removal Comprobar reports Pendiente until the item is published again.
    /// </summary>
    public void Invalidar(Bribenia.Models.BudgetItem partida) => _registro.Remove(partida);

    internal bool ContextoValido(CapturaDeTabla captura, ContextoVigente contexto)
    {
        // Both the context and the capture must come from this session.
        if (!ReferenceEquals(contexto.Sesion, this) || !ReferenceEquals(captura.Sesion, this)) return false;
        // The context must know a document for the capture's model key, and it must compare equal
        // to the capture's document.
        return contexto.Documento(captura.Tabla.ModelKey) is { } actual && actual == captura.Documento;
    }

    internal bool ContextoParaEscritura(CapturaDeTabla captura, ContextoVigente contexto)
    {
        if (!ContextoValido(captura, contexto)) return false;
        // The capture's query must also point at the same document and model key. Any exception
        // while reading them counts as false.
        try
        {
            return captura.Consulta.Documento == captura.Documento && captura.Consulta.ModelKey == captura.Tabla.ModelKey;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Relative tolerance of 1e-6 with an absolute floor of 1e-6. For 1000 and 1000.0005 the gap
    /// 0.0005 is within 0.001, so true. For 0 and 0.000002 the gap exceeds 1e-6, so false. NaN or
    /// infinity always gives false.
    /// </summary>
    internal static bool Cerca(double a, double b)
        => double.IsFinite(a) && double.IsFinite(b) &&
           Math.Abs(a - b) <= Math.Max(1e-06, Math.Max(Math.Abs(a), Math.Abs(b)) * 1e-06);

    /// <summary>
    /// Verifica la pertenencia de <paramref name="item"/> contra la captura: resuelve las filas que le corresponden,
    /// sus cantidades y los elementos vivos. Cualquier fallo invalida la comprobacion registrada.
    /// </summary>
    public ResultadoDeVerificacion Verificar(Bribenia.Models.BudgetItem item, CapturaDeTabla captura, ContextoVigente contexto)
    {
        // Taken at the start and compared at the end, which catches a link edited while verifying.
        var huella = HuellasDePertenencia.Vinculo(item);

        // Every failure drops the registered check and returns a result with no members and
        // quantity 0.
        ResultadoDeVerificacion Fallo(MotivoDePertenencia motivo)
        {
            Invalidar(item);
            return new ResultadoDeVerificacion(this, item, captura, huella, motivo, null, 0);
        }

        if (captura is null) return Fallo(MotivoDePertenencia.SinCaptura);
        if (!ContextoValido(captura, contexto)) return Fallo(MotivoDePertenencia.ContextoCambio);
        var vinculo = ContextoDelVinculo.DesdePartida(item);
        // Only single-contribution links on the captured table with an integer quantity field can
        // be verified.
        if (vinculo.EsMultiAporte || vinculo.Tabla == null || !vinculo.Tabla.Equals(captura.Tabla) ||
            vinculo.CampoDeCantidad is not int campoCantidad)
            return Fallo(MotivoDePertenencia.NaturalezaNoVerificable);

        var vista = captura.Vista;
        // The body copy supplies raw rows. mapa turns a field id into its column index in those
        // rows.
        var body = captura.CopiarCuerpo();
        var mapa = body.ColumnFieldIds.Select((id, i) => (id, i)).ToDictionary(x => x.id, x => x.i);
        if (!mapa.TryGetValue(campoCantidad, out var columnaCantidad))
            return Fallo(MotivoDePertenencia.CantidadIncoherente);

        var sello = LecturaDeSello.DesdePartida(item);
        // The classification chooses how rows are selected: by group, by a single sealed row or
        // cell, or the whole table.
        var clasificacion = ClasificadorDeVinculo.Clasificar(vinculo, sello, new CreacionDeVista.Creada(vista));
        double? cantidadDeFila = null;
        HashSet<string>? esperados = null;
        Func<string[], bool> seleccion;

        if (clasificacion is ClasificacionDelVinculo.Agrupado agrupado)
        {
            // Grouped links must be located by identity. The resolver gives the expected
            // uniqueIds, and the located view row gives the group quantity. Rows are selected when
            // every grouping field, trimmed, equals the group's value.
            if (LocalizadorDeGrupo.Decidir(vinculo, sello, new CreacionDeVista.Creada(vista))
                is not DecisionDeLocalizacion.PorIdentidad porIdentidad)
                return Fallo(MotivoDePertenencia.GrupoNoVerificable);
            var resolucion = McpGroupedRowIdentityResolver.Resolve(body, vista, porIdentidad.Fila.Indice);
            if (resolucion.Motivo != default) return Fallo(MotivoDePertenencia.GrupoNoVerificable);
            esperados = resolucion.UniqueIds.ToHashSet(StringComparer.Ordinal);
            if (!Bribenia.Helpers.TableRefHelper.TryParseLiveCellValue(
                    vista.Celda(porIdentidad.Fila.Indice, campoCantidad), out var valorDeGrupo))
                return Fallo(MotivoDePertenencia.CantidadIncoherente);
            cantidadDeFila = valorDeGrupo;
            seleccion = row => agrupado.Sello.Agrupadores.All(g =>
                mapa.TryGetValue(g.FieldId, out var columna) &&
                string.Equals(row[columna].Trim(), g.Valor, StringComparison.Ordinal));
        }
        else if (clasificacion is ClasificacionDelVinculo.NoAgrupado noAgrupado &&
                 (noAgrupado.Delegacion == Delegacion.FilaIndividualSellada ||
                  noAgrupado.Delegacion == Delegacion.CeldaEstablePrimaria))
        {
            // A single row needs an itemized view. The uid comes from the sealed cell, or from the
            // only linked uid. Exactly one body row must carry that id, and exactly one view row
            // must match it on all visible fields. That row gives the quantity.
            if (!vista.Definicion.Itemizada) return Fallo(MotivoDePertenencia.NaturalezaNoVerificable);
            var uid = noAgrupado.Celda?.ElementUniqueId;
            if (uid == null && item.LinkedElementUniqueIds.Count == 1) uid = item.LinkedElementUniqueIds[0];
            if (!ScheduleIdentityMap.IsUniqueIdLike(uid ?? "")) return Fallo(MotivoDePertenencia.SinIdentidad);
            seleccion = row => StringComparer.Ordinal.Equals(row[body.IdColumnIndex].Trim(), uid);
            var filas = body.Rows.Where(r => !r.All(string.IsNullOrWhiteSpace) && seleccion(r)).ToArray();
            if (filas.Length != 1) return Fallo(MotivoDePertenencia.GrupoNoVerificable);
            var indices = Enumerable.Range(0, vista.Filas)
                .Where(f => vista.Definicion.CamposVisibles.All(id =>
                    StringComparer.Ordinal.Equals(vista.Celda(f, id), filas[0][mapa[id]])))
                .ToArray();
            if (indices.Length != 1 ||
                !Bribenia.Helpers.TableRefHelper.TryParseLiveCellValue(vista.Celda(indices[0], campoCantidad), out var valorDeFila))
                return Fallo(MotivoDePertenencia.GrupoNoVerificable);
            cantidadDeFila = valorDeFila;
        }
        else if (clasificacion is ClasificacionDelVinculo.NoAgrupado tabla &&
                 tabla.Delegacion == Delegacion.TablaEnteraSellada)
        {
            // The whole table links every non-blank row. There is no expected set and no row
            // quantity, so the total comes from the sum.
            seleccion = _ => true;
        }
        else
        {
            return Fallo(MotivoDePertenencia.NaturalezaNoVerificable);
        }

        // Weights add up per uniqueId. Rows A 2, A 3 and B 5 give A 5 and B 5, for a total of 10.
        var pesos = new Dictionary<string, double>(StringComparer.Ordinal);
        foreach (var fila in body.Rows)
        {
            if (fila.All(string.IsNullOrWhiteSpace) || !seleccion(fila)) continue;
            var uniqueId = fila[body.IdColumnIndex].Trim();
            // A selected row without a usable uniqueId means the capture cannot be trusted as
            // complete.
            if (!ScheduleIdentityMap.IsUniqueIdLike(uniqueId)) return Fallo(MotivoDePertenencia.CapturaIncompleta);
            if (!Bribenia.Helpers.TableRefHelper.TryParseLiveCellValue(fila[columnaCantidad], out var peso) ||
                !double.IsFinite(peso) || peso < 0)
                return Fallo(MotivoDePertenencia.CantidadIncoherente);
            pesos[uniqueId] = pesos.GetValueOrDefault(uniqueId) + peso;
        }
        // No selected rows fails. For groups the selected ids must equal the resolver's set
        // exactly.
        if (pesos.Count == 0 || (esperados != null && !esperados.SetEquals(pesos.Keys)))
            return Fallo(MotivoDePertenencia.GrupoNoVerificable);
        var total = pesos.Values.Sum();
        // The total must be finite and positive, and Cerca the row or group quantity when there is
        // one. A group cell of 10 against rows summing to 9.5 fails.
        if (!double.IsFinite(total) || total <= 1e-09 || (cantidadDeFila.HasValue && !Cerca(total, cantidadDeFila.Value)))
            return Fallo(MotivoDePertenencia.CantidadIncoherente);

        var miembros = new List<MiembroActual>();
        foreach (var (uniqueId, peso) in pesos)
        {
            ConsultaDeElemento? consulta;
            try
            {
                // Each uniqueId is resolved against the live model. A thrown exception or no
                // response counts as a failed query, not as a contradiction.
                consulta = captura.Consulta.Consultar(uniqueId);
            }
            catch
            {
                return Fallo(MotivoDePertenencia.ConsultaFallida);
            }
            if (consulta == null || consulta.Estado == EstadoDeConsulta.SinRespuesta)
                return Fallo(MotivoDePertenencia.ConsultaFallida);
            // A non-default state or a non-positive ElementId means the element contradicts the
            // row.
            if (consulta.Estado != default || consulta.ElementId <= 0)
                return Fallo(MotivoDePertenencia.MiembroContradictorio);
            miembros.Add(new MiembroActual(uniqueId, consulta.ElementId, peso, consulta.Nombre));
        }
        // Two uniqueIds that resolve to the same ElementId contradict each other.
        if (miembros.Select(x => x.ElementId).Distinct().Count() != miembros.Count)
            return Fallo(MotivoDePertenencia.MiembroContradictorio);
        // Checked again after the queries, because the document may have changed while they ran.
        if (captura.Consulta.Documento != captura.Documento || !ContextoValido(captura, contexto))
            return Fallo(MotivoDePertenencia.ContextoCambio);
        if (huella != HuellasDePertenencia.Vinculo(item))
            return Fallo(MotivoDePertenencia.VinculoCambio);

        // Una comprobacion previa sobre otro documento o con otros miembros deja de valer.
        if (_registro.TryGetValue(item, out var previa) &&
            (previa.Captura.Documento != captura.Documento ||
             previa.MedidoSobre != HuellasDePertenencia.Miembros(captura.Tabla.ModelKey, miembros) ||
             !previa.Miembros.OrderBy(m => m.UniqueId, StringComparer.Ordinal).Select(m => m.ElementId)
                 .SequenceEqual(miembros.OrderBy(m => m.UniqueId, StringComparer.Ordinal).Select(m => m.ElementId))))
            Invalidar(item);

        // Success registers nothing; only publishing adds to the table. The quantity is the row or
        // group value when known, and the summed total otherwise.
        return new ResultadoDeVerificacion(this, item, captura, huella, null, miembros, cantidadDeFila ?? total);
    }

    public bool Publicar(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir)
        => Publicar(resultados, contexto, antesDeEscribir, out _);

    /// <summary>
    /// Same gate as the other publishing routes, without an extra set condition.
    /// </summary>
    public bool Publicar(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir, out bool huboCambiosPersistidos)
        => PublicarConCondicion(resultados, contexto, antesDeEscribir, () => true, out huboCambiosPersistidos);

    private bool PublicarConCondicion(IReadOnlyList<ResultadoDeVerificacion> resultados, ContextoVigente contexto,
        Action antesDeEscribir, Func<bool> validarConjunto, out bool huboCambiosPersistidos)
    {
        huboCambiosPersistidos = false;
        // Null during the first check, so history fingerprints are compared only on the second
        // one.
        string[]? historiasAlPreparar = null;

        // Requires the extra condition, a non-empty list, one result per item by reference, and
        // each result successful, of this session, writable in context, with an unchanged link and
        // readable history.
        bool ConjuntoVigente()
            => validarConjunto() && resultados.Count > 0 &&
               resultados.Select(r => r.Partida).Distinct(ReferenceEqualityComparer.Instance).Count() == resultados.Count &&
               resultados.All(r => r.Exito && ReferenceEquals(r.Sesion, this) &&
                                   ContextoParaEscritura(r.Captura, contexto) &&
                                   r.HuellaEntrada == HuellasDePertenencia.Vinculo(r.Partida) &&
                                   LeerHistoria(r.Partida, out _)) &&
               (historiasAlPreparar is null ||
                resultados.Select(r => HuellasDePertenencia.Historia(r.Partida))
                    .SequenceEqual(historiasAlPreparar, StringComparer.Ordinal));

        if (!ConjuntoVigente()) return false;
        // Recorded after the first pass, so history edits made by the callback fail the second
        // pass.
        historiasAlPreparar = resultados.Select(r => HuellasDePertenencia.Historia(r.Partida)).ToArray();

        // True when the stored uid, id or breakdown lists differ in length from the members, or
        // when any uid is null, repeated or unknown. It is also true when an id differs at the
        // same position or a breakdown entry differs in element or exact quantity. Breakdown order
        // does not matter.
        bool CambiaMiembros(ResultadoDeVerificacion r)
        {
            var partida = r.Partida;
            if (partida.LinkedElementUniqueIds.Count != r.Miembros.Count ||
                partida.LinkedElementIds.Count != r.Miembros.Count ||
                partida.LinkedElementBreakdown.Count != r.Miembros.Count)
                return true;
            var porUid = r.Miembros.ToDictionary(m => m.UniqueId, StringComparer.Ordinal);
            var vistos = new HashSet<string>(StringComparer.Ordinal);
            for (var j = 0; j < partida.LinkedElementUniqueIds.Count; j++)
            {
                var uid = partida.LinkedElementUniqueIds[j];
                if (uid == null || !vistos.Add(uid) || !porUid.TryGetValue(uid, out var miembro) ||
                    partida.LinkedElementIds[j] != miembro.ElementId)
                    return true;
            }
            vistos.Clear();
            foreach (var detalle in partida.LinkedElementBreakdown)
            {
                if (detalle is null || detalle.UniqueId is null || !vistos.Add(detalle.UniqueId) ||
                    !porUid.TryGetValue(detalle.UniqueId, out var miembro) ||
                    detalle.ElementId != miembro.ElementId || detalle.Quantity != miembro.Peso)
                    return true;
            }
            return false;
        }

        var miembrosCambian = resultados.Select(CambiaMiembros).ToArray();
        // Writing is needed only for items whose members changed or whose identity is not yet
        // resolved.
        var hayEscritura = resultados
            .Where((resultado, indice) => miembrosCambian[indice] || !resultado.Partida.IdentityResolved).Any();
        // When nothing needs writing the callback is skipped, and registration still goes ahead.
        if (hayEscritura) antesDeEscribir();
        // Repeats every check, including the caller's condition, after the callback.
        if (!ConjuntoVigente()) return false;

        for (var i = 0; i < resultados.Count; i++)
        {
            var resultado = resultados[i];
            var partida = resultado.Partida;
            if (miembrosCambian[i])
            {
                // The lists are rebuilt in member order, keeping uids and ids at parallel
                // positions.
                partida.LinkedElementUniqueIds = resultado.Miembros.Select(x => x.UniqueId).ToList();
                partida.LinkedElementIds = resultado.Miembros.Select(x => x.ElementId).ToList();
                partida.LinkedElementBreakdown = resultado.Miembros
                    .Select(x => new Bribenia.Models.LinkedElementDetail { UniqueId = x.UniqueId, ElementId = x.ElementId, Quantity = x.Peso })
                    .ToList();
            }
            if (!partida.IdentityResolved) partida.IdentityResolved = true;
            // ConditionalWeakTable.Add throws when the key already exists, hence the removal
            // first. The new object also makes every earlier ticket fail Revalidar.
            _registro.Remove(partida);
            _registro.Add(partida, new Comprobacion(resultado));
        }
        // Reports only real writes. Re-registering a check alone does not count.
        huboCambiosPersistidos = hayEscritura;
        return true;
    }

    internal bool Comprobar(Bribenia.Models.BudgetItem item, ContextoVigente contexto, out Comprobacion? comprobacion,
        out MotivoDePertenencia? motivo)
    {
        comprobacion = null;
        // Pendiente is the reason when the item has no registered check.
        motivo = MotivoDePertenencia.Pendiente;
        if (!_registro.TryGetValue(item, out var registrada)) return false;
        // Checks run in order and the first failure gives the reason: context, then link
        // fingerprint, then quantity.
        if (!ContextoValido(registrada.Captura, contexto))
        {
            motivo = MotivoDePertenencia.ContextoCambio;
            return false;
        }
        if (registrada.Huella != HuellasDePertenencia.Vinculo(item))
        {
            motivo = MotivoDePertenencia.VinculoCambio;
            return false;
        }
        // A base quantity edited after publishing invalidates the check without removing it.
        if (!Cerca(item.LinkedBaseQuantity, registrada.Cantidad))
        {
            motivo = MotivoDePertenencia.CantidadIncoherente;
            return false;
        }
        comprobacion = registrada;
        motivo = null;
        return true;
    }
}
