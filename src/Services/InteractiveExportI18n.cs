// InteractiveExportI18n — las claves de traducción del visor HTML interactivo.
// Une cada clave de la plantilla con su clave del catálogo de Bribenia y arma,
// por idioma ("es" + "en"), el mapa clave->texto que se incrusta en el HTML.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Bribenia.Helpers;

namespace Bribenia.Services;

/// <summary>
/// Builds the per-language text map for the interactive HTML viewer and finds which translation
/// keys a template actually calls. Claves pairs each template key with a catalog key. Build
/// resolves each pair through L10n.GetIn for "es" and for "en", so both inner maps have the same
/// keys. ClavesUsadasEn scans each source for T('key') calls whose key has only letters, digits or
/// underscores, allowing spaces inside the parentheses. A null array or null source counts as
/// empty, and duplicates are dropped in first-seen order: "T('fecha') T( 'iva' ) T('fecha')" yields
/// fecha, iva, while T("fecha") with double quotes is not matched.
/// </summary>
public static class InteractiveExportI18n
{
    /// <summary>Todas las claves del visor: clave de la plantilla -> clave del catálogo.</summary>
    public static readonly IReadOnlyDictionary<string, string> Claves =
        new Dictionary<string, string>
        {
            ["kicker"]                  = "L_Pi_Kicker",
            ["mandante"]                = "L_Pi_Mandante",
            ["fecha"]                   = "L_Pi_Fecha",
            ["version"]                 = "L_Pi_Version",
            ["valorMoneda"]             = "L_Pi_ValorMoneda",
            ["partidas"]                = "L_Pi_Partidas",
            ["totalKicker"]             = "L_Pi_TotalKicker",
            ["totalKickerSinIva"]       = "L_Pi_TotalKickerSinIva",
            ["equivale"]                = "L_Pi_Equivale",
            ["colPartida"]              = "L_Pi_ColPartida",
            ["colUd"]                   = "L_Pi_ColUd",
            ["colCantidad"]             = "L_Pi_ColCantidad",
            ["colPu"]                   = "L_Pi_ColPu",
            ["colTotal"]                = "L_Pi_ColTotal",
            ["badgeProforma"]           = "L_Pi_BadgeProforma",
            ["badge3d"]                 = "L_Pi_Badge3d",
            ["sinPartidas"]             = "L_Pi_SinPartidas",
            ["notaRedondeo"]            = "L_Pi_NotaRedondeo",
            ["costoDirecto"]            = "L_Pi_CostoDirecto",
            ["material"]                = "L_Pi_Material",
            ["manoObra"]                = "L_Pi_ManoObra",
            ["equipos"]                 = "L_Pi_Equipos",
            ["subcontratos"]            = "L_Pi_Subcontratos",
            ["sinDesglose"]             = "L_Pi_SinDesglose",
            ["gg"]                      = "L_Pi_Gg",
            ["utilidades"]              = "L_Pi_Utilidades",
            ["baseImponible"]           = "L_Pi_BaseImponible",
            ["iva"]                     = "L_Pi_Iva",
            ["ivaSolo"]                 = "L_Pi_IvaSolo",
            ["ivaSinCategorias"]        = "L_Pi_IvaSinCategorias",
            ["ivaSufCostoDirecto"]      = "L_Pi_IvaSufCostoDirecto",
            ["ivaNoIncluido"]           = "L_Pi_IvaNoIncluido",
            ["ivaExento"]               = "L_Pi_IvaExento",
            ["totalPresupuesto"]        = "L_Pi_TotalPresupuesto",
            ["totalPresupuestoNeto"]    = "L_Pi_TotalPresupuestoNeto",
            ["composicion"]             = "L_Pi_Composicion",
            ["notas"]                   = "L_Pi_Notas",
            ["pie"]                     = "L_Pi_Pie",
            ["marcaBribenia"]           = "L_Pi_MarcaBribenia",
            ["expandir"]                = "L_Pi_Expandir",
            ["colapsar"]                = "L_Pi_Colapsar",
            ["imprimir"]                = "L_Pi_Imprimir",
            ["visorKicker"]             = "L_Pi_VisorKicker",
            ["vistaGeneral"]            = "L_Pi_VistaGeneral",
            ["visorDosDedos"]           = "L_Pi_VisorDosDedos",
            ["visorSinSeleccion"]       = "L_Pi_VisorSinSeleccion",
            ["visorCapitulo"]           = "L_Pi_VisorCapitulo",
            ["visorPartida"]            = "L_Pi_VisorPartida",
            ["visorPartidaCant"]        = "L_Pi_VisorPartidaCant",
            ["visorSinGeo"]             = "L_Pi_VisorSinGeo",
            ["visorCapSinGeo"]          = "L_Pi_VisorCapSinGeo",
            ["visorSinWebgl"]           = "L_Pi_VisorSinWebgl",
            ["visorNoCargo"]            = "L_Pi_VisorNoCargo",
            ["visorElemento"]           = "L_Pi_VisorElemento",
            ["visorElementos"]          = "L_Pi_VisorElementos",
            ["visorPlanta"]             = "L_Pi_VisorPlanta",
            ["visorContexto"]           = "L_Pi_VisorContexto",
            ["visorArrancar"]           = "L_Pi_VisorArrancar",
            ["visorArranqueNota"]       = "L_Pi_VisorArranqueNota",
            ["visorTarjetaNota"]        = "L_Pi_VisorTarjetaNota",
            ["visorCerrar"]             = "L_Pi_VisorCerrar",
            ["visorVerSeleccion"]       = "L_Pi_VisorVerSeleccion",
            ["matKicker"]               = "L_Pi_MatKicker",
            ["matTitulo"]               = "L_Pi_MatTitulo",
            ["matBajada"]               = "L_Pi_MatBajada",
            ["matImporte"]              = "L_Pi_MatImporte",
            ["matTotal"]                = "L_Pi_MatTotal",
            ["matSinFoto"]              = "L_Pi_MatSinFoto",
            ["matVolver"]               = "L_Pi_MatVolver",
            ["matNota"]                 = "L_Pi_MatNota",
            ["matCambiado"]             = "L_Pi_MatCambiado",
            ["cfgBadge"]                = "L_Pi_CfgBadge",
            ["cfgElegi"]                = "L_Pi_CfgElegi",
            ["cfgOriginal"]             = "L_Pi_CfgOriginal",
            ["cfgColPerdidas"]          = "L_Pi_CfgColPerdidas",
            ["cfgDiferencia"]           = "L_Pi_CfgDiferencia",
            ["cfgTotalConSeleccion"]    = "L_Pi_CfgTotalConSeleccion",
            ["cfgTotalOriginal"]        = "L_Pi_CfgTotalOriginal",
            ["cfgCopiar"]               = "L_Pi_CfgCopiar",
            ["cfgCopiado"]              = "L_Pi_CfgCopiado",
            ["cfgNoSePudoCopiar"]       = "L_Pi_CfgNoSePudoCopiar",
            ["cfgParaCopiarAMano"]      = "L_Pi_CfgParaCopiarAMano",
            ["cfgResumenTitulo"]        = "L_Pi_CfgResumenTitulo",
            ["cfgTotalConCambios"]      = "L_Pi_CfgTotalConCambios",
            ["cfgLoNoListado"]          = "L_Pi_CfgLoNoListado",
            ["cfgTodoComoPresupuestado"] = "L_Pi_CfgTodoComoPresupuestado",
            ["cfgRestaurado"]           = "L_Pi_CfgRestaurado",
            ["cfgEmpezarDeNuevo"]       = "L_Pi_CfgEmpezarDeNuevo",
            ["cfgPresupuestoOriginal"]  = "L_Pi_CfgPresupuestoOriginal",
            ["cfgIncluido"]             = "L_Pi_CfgIncluido",
        };

    /// <summary>Mapa de idiomas: por cada idioma, la clave de la plantilla -> el texto del
    /// catálogo en ese idioma.</summary>
    public static Dictionary<string, Dictionary<string, string>> Build() => new()
    {
        ["es"] = Claves.ToDictionary(kv => kv.Key, kv => L10n.GetIn(kv.Value, "es")),
        ["en"] = Claves.ToDictionary(kv => kv.Key, kv => L10n.GetIn(kv.Value, "en")),
    };

    /// <summary>Claves T('...') realmente usadas en la plantilla HTML actual.</summary>
    public static IReadOnlyList<string> ClavesUsadasEnPlantilla(string plantilla)
        => ClavesUsadasEn(plantilla);

    /// <summary>Las claves T('...') usadas en el conjunto de fuentes dado, sin repetir.</summary>
    public static IReadOnlyList<string> ClavesUsadasEn(params string[] fuentes)
        => (fuentes ?? Array.Empty<string>())
            .SelectMany(f => Regex.Matches(f ?? "", @"T\(\s*'([A-Za-z0-9_]+)'\s*\)")
                .Select(m => m.Groups[1].Value))
            .Distinct()
            .ToList();
}
