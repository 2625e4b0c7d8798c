using Bribenia.Models;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace Bribenia.Services;

/// <summary>
/// Plan de Cuentas y Contabilidad: conciliacion del presupuesto con el plan de
/// cuentas. Cada recurso de cada partida aporta su importe ponderado por la
/// cantidad de la partida, y ese aporte se reparte entre las cuentas del plan,
/// las cuentas que no figuran en el y la parte que no esta clasificada. Sin
/// dependencias de Revit ni de WPF.
/// </summary>
public static class PlanDeCuentas
{
    /// <summary>
    /// Reparto del costo directo entre cuentas: cada aporte cae en uno de los
    /// cuatro cubos (<c>EnElPlan</c>, <c>FueraDelPlan</c>, <c>SinCuenta</c>,
    /// <c>SinDesglose</c>), y <see cref="TotalConciliado"/> se compara con
    /// <c>CostoDirecto</c>.
    /// </summary>
    /// <param name="EnElPlan">Parte de los recursos cuya cuenta existe en el plan.</param>
    /// <param name="FueraDelPlan">Parte cuya cuenta no figura en el plan cargado.</param>
    /// <param name="SinCuenta">Parte de recursos que no llevan cuenta alguna.</param>
    /// <param name="SinDesglose">Parte de partidas que no tienen ningun recurso.</param>
    /// <param name="CostoDirecto">El costo directo total del presupuesto.</param>
    public sealed record Conciliacion(
        double EnElPlan,
        double FueraDelPlan,
        double SinCuenta,
        double SinDesglose,
        double CostoDirecto)
    {
        /// <summary>
        /// Lo que queda repartido: EnElPlan + FueraDelPlan + SinCuenta + SinDesglose.
        /// Es el indicador de si la conciliacion cierra: si no coincide con el costo
        /// directo, el reparto se ha dejado algo por el camino.
        /// </summary>
        public double TotalConciliado => EnElPlan + FueraDelPlan + SinCuenta + SinDesglose;
    }

    /// <summary>
    /// Conciliacion del presupuesto con el plan de cuentas. Recorre los capitulos
    /// con <c>GetAllItems</c> y, en cada partida, inspecciona cada recurso.
    ///
    /// El aporte de un recurso a la obra es <c>recurso.TotalPrice * partida.Quantity</c>:
    /// el coste de todas sus unidades, multiplicado por las veces que la partida se
    /// ejecuta. Cada aporte cae en exactamente uno de cuatro cubos:
    ///  - SinDesglose: la partida no tiene recursos (cuenta su costo total).
    ///  - SinCuenta: el recurso no lleva codigo de cuenta.
    ///  - EnElPlan: su codigo casa con alguna cuenta de <paramref name="cuentas"/>.
    ///  - FueraDelPlan: en cualquier otro caso (codigo ausente de la lista).
    ///
    /// El costo directo es la suma de <c>TotalCost</c> de todas las partidas.
    /// </summary>
    public static Conciliacion Conciliar(IEnumerable<BudgetChapter> capitulos, IEnumerable<AccountingAccount> cuentas)
    {
        // Codes are trimmed and compared ignoring case, the same rule as EsLaMismaCuenta, so "
        // 042" in the plan matches "042" on a resource. Blank or null plan codes are dropped, so a
        // resource can never land in EnElPlan by matching an empty code.
        var codigosDelPlan = new HashSet<string>(
            (cuentas ?? Enumerable.Empty<AccountingAccount>())
                .Select(c => (c?.Code ?? "").Trim())
                .Where(c => c.Length > 0),
            StringComparer.OrdinalIgnoreCase);

        double enElPlan = 0, fueraDelPlan = 0, sinCuenta = 0, sinDesglose = 0, costoDirecto = 0;

        foreach (var capitulo in capitulos ?? Enumerable.Empty<BudgetChapter>())
        {
            if (capitulo == null) continue;
            foreach (var partida in capitulo.GetAllItems())
            {
                if (partida == null) continue;
                // Every non-null item adds its TotalCost here, whether or not it has resources.
                // TotalConciliado only equals CostoDirecto when each item's TotalCost equals the
                // sum of TotalPrice * Quantity over its resources.
                costoDirecto += partida.TotalCost;

                // Una partida sin recursos no tiene desglose con el que conciliar:
                // se reparte entera en el cubo de "sin desglose".
                if (partida.Resources.Count == 0)
                {
                    // An item without resources goes whole into this bucket. None of its cost
                    // reaches the per-account totals of TotalDeLaCuenta, Resumir or
                    // TotalFueraDelPlan, because Recorrer yields nothing for it.
                    sinDesglose += partida.TotalCost;
                    continue;
                }

                foreach (var recurso in partida.Resources)
                {
                    // A null resource adds nothing to any bucket, though the item's TotalCost is
                    // already counted in costoDirecto.
                    if (recurso == null) continue;
                    double aporte = AporteEnLaObra(partida, recurso);
                    string codigo = (recurso.AccountCode ?? "").Trim();

                    // The order matters: an empty code is tested first, so a blank code is
                    // SinCuenta and never FueraDelPlan.
                    if (codigo.Length == 0)
                        sinCuenta += aporte;
                    else if (codigosDelPlan.Contains(codigo))
                        enElPlan += aporte;
                    else
                        fueraDelPlan += aporte;
                }
            }
        }

        return new Conciliacion(enElPlan, fueraDelPlan, sinCuenta, sinDesglose, costoDirecto);
    }

