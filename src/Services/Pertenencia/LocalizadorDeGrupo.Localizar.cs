using System;
using System.Linq;

namespace Bribenia.Services.Pertenencia;

public static partial class LocalizadorDeGrupo
{
    /// <summary>
    /// La única fila de la vista cuyos agrupadores valen lo que guardó el sello. Si la captura no es de
    /// esta tabla, si la agrupación ya no es la sellada o si no hay exactamente una fila, se abstiene
    /// con el motivo.
    /// </summary>
    public static DecisionDeLocalizacion Localizar(SelloDeEnlace sello, CreacionDeVista captura)
    {
        var motivo = ClasificadorDeVinculo.MotivoDeCaptura(captura, sello.Tabla, out var vista);
        if (motivo is not null) return Abstenerse(motivo.Value);
        var definicion = vista!.Definicion;
        // A grouped seal was taken on a table without itemization; itemized, its rows are no longer
        // groups.
        if (definicion.Itemizada) return Abstenerse(MotivoDeAbstencion.TablaAhoraItemizada);
        // Without the non-standard field set, a computed grouper cannot be ruled out.
        if (definicion.CamposNoEstandar is null)
            return Abstenerse(MotivoDeAbstencion.ConfiguracionDeGrupoNoVerificada);
        var campos = sello.Agrupadores.Select(a => a.FieldId).ToArray();
        // The grouping fields must be the sealed ones; their order only sorts the rows.
        if (!campos.ToHashSet().SetEquals(definicion.Agrupadores))
            return Abstenerse(MotivoDeAbstencion.AgrupacionCambio);
        if (campos.Any(definicion.CamposNoEstandar.Contains))
            return Abstenerse(MotivoDeAbstencion.AgrupadorConValorCalculado);
        if (!campos.All(definicion.CamposVisibles.Contains))
            return Abstenerse(MotivoDeAbstencion.AgrupadorOculto);

        int encontrada = -1;
        for (int fila = 0; fila < vista.Filas; fila++)
        {
            bool coincide = true;
            foreach (var agrupador in sello.Agrupadores)
            {
                // Cells are trimmed and compared ordinally, as ValorDeAgrupador stores them.
                var celda = vista.Celda(fila, agrupador.FieldId);
                if (celda is null) return Abstenerse(MotivoDeAbstencion.VistaIncompleta);
                if (!string.Equals(celda.Trim(), agrupador.Valor, StringComparison.Ordinal))
                {
                    coincide = false;
                    break;
                }
            }
            if (!coincide) continue;
            // A second row with the same key cannot be told apart: no guessing by position.
            if (encontrada >= 0) return Abstenerse(MotivoDeAbstencion.ClaveRepetida);
            encontrada = fila;
        }
        return encontrada < 0
            ? Abstenerse(MotivoDeAbstencion.GrupoNoEncontrado)
            : new DecisionDeLocalizacion.PorIdentidad(new FilaLocalizada(vista.LecturaId, encontrada));
    }
}
