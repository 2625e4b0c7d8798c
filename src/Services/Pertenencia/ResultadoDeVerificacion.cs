using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bribenia.Helpers;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Recibo del origen VIVO: los miembros leídos bajo el cerrojo y la cantidad derivada de ellos y de la
/// fórmula guardada en el origen. Las mutaciones eligen su camino con la tabla clasificada (si el origen trae
/// un grupo con recibo lo confirman con ella); el recibo es lo que queda fuerte bajo el cerrojo, para la
/// verificación final del preview o los contratos sin tabla (a objetivos que quedaron vacío declaran sin
/// medición, no «cero miembros»).
/// El recibo es inmutable: el constructor copia la colección recibida (o hace un array vacío).
/// </summary>
public sealed class ResultadoDeVerificacion
{
    /// <summary>Sesión desde la que se leyó (pertenencia de recinto en tiempo de commit).</summary>
    internal SesionDeComprobacion Sesion { get; }

    internal BudgetItem Partida { get; }
    internal CapturaDeTabla Captura { get; }

    /// <summary>Huella del enlace leído (antes del cerrojo), para el resellado solo ante coincidencia.</summary>
    internal string HuellaEntrada { get; }

    /// <summary>Verdad positiva: sin motivo de fallo y con tabla capturada.</summary>
    public bool Exito => !Motivo.HasValue && Captura != null;
    public MotivoDePertenencia? Motivo { get; }
    public IReadOnlyList<MiembroActual> Miembros { get; }
    public double CantidadViva { get; }

    internal ResultadoDeVerificacion(SesionDeComprobacion sesion, BudgetItem partida, CapturaDeTabla captura, string huella,
        MotivoDePertenencia? motivo, IEnumerable<MiembroActual> miembros = null, double cantidad = 0.0)
    {
        Sesion = sesion;
        Partida = partida;
        Captura = captura;
        HuellaEntrada = huella;
        Motivo = motivo;
        // Copying into a fresh array keeps the receipt immutable even if the caller later mutates
        // its collection; a null member list becomes an empty one, never null.
        Miembros = Array.AsReadOnly(miembros?.ToArray() ?? Array.Empty<MiembroActual>());
        CantidadViva = cantidad;
    }
}

/// <summary>Comprobación que el executor debe revalidar sobre el modelo abierto: tabla y miembros medidos.</summary>
internal sealed class Comprobacion
{
    internal readonly CapturaDeTabla Captura;
    internal readonly string Huella;
    internal readonly string MedidoSobre;
    internal readonly IReadOnlyList<MiembroActual> Miembros;
    internal readonly double Cantidad;

    internal Comprobacion(ResultadoDeVerificacion r)
    {
        Captura = r.Captura;
        // The link fingerprint is recomputed from the current item rather than copied from
        // HuellaEntrada, so the executor compares against the link as it stands now.
        Huella = HuellasDePertenencia.Vinculo(r.Partida);
        Miembros = r.Miembros;
        Cantidad = r.CantidadViva;
        // Captura is dereferenced here without a check, so this constructor assumes a successful
        // result with a captured table.
        MedidoSobre = HuellasDePertenencia.Miembros(Captura.Tabla.ModelKey, Miembros);
    }
}

/// <summary>
/// Fundamento criptográfico de las huellas. El hash es SHA-256 sobre la serialización JSON de los campos, y la
/// forma de los campos es contractual.
/// </summary>
internal static class HuellasDePertenencia
{
    internal static string Hash(params IEnumerable<string> valores) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(valores))));

    /// <summary>
    /// The round-trip format keeps every significant digit and the invariant culture fixes the
    /// decimal point, so equal doubles always produce the same text whatever the locale.
    /// </summary>
    internal static string Numero(double valor) => valor.ToString("R", System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>Huella del enlace: identidad, sello de origen y la cantidad con la que se entró.</summary>
    internal static string Vinculo(BudgetItem p) => Hash(
    [
        p.Id, p.SourceModelKey, p.SourceScheduleUniqueId, p.SourceScheduleIdValue.HasValue
            ? p.SourceScheduleIdValue.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        p.SourceColumnFieldId.HasValue
            ? p.SourceColumnFieldId.Value.ToString(System.Globalization.CultureInfo.InvariantCulture) : null,
        p.SourceLinkSeal, p.IdentityResolved.ToString(), p.QuantityFormula, Numero(p.LinkedBaseQuantity),
        JsonSerializer.Serialize(p.LinkedElementUniqueIds), JsonSerializer.Serialize(p.LinkedElementIds),
        JsonSerializer.Serialize(p.MergedScheduleIds),
        JsonSerializer.Serialize(p.LinkedElementBreakdown.Select(x =>
            new[] { x.UniqueId, x.ElementId.ToString(System.Globalization.CultureInfo.InvariantCulture), Numero(x.Quantity) }))
    ]);

    /// <summary>
    /// Pertenencia medida: modelo y miembros ordenados por UniqueId con su peso vivo. Si cambia el conjunto o
    /// el peso, la huella cambia aunque la huella del enlace coincida.
    /// </summary>
    internal static string Miembros(string modelo, IEnumerable<MiembroActual> miembros) => Hash(
        new[] { modelo }.Concat(miembros.OrderBy(x => x.UniqueId, StringComparer.Ordinal)
            .SelectMany(x => new[] { x.UniqueId, Numero(x.Peso) })));

    /// <summary>
    /// Progreso de elemento completo: el registro normalizado de la partida (modelo de procedencia, fracción
    /// medida de los miembros resueltos, y plan) más la serie del historial de progreso. Al cambiar el plan la
    /// huella debe cambiar aunque el resto no se haya movido.
    /// </summary>
    internal static string Historia(BudgetItem p) => Hash(
    [
        p.ElementProgressModelKey,
        p.ElementProgressMedidoSobre,
        JsonSerializer.Serialize(p.ElementProgress.OrderBy(x => x.Key)
            .Select(x => new[] { x.Key.ToString(System.Globalization.CultureInfo.InvariantCulture), Numero(x.Value) })),
        JsonSerializer.Serialize(p.ElementProgressHistory.Select(x => new[]
        {
            x.ModelKey,
            x.UniqueId,
            Numero(x.ProgressPercent)
        })),
        p.PlanningData == null ? "sin-plan" : Numero(p.PlanningData.ProgressPercent)
    ]);
}
