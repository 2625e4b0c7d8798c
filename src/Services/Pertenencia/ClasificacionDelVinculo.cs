using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Veredicto de Lectura + Identidad: <see cref="Agrupado"/>/<see cref="NoAgrupado"/>/<see cref="Desconocido"/>.
/// La pregunta no es "qué guardo de esto" sino "hay alcance, o no lo hay".
/// </summary>
public abstract record ClasificacionDelVinculo
{
    /// <summary>
    /// The private constructor means only the three nested records can derive, so a switch over
    /// them covers every case.
    /// </summary>
    private ClasificacionDelVinculo() { }

    public sealed record Agrupado(SelloDeEnlace Sello) : ClasificacionDelVinculo;

    public sealed record NoAgrupado(Delegacion Delegacion, StableCellReference? Celda) : ClasificacionDelVinculo;

    public sealed record Desconocido(MotivoDeAbstencion Motivo) : ClasificacionDelVinculo;
}

/// <summary>
/// Clasifica el vínculo de una partida a partir de su contexto y de la lectura de su sello.
/// </summary>
public static class ClasificadorDeVinculo
{
    /// <summary>
    /// <c>true</c> cuando hay un sello vigente de esta misma tabla y su naturaleza es una fila (agrupada o individual).
    /// </summary>
    public static bool NecesitaCaptura(ContextoDelVinculo c, LecturaDeSello s) =>
        s is LecturaDeSello.Vigente v
        && c.Tabla is not null && v.Sello.Tabla.Equals(c.Tabla)
        && v.Sello.Naturaleza is NaturalezaDelVinculo.FilaAgrupada or NaturalezaDelVinculo.FilaIndividual;

    /// <summary>
    /// Un sello de otra tabla se abstiene antes de mirar su naturaleza. Para una fila individual la captura se mira
    /// <b>antes</b> de concluir: sin captura, o con una captura incoherente, aborta con el motivo exacto; con una
    /// captura coherente en esta misma tabla, y sin otro bloqueo, sale la delegación fina.
    /// </summary>
    public static ClasificacionDelVinculo Clasificar(ContextoDelVinculo c, LecturaDeSello s, CreacionDeVista? captura)
    {
        // Every abstention goes through this helper so each exit carries an explicit reason.
        ClasificacionDelVinculo Desc(MotivoDeAbstencion m) => new ClasificacionDelVinculo.Desconocido(m);

        switch (s)
        {
            case LecturaDeSello.NoCotejable:
                return Desc(MotivoDeAbstencion.SelloNoCotejable);
            case LecturaDeSello.Vigente v:
            {
                var sello = v.Sello;
                // A seal from another table is rejected before its nature is read, so a foreign
                // row seal never becomes Agrupado.
                if (c.Tabla is null || !sello.Tabla.Equals(c.Tabla))
                    return Desc(MotivoDeAbstencion.SelloDeOtroVinculo);
                switch (sello.Naturaleza)
                {
                    case NaturalezaDelVinculo.PieDeGrupo:
                        return new ClasificacionDelVinculo.NoAgrupado(Delegacion.PieDeGrupoSellado, null);
                    case NaturalezaDelVinculo.TablaEntera:
                        return new ClasificacionDelVinculo.NoAgrupado(Delegacion.TablaEnteraSellada, null);
                    case NaturalezaDelVinculo.FilaAgrupada:
                        return new ClasificacionDelVinculo.Agrupado(sello);
                    case NaturalezaDelVinculo.FilaIndividual:
                        // An individual row needs a coherent capture on this exact table before it
                        // may delegate; otherwise the exact reason is returned.
                        var motivoCaptura = MotivoDeCaptura(captura, sello.Tabla, out var vista);
                        if (motivoCaptura is not null) return Desc(motivoCaptura.Value);
                        // The capture check only sets vista when it returns null, so the
                        // null-forgiving access is reached only with a view.
                        if (!vista!.Definicion.Itemizada) return Desc(MotivoDeAbstencion.TablaYaNoItemizada);
                        return new ClasificacionDelVinculo.NoAgrupado(Delegacion.FilaIndividualSellada, null);
                }
                // An unlisted nature falls back to the not-comparable reason instead of guessing.
                return Desc(MotivoDeAbstencion.SelloNoCotejable);
            }
            case LecturaDeSello.Ausente:
                // With no seal, a stable cell of this table and field still delegates at cell
                // level, ahead of any origin-based abstention.
                if (EsCeldaDe(c.CeldaEstablePrimaria, c.Tabla, c.CampoDeCantidad))
                    return new ClasificacionDelVinculo.NoAgrupado(Delegacion.CeldaEstablePrimaria, c.CeldaEstablePrimaria);
                switch (c.Origen)
                {
                    // An MCP link without a seal has no group identity to rely on.
                    case OrigenDelVinculo.EnlaceMcp:
                        return Desc(MotivoDeAbstencion.SinIdentidadDeGrupo);
                    case OrigenDelVinculo.SelladoSinMcp:
                        return Desc(MotivoDeAbstencion.NaturalezaNoRegistrada);
                    case OrigenDelVinculo.MotorDeTexto:
                        return Desc(MotivoDeAbstencion.NaturalezaNoRegistrada);
                    case OrigenDelVinculo.SinVinculo:
                    // Unknown origins are treated as no link.
                    default:
                        return Desc(MotivoDeAbstencion.SinVinculo);
                }
            default:
                // Any other seal reading abstains as not comparable.
                return Desc(MotivoDeAbstencion.SelloNoCotejable);
        }
    }

    /// <summary>La celda estable <b>es</b> la tabla, con el mismo FieldId que la cantidad decía.</summary>
    internal static bool EsCeldaDe(StableCellReference? r, ClaveDeTabla? tabla, int? campo) =>
        r is not null && tabla is not null && campo.HasValue
        && StableCellToken.IsValid(r)
        && string.Equals(r.ModelKey, tabla.ModelKey, StringComparison.Ordinal)
        && string.Equals(r.ScheduleUniqueId, tabla.ScheduleUniqueId, StringComparison.Ordinal)
        && r.FieldId == campo.Value;

    /// <summary>
    /// <c>null</c> cuando la captura da derecho a escribir «un chip por vista» sobre esta tabla exacta; el
    /// <i>por qué exacto</i> cuando no, para que la propuesta lo explique en vez de abortar mudo.
    /// </summary>
    internal static MotivoDeAbstencion? MotivoDeCaptura(CreacionDeVista? captura, ClaveDeTabla tabla, out VistaDeTabla? vista)
    {
        vista = null;
        switch (captura)
        {
            case null:
                return MotivoDeAbstencion.SinCaptura;
            case CreacionDeVista.Creada { Vista: var v }:
                // A view created for another table gives a distinct reason from a missing or
                // incoherent capture.
                if (v.Tabla.Equals(tabla)) { vista = v; return null; }
                return MotivoDeAbstencion.CapturaDeOtraTabla;
            default:
                return MotivoDeAbstencion.CapturaIncoherente;
        }
    }
}
