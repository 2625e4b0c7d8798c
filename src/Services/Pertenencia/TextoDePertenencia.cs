namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Texto de UI centralizado por clave para que se pueda traducir sin recorrer
/// la vista. El arquitecto ve el hecho económico y la confianza de lectura; no
/// ve el camino de datos ni los mecanismos de verificación internos.
/// </summary>
public static class TextoDePertenencia
{
    /// <summary>Devuelve la clave; la capa de UI la resuelve contra sus recursos.</summary>
    public static string Clave(MotivoDeAbstencion motivo) => motivo switch
    {
        MotivoDeAbstencion.SinVinculo => "L_Pert_Abst_SinVinculo",
        MotivoDeAbstencion.SinIdentidadDeGrupo => "L_Pert_Abst_SinIdentidadDeGrupo",
        MotivoDeAbstencion.NaturalezaNoRegistrada => "L_Pert_Abst_NaturalezaNoRegistrada",
        MotivoDeAbstencion.TablaYaNoItemizada => "L_Pert_Abst_TablaYaNoItemizada",
        MotivoDeAbstencion.SelloNoCotejable => "L_Pert_Abst_SelloNoCotejable",
        MotivoDeAbstencion.SelloDeOtroVinculo => "L_Pert_Abst_SelloDeOtroVinculo",
        MotivoDeAbstencion.SinCaptura => "L_Pert_Abst_SinCaptura",
        MotivoDeAbstencion.CapturaIncoherente => "L_Pert_Abst_CapturaIncoherente",
        MotivoDeAbstencion.CapturaDeOtraTabla => "L_Pert_Abst_CapturaDeOtraTabla",
        MotivoDeAbstencion.TablaAhoraItemizada => "L_Pert_Abst_TablaAhoraItemizada",
        MotivoDeAbstencion.AgrupacionCambio => "L_Pert_Abst_AgrupacionCambio",
        MotivoDeAbstencion.ConfiguracionDeGrupoNoVerificada =>
            "L_Pert_Abst_ConfiguracionDeGrupoNoVerificada",
        MotivoDeAbstencion.AgrupadorConValorCalculado =>
            "L_Pert_Abst_AgrupadorConValorCalculado",
        MotivoDeAbstencion.AgrupadorOculto => "L_Pert_Abst_AgrupadorOculto",
        MotivoDeAbstencion.VistaIncompleta => "L_Pert_Abst_VistaIncompleta",
        MotivoDeAbstencion.GrupoNoEncontrado => "L_Pert_Abst_GrupoNoEncontrado",
        MotivoDeAbstencion.ClaveRepetida => "L_Pert_Abst_ClaveRepetida",
        MotivoDeAbstencion.CantidadIlegible => "L_Pert_Abst_CantidadIlegible",
        MotivoDeAbstencion.MultiAporteSinTerminoBase =>
            "L_Pert_Abst_MultiAporteSinTerminoBase",
        _ => ""
    };
}
