using System.Collections.Generic;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Dispone la expansión del árbol de capítulos y partidas según un nivel de
///  esquema.</summary>
public static class EsquemaDelArbol
{
    /// <summary>Registro estable del nivel elegido: se guarda por este texto y no por el número
    /// del enumerado.</summary>
    public const string ClaveSoloCapitulos = "Capitulos";
    public const string ClaveHastaSubcapitulos = "+ Subcapitulos";
    public const string ClaveHastaPartidas = "+ Partidas";
    public const string ClaveTodo = "Todo";

    public static NivelDeEsquema DesdeClave(string clave) => clave switch
    {
        ClaveSoloCapitulos => NivelDeEsquema.SoloCapitulos,
        ClaveHastaSubcapitulos => NivelDeEsquema.HastaSubcapitulos,
        ClaveHastaPartidas => NivelDeEsquema.HastaPartidas,
        _ => NivelDeEsquema.Todo,
    };

    public static string AClave(NivelDeEsquema nivel) => nivel switch
    {
        NivelDeEsquema.SoloCapitulos => ClaveSoloCapitulos,
        NivelDeEsquema.HastaSubcapitulos => ClaveHastaSubcapitulos,
        NivelDeEsquema.HastaPartidas => ClaveHastaPartidas,
        _ => ClaveTodo,
    };

    /// <summary>Dispone el árbol de una pasada.</summary>
    public static void Aplicar(IEnumerable<BudgetChapter> capitulos, NivelDeEsquema nivel)
    {
        // A null list leaves the tree untouched.
        if (capitulos == null)
        {
            return;
        }

        foreach (var capitulo in capitulos)
        {
            // Every root starts at depth 0. Only depth 0 is treated as a root in
            // HastaSubcapitulos.
            AplicarA(capitulo, nivel, 0);
        }
    }

    private static void AplicarA(BudgetChapter capitulo, NivelDeEsquema nivel, int profundidad)
    {
        if (capitulo == null)
        {
            return;
        }

        switch (nivel)
        {
            // Only the chapter is collapsed here. The expansion state of its items is left as it
            // was.
            case NivelDeEsquema.SoloCapitulos:
                capitulo.IsExpanded = false;
                break;

            case NivelDeEsquema.HastaSubcapitulos:
                // El capítulo raíz se ve abierto (para que el subcapítulo muestre su cabecera);
                // de ahí hacia abajo, todo cerrado.
                capitulo.IsExpanded = (profundidad == 0);
                CerrarPartidas(capitulo);
                break;

            // Every chapter at every depth is opened, and only its items are collapsed.
            case NivelDeEsquema.HastaPartidas:
                capitulo.IsExpanded = true;
                CerrarPartidas(capitulo);
                break;

            default:
                capitulo.IsExpanded = true;
                foreach (var item in capitulo.Items)
                {
                    if (item != null)
                    {
                        item.IsExpanded = true;
                    }
                }
                break;
        }

        // Recursion runs for every level, so subchapters are visited even under collapsed parents.
        foreach (var hijo in capitulo.SubChapters)
        {
            AplicarA(hijo, nivel, profundidad + 1);
        }
    }

    private static void CerrarPartidas(BudgetChapter capitulo)
    {
        foreach (var item in capitulo.Items)
        {
            if (item != null)
            {
                item.IsExpanded = false;
            }
        }
    }
}
