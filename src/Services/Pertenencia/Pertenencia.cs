using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Una partida que no se admitió en una operación.
/// </summary>
public sealed record BloqueoDeAvance(BudgetItem Partida, MotivoDePertenencia Motivo);

/// <summary>
/// La comprobación previa al desalineado.
///
/// Registra la huella del vínculo y del historial de cada partida, de modo que el vínculo
/// presentado se contrasta con el que se registró. La rama de avance derivado exige además
/// una sesión de comprobación y un contexto vigente.
/// </summary>
public sealed class AvanceAutorizado
{
    private readonly BudgetItem[] _partidas;
    private readonly string[] _huellas;
    private readonly SesionDeComprobacion _sesion;
    private readonly Func<ContextoVigente> _contextoActual;

    /// <summary>
    /// El valor de avance leído por identidad al prevalidar: es lo único que el lote aplica.
    /// </summary>
    public IReadOnlyDictionary<string, double> Porcentajes { get; }

    private AvanceAutorizado(
        BudgetItem[] partidas,
        SesionDeComprobacion sesion,
        Func<ContextoVigente> contexto)
    {
        _partidas = partidas;
        _sesion = sesion;
        _contextoActual = contexto;

        // One fingerprint per item, in the same order as _partidas; TryValidar compares them by
        // position, so both arrays must stay aligned.
        _huellas = partidas.Select(p => HuellasDePertenencia.Hash(
            HuellasDePertenencia.Vinculo(p),
            HuellasDePertenencia.Historia(p))).ToArray();

        // Keyed by Id with ordinal comparison. ToDictionary would throw on a duplicate Id, but
        // Revisar already blocks duplicates, so this runs only on unique ids.
        Porcentajes = new ReadOnlyDictionary<string, double>(
            partidas.ToDictionary(
                p => p.Id,
                p => p.PlanningData?.ProgressPercent ?? 0,
                StringComparer.Ordinal));
    }

    /// <summary>
    /// Distingue qué avance pide la comprobación frente al modelo.
    ///
    /// Es tolerante a nulos: un <c>ElementProgressHistory</c> ausente cuenta como derivado.
    /// </summary>
    public static bool EsDerivado(BudgetItem item) =>
        item.ElementProgressHistory == null ||
        item.HasElementProgress ||
        item.ElementProgressHistory.Count > 0 ||
        !string.IsNullOrEmpty(item.ElementProgressMedidoSobre);

    /// <summary>
    /// Prevalida el avance del presupuesto que se registrará. Si alguna partida queda
    /// bloqueada no se devuelve autorización: el lote se ejecuta completo o no se ejecuta.
    ///
    /// <paramref name="sesion"/> y <paramref name="contextoActual"/> gobiernan el avance
    /// derivado leído del modelo; si faltan, las partidas derivadas se rechazan.
    /// Antes de confiar en este estado, el llamador revalida con <see cref="TryValidar"/>.
    /// </summary>
    public static AvanceAutorizado Prevalidar(
        IEnumerable<BudgetChapter> capitulos,
        SesionDeComprobacion sesion,
        Func<ContextoVigente> contextoActual,
        out IReadOnlyList<BloqueoDeAvance> bloqueos)
        => Crear(capitulos, sesion, contextoActual, out bloqueos);

    /// <summary>
    /// Prevalida solo el avance manual: sin sesión ni contexto, cualquier partida derivada
    /// queda bloqueada como pendiente.
    /// </summary>
    public static AvanceAutorizado PrevalidarManuales(
        IEnumerable<BudgetChapter> capitulos,
        out IReadOnlyList<BloqueoDeAvance> bloqueos)
        => Crear(capitulos, null, null, out bloqueos);

    private static BudgetItem[] Partidas(IEnumerable<BudgetChapter> capitulos)
        => capitulos.SelectMany(c => c.GetAllItems()).ToArray();

    private static AvanceAutorizado Crear(
        IEnumerable<BudgetChapter> capitulos,
        SesionDeComprobacion sesion,
        Func<ContextoVigente> contextoActual,
        out IReadOnlyList<BloqueoDeAvance> bloqueos)
    {
        var partidas = Partidas(capitulos);
        var motivos = Revisar(partidas, sesion, contextoActual);
        bloqueos = motivos.AsReadOnly();

        return motivos.Count == 0
            ? new AvanceAutorizado(partidas, sesion, contextoActual)
            : null;
    }

