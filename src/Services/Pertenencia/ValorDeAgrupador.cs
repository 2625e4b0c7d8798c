using System;

namespace Bribenia.Services.Pertenencia;

/// <summary>Valor concreto de un campo sustantivo usado como agrupador.</summary>
public sealed record ValorDeAgrupador
{
    public int FieldId { get; }

    public string Valor { get; }

    private ValorDeAgrupador(int fieldId, string valor) => (FieldId, Valor) = (fieldId, valor);

    /// <summary>Crea el valor conservando localmente su mayúsculas, espacios internos y cero.</summary>
    public static ValorDeAgrupador? Crear(int fieldId, string? valor)
    {
        // Negative field ids and null values produce no grouping value instead of throwing.
        if (fieldId < 0 || valor is null) return null;
        // Only outer whitespace is trimmed; case and inner spaces are kept, so " Nivel 1 " and
        // "nivel 1" stay distinct.
        string nominal = valor.Trim();
        return TextoDeIdentidad.EsUtf16Valido(nominal) ? new(fieldId, nominal) : null;
    }

    /// <summary>
    /// Equality is ordinal on the trimmed text, matching the hash below so the value can serve as a
    /// dictionary key.
    /// </summary>
    public bool Equals(ValorDeAgrupador? other)
        => other is not null && FieldId == other.FieldId && string.Equals(Valor, other.Valor, StringComparison.Ordinal);

    public override int GetHashCode()
        => HashCode.Combine(FieldId, StringComparer.Ordinal.GetHashCode(Valor));
}