    /// <summary>
    /// Lo que aporta a la obra un recurso de una partida: el coste de todas sus
    /// unidades (<see cref="BudgetResource.TotalPrice"/>) multiplicado por la
    /// cantidad de la partida. 0 si la partida o el recurso son nulos.
    /// </summary>
    public static double AporteEnLaObra(BudgetItem partida, BudgetResource recurso) =>
        partida == null || recurso == null ? 0 : recurso.TotalPrice * partida.Quantity;

    /// <summary>
    /// Si dos codigos designan la misma cuenta: <c>Trim</c> mas
    /// <see cref="StringComparison.OrdinalIgnoreCase"/>. El mismo criterio sigue
    /// <see cref="Conciliar"/>, de modo que una suma por cuenta y la conciliacion
    /// no discrepan. "042" y "042 " son la misma cuenta.
    /// </summary>
    public static bool EsLaMismaCuenta(string uno, string otro) =>
        string.Equals((uno ?? "").Trim(), (otro ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// El total que le corresponde a la cuenta indicada, mediante el mismo criterio
    /// de coincidencia que <see cref="Conciliar"/> (<c>Trim</c> + ordinal
    /// ignorando mayusculas). Es la suma de
    /// <c>recurso.TotalPrice * partida.Quantity</c> por cada recurso de la cuenta.
    /// 0 si el codigo es nulo, vacio o solo espacios, o si nada lleva esa cuenta.
    /// </summary>
    public static double TotalDeLaCuenta(IEnumerable<BudgetChapter> capitulos, string codigo)
    {
        if (string.IsNullOrWhiteSpace(codigo))
            return 0;
        double total = 0;
        // Recorrer already skips null chapters, items and resources, so recurso is never null
        // here.
        foreach (var (partida, recurso) in Recorrer(capitulos))
        {
            if (EsLaMismaCuenta(recurso.AccountCode, codigo))
                total += AporteEnLaObra(partida, recurso);
        }
        return total;
    }

    /// <summary>
    /// Resumen por cuenta del plan: el total imputado a cada cuenta, en el mismo
    /// orden de <paramref name="cuentas"/>. Una sola pasada sobre
    /// <see cref="Recorrer"/>; la comparacion de codigos es la misma que la de
    /// <see cref="Conciliar"/>, de modo que una cuenta sin nada presupuestado
    /// devuelve 0 y no falta la posicion en el resultado.
    /// </summary>
    public static IReadOnlyList<double> Resumir(IEnumerable<BudgetChapter> capitulos, IEnumerable<AccountingAccount>? cuentas)
    {
        // The list is materialized once, so cuentas is enumerated a single time and resultado
        // keeps the same positions as the input.
        var lista = cuentas?.ToList() ?? new List<AccountingAccount>();
        var resultado = new double[lista.Count];
        if (lista.Count == 0)
            return resultado;

        foreach (var (partida, recurso) in Recorrer(capitulos))
        {
            string codigo = (recurso.AccountCode ?? "").Trim();
            // A resource without a code matches no account, so it is skipped before the inner
            // loop.
            if (codigo.Length == 0)
                continue;
            double aporte = AporteEnLaObra(partida, recurso);
            // No break: if the plan lists the same code twice, with any spacing or case, each
            // position receives the full contribution. The sum of resultado can then exceed
            // EnElPlan from Conciliar.
            for (int i = 0; i < lista.Count; i++)
            {
                if (EsLaMismaCuenta(lista[i]?.Code, codigo))
                    resultado[i] += aporte;
            }
        }
        return resultado;
    }

    /// <summary>
    /// Lo que cuestan los recursos cuya cuenta no figura en el plan <i>cargado</i>
    /// (cualquier codigo no vacio que no este en <paramref name="cuentas"/>). Es el
    /// mismo criterio que el cubo "FueraDelPlan" de <see cref="Conciliar"/>.
    /// </summary>
    public static double TotalFueraDelPlan(IEnumerable<BudgetChapter> capitulos, IEnumerable<AccountingAccount>? cuentas)
    {
        // A list rather than a HashSet, so the test below is a linear scan per resource. Matching
        // still goes through EsLaMismaCuenta, which keeps the result equal to the FueraDelPlan
        // bucket of Conciliar.
        var codigosDelPlan = new List<string>(
            (cuentas ?? Enumerable.Empty<AccountingAccount>())
                .Select(c => (c?.Code ?? "").Trim())
                .Where(c => c.Length > 0));
        double total = 0;
        foreach (var (partida, recurso) in Recorrer(capitulos))
        {
            string cuenta = (recurso.AccountCode ?? "").Trim();
            // Empty codes belong to SinCuenta, not to this total.
            if (cuenta.Length == 0)
                continue;
            if (!codigosDelPlan.Any(c => EsLaMismaCuenta(c, cuenta)))
                total += AporteEnLaObra(partida, recurso);
        }
        return total;
    }

    /// <summary>
    /// El codigo que se le sugiere al presupuestista: el primer multiplo de
    /// "1000" que no este en uso (1000, 2000, 3000 → 4000; en un plan vacio,
    /// 1000). El recorrido esta acotado en <c>cuentas.Count + 1</c> candidatos.
    /// </summary>
    public static string ProximoCodigoLibre(IEnumerable<AccountingAccount>? cuentas)
    {
        // Duplicate codes collapse in the set, so the Count below counts distinct codes only.
        var enUso = new HashSet<string>(
            (cuentas ?? Enumerable.Empty<AccountingAccount>())
                .Select(c => (c?.Code ?? "").Trim())
                .Where(c => c.Length > 0),
            StringComparer.OrdinalIgnoreCase);
        // limite: recorrer de 1000 en 1000 hasta encontrar uno libre; entre los
        // Count + 1 primeros candidatos siempre queda alguno sin usar.
        for (int i = 1; i <= enUso.Count + 1; i++)
        {
            // Invariant culture keeps the candidate as plain digits, such as "4000", with no group
            // separator that would fail to match codes stored without one.
            string candidato = (i * 1000).ToString(CultureInfo.InvariantCulture);
            if (!enUso.Contains(candidato))
                return candidato;
        }
        // With n distinct codes, at most n of the n + 1 candidates can be taken, so the loop
        // always returns first. This line is reached only if that reasoning fails.
        return ((enUso.Count + 1) * 1000).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Recorrido de todas las partidas de los capitulos a traves de
    /// <c>GetAllItems</c>. Cada (partida, recurso) no nulo se devuelve una vez.
    /// </summary>
    private static IEnumerable<(BudgetItem Partida, BudgetResource Recurso)> Recorrer(
        IEnumerable<BudgetChapter>? capitulos)
    {
        if (capitulos == null) yield break;
        foreach (var capitulo in capitulos)
        {
            if (capitulo == null) continue;
            // Chapters without items, and items without resources, yield nothing at all rather
            // than an entry with a null resource.
            foreach (var partida in capitulo.GetAllItems())
            {
                if (partida == null) continue;
                foreach (var recurso in partida.Resources)
                {
                    if (recurso == null) continue;
                    yield return (partida, recurso);
                }
            }
        }
    }
}