    private static List<BloqueoDeAvance> Revisar(
        BudgetItem[] partidas,
        SesionDeComprobacion sesion,
        Func<ContextoVigente> contextoActual)
    {
        var motivos = new List<BloqueoDeAvance>();
        ContextoVigente contexto = null;
        // A failing context callback is treated like an absent one: derived items are then blocked
        // as pending instead of the exception escaping.
        try { contexto = contextoActual?.Invoke(); } catch { }

        var identificadores = new HashSet<string>(StringComparer.Ordinal);
        foreach (var p in partidas)
        {
            // HashSet.Add returns false for the second occurrence, so only the later duplicate is
            // blocked; the first one passes this check.
            if (string.IsNullOrWhiteSpace(p.Id) || !identificadores.Add(p.Id))
            {
                // Un id ausente o repetido no permite lectura identificada: el valor se
                // cruzaría entre partidas.
                motivos.Add(new(p, MotivoDePertenencia.SinIdentidad));
                continue;
            }

            // A missing PlanningData reads as 0, which lies inside the accepted range of 0 to 100.
            var avance = p.PlanningData?.ProgressPercent ?? 0;
            // NaN and infinities fail IsFinite; without that test NaN would slip past both
            // comparisons, since every comparison with NaN is false.
            if (!double.IsFinite(avance) || avance < 0 || avance > 100)
            {
                motivos.Add(new(p, MotivoDePertenencia.DatosDeAvanceInvalidos));
                continue;
            }

            // Manual items need no session or context; only derived items go on to the checks
            // below.
            if (!EsDerivado(p)) continue;

            if (sesion == null || contexto == null)
            {
                // Sin sesión y contexto de comprobación no hay lectura que revisar: rehusar.
                motivos.Add(new(p, MotivoDePertenencia.Pendiente));
                continue;
            }

            // A refusal with no reason falls back to Pendiente, so every blocked item carries a
            // reason.
            if (!sesion.AvanceVigente(p, contexto, out var motivo))
                motivos.Add(new(p, motivo ?? MotivoDePertenencia.Pendiente));
        }

        return motivos;
    }

    /// <summary>
    /// Comprueba que el presupuesto presentado es el leído y que ninguna partida cambió su
    /// vínculo o avance. Se llama antes de aplicar: el aborto ocurre sin escrituras.
    /// </summary>
    public bool TryValidar(
        IEnumerable<BudgetChapter> capitulos,
        out IReadOnlyList<BloqueoDeAvance> bloqueos)
    {
        var presentadas = Partidas(capitulos);
        // The same review as at prevalidation runs again with the stored session and context, so a
        // context that has changed since then blocks the batch.
        var motivos = Revisar(presentadas, _sesion, _contextoActual);

        // El lote se ejecuta completo o no se ejecuta.
        if (motivos.Count > 0)
        {
            bloqueos = motivos.AsReadOnly();
            return false;
        }

        // Presentar otro conjunto de partidas (añadir, sustituir o retirar) no forma parte de lo
        // firmado pese a que todas las presentadas pasen la revisión anterior.
        if (presentadas.Length != _partidas.Length ||
            !presentadas.AsEnumerable().SequenceEqual(_partidas, ReferenceEqualityComparer.Instance))
        {
            // Every item from either set is reported, each reference once, so a caller sees both
            // the items added and the items removed.
            foreach (var p in presentadas.Concat(_partidas).Distinct(ReferenceEqualityComparer.Instance).Cast<BudgetItem>())
                motivos.Add(new(p, MotivoDePertenencia.VinculoCambio));
        }
        else
        {
            // The same length and the same references in the same order make index i point to the
            // fingerprint taken for that item.
            for (int i = 0; i < presentadas.Length; i++)
            {
                // Only the link and the history enter the fingerprint, so a change in either one
                // shows up as misaligned progress.
                if (_huellas[i] != HuellasDePertenencia.Hash(
                    HuellasDePertenencia.Vinculo(presentadas[i]),
                    HuellasDePertenencia.Historia(presentadas[i])))
                {
                    motivos.Add(new(presentadas[i], MotivoDePertenencia.AvanceDesalineado));
                }
            }
        }

        bloqueos = motivos.AsReadOnly();
        return motivos.Count == 0;
    }
}
