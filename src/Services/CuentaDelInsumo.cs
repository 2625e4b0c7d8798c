using System;
using System.Collections.Generic;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>
/// Propagación de la cuenta de un insumo a sus hermanos coherentes. Lógica PURA,
/// sin UI: la vista sólo llama y refresca.
/// La clave de fila hermana es <see cref="ResourceUnitCoherence.ClaveRecurso"/>;
/// no se redefine aquí.
/// </summary>
public static class CuentaDelInsumo
{
    /// <summary>
    /// ¿Cambió la cuenta entre la entrada y la salida del campo? Compara de forma
    /// ordinal tras recortar; sin valor de entrada, no hay que aplicar.
    /// </summary>
    public static bool HayQueAplicar(string? alEntrar, string? alSalir)
        => alEntrar != null && !string.Equals(
            alEntrar.Trim(), (alSalir ?? "").Trim(), StringComparison.Ordinal);

    /// <summary>
    /// Aplica <paramref name="cuenta"/> (recortada) al insumo <paramref name="origen"/>
    /// y a cada insumo que coincida con su <see cref="ResourceUnitCoherence.ClaveRecurso"/>.
    /// Devuelve cuántos insumos cambiaron realmente (origen + hermanos). Origen nulo
    /// → 0, sin tocar nada.
    /// </summary>
    public static int Aplicar(
        IEnumerable<BudgetChapter>? capitulos,
        BudgetResource? origen,
        string? cuenta)
    {
        if (origen == null)
            return 0;

        // Both the source and its siblings receive the trimmed value, and an empty result clears
        // the account.
        string normalizada = (cuenta ?? "").Trim();
        int cambiados = 0;

        // El origen se actualiza siempre, aunque no tenga nombre. Inerte cuando
        // ya coincide.
        if (!string.Equals(origen.AccountCode ?? "", normalizada, StringComparison.Ordinal))
        {
            origen.AccountCode = normalizada;
            cambiados++;
        }

        // Sin nombre no hay hermanos coherentes.
        if (string.IsNullOrWhiteSpace(origen.Name))
            return cambiados;

        if (capitulos == null)
            return cambiados;
        // The key is computed once from the source; siblings are compared ordinally against it.
        string clave = ResourceUnitCoherence.ClaveRecurso(origen);
        foreach (BudgetChapter c in capitulos)
        {
            if (c == null)
                continue;
            // GetAllItems is assumed to include nested items; null chapters, items and resources
            // are skipped without failing.
            foreach (BudgetItem it in c.GetAllItems())
            {
                if (it == null)
                    continue;
                foreach (BudgetResource r in it.Resources)
                {
                    // The source is skipped by reference so it is never counted twice if it also
                    // appears in the chapters.
                    if (r == null || ReferenceEquals(r, origen))
                        continue;
                    if (string.Equals(
                            ResourceUnitCoherence.ClaveRecurso(r), clave, StringComparison.Ordinal))
                    {
                        // Only resources whose account actually differs are counted, so reapplying
                        // the same account returns 0.
                        if (!string.Equals(r.AccountCode ?? "", normalizada, StringComparison.Ordinal))
                        {
                            r.AccountCode = normalizada;
                            cambiados++;
                        }
                    }
                }
            }
        }
        return cambiados;
    }
}
