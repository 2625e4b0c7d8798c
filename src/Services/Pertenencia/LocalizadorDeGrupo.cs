using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>Resuelve localizaciones cotejadas dentro de cada grupo patrocinado.</summary>
public static partial class LocalizadorDeGrupo
{
    /// <summary>Decide la pertenencia de una captura según el contexto del vínculo y el sello leído.</summary>
    public static DecisionDeLocalizacion Decidir(
        ContextoDelVinculo c,
        LecturaDeSello s,
        CreacionDeVista captura)
    {
        // An unmatched classification abstains as not comparable, so a new classification kind
        // never yields a location by default.
        return ClasificadorDeVinculo.Clasificar(c, s, captura) switch
        {
            ClasificacionDelVinculo.Agrupado a => Localizar(a.Sello, captura),
            ClasificacionDelVinculo.NoAgrupado b => new DecisionDeLocalizacion.Heredado(b.Delegacion, b.Celda),
            ClasificacionDelVinculo.Desconocido d => new DecisionDeLocalizacion.Abstenerse(d.Motivo),
            _ => new DecisionDeLocalizacion.Abstenerse(MotivoDeAbstencion.SelloNoCotejable),
        };
    }

    /// <summary>
    /// Lets other parts of this partial class abstain without building the nested record by hand.
    /// </summary>
    internal static DecisionDeLocalizacion Abstenerse(MotivoDeAbstencion m)
        => new DecisionDeLocalizacion.Abstenerse(m);
}
