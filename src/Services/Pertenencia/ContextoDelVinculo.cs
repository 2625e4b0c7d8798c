using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Lo que Lectura conoce de una partida, ya proyectada a tipos del dominio.
/// </summary>
public sealed record ContextoDelVinculo(
    ClaveDeTabla? Tabla,
    OrigenDelVinculo Origen,
    int? CampoDeCantidad,
    StableCellReference? CeldaEstablePrimaria,
    FormaDeLaCantidad Forma,
    bool EsMultiAporte)
{
    /// <summary>
    /// <c>true</c> sólo cuando la cantidad absoluta arranca por una celda estable de esta misma tabla y del mismo
    /// campo que la partida.
    /// </summary>
    public bool PrimerTerminoEsCeldaEstable => CeldaEstablePrimaria is not null;

    /// <summary>Proyecta la partida a su contexto de vínculo.</summary>
    public static ContextoDelVinculo DesdePartida(BudgetItem item)
    {
        // The key is built even when there is no link, so a null or empty table is possible and
        // later checks must handle it.
        var tabla = ClaveDeTabla.Crear(item.SourceModelKey, item.SourceScheduleUniqueId);

        OrigenDelVinculo origen;
        // No link only when both the numeric schedule id and the unique id are missing; either one
        // alone counts as linked.
        if (!item.SourceScheduleIdValue.HasValue && string.IsNullOrWhiteSpace(item.SourceScheduleUniqueId))
            origen = OrigenDelVinculo.SinVinculo;
        else if (item.SourceColumnFieldId.HasValue)
            origen = OrigenDelVinculo.EnlaceMcp;
        else if (item.IdentityResolved)
            origen = OrigenDelVinculo.SelladoSinMcp;
        else
            origen = OrigenDelVinculo.MotorDeTexto;

        // A null formula is treated as empty text, so the shape test and trimming below never see
        // null.
        var formula = item.QuantityFormula ?? "";
        var forma = string.IsNullOrWhiteSpace(formula)
            ? FormaDeLaCantidad.SinFormula
            : item.IsAbsoluteFormula ? FormaDeLaCantidad.Absoluta : FormaDeLaCantidad.DeltaSobreLaBase;

        StableCellReference? celda = null;
        if (forma == FormaDeLaCantidad.Absoluta)
        {
            var texto = formula.TrimStart();
            // The match is searched from index 1 and must start exactly there, so the reference
            // has to follow the first character right away; a reference appearing later is
            // ignored.
            var coincidencia = TableRefHelper.RefPattern.Match(texto, 1);
            // The decoded cell is kept only if it names this same table and quantity field, which
            // is what PrimerTerminoEsCeldaEstable promises.
            if (coincidencia.Success && coincidencia.Index == 1
                && StableCellToken.TryDecode(
                    coincidencia.Groups[1].Value,
                    coincidencia.Groups[2].Value,
                    coincidencia.Groups[3].Success ? coincidencia.Groups[3].Value : null,
                    out var referencia)
                && ClasificadorDeVinculo.EsCeldaDe(referencia, tabla, item.SourceColumnFieldId))
            {
                celda = referencia;
            }
        }

        // A missing merge list counts as zero merged schedules.
        var esMultiAporte = IdentityEscalationPolicy.EsMultiAporte(item.QuantityFormula, item.MergedScheduleIds?.Count ?? 0);
        return new ContextoDelVinculo(tabla, origen, item.SourceColumnFieldId, celda, forma, esMultiAporte);
    }
}
