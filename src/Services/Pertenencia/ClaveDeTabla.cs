using System;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Identificador completo de una tabla de planificación para correlacionar
/// pertenencia por vista, nunca solo por GUID. El par conserva la procedencia
/// del modelo emisor y el Element.UniqueId de Revit reportado
/// por la exportación; ninguno de los dos valores es reescrito aquí.
/// </summary>
public sealed record ClaveDeTabla
{
    /// <summary>
    /// Both parts are fixed at construction and only reachable through Crear, so every instance
    /// holds non-blank text with well-formed surrogate pairs.
    /// </summary>
    private readonly string _modelKey;
    private readonly string _scheduleUniqueId;

    private ClaveDeTabla(string modelKey, string scheduleUniqueId)
    {
        _modelKey = modelKey;
        _scheduleUniqueId = scheduleUniqueId;
    }

    /// <summary>
    /// Devuelve null ante una parte ausente o con escalares UTF-16 huérfanos.
    /// </summary>
    public static ClaveDeTabla? Crear(string modelKey, string scheduleUniqueId)
    {
        // Whitespace-only parts are rejected too, so a key never compares equal on blank text from
        // two different schedules.
        if (string.IsNullOrWhiteSpace(modelKey)
            || string.IsNullOrWhiteSpace(scheduleUniqueId)
            || !TextoDeIdentidad.EsUtf16Valido(modelKey)
            || !TextoDeIdentidad.EsUtf16Valido(scheduleUniqueId))
        {
            return null;
        }

        return new ClaveDeTabla(modelKey, scheduleUniqueId);
    }

    /// <summary>Procedencia del modelo emisor; auxiliar, no reemplaza el par.</summary>
    public string ModelKey => _modelKey;

    /// <summary>Element.UniqueId emitido por Revit.</summary>
    public string ScheduleUniqueId => _scheduleUniqueId;

    /// <summary>Igualdad ordinal de ambas partes del par.</summary>
    public bool Equals(ClaveDeTabla? other)
        => other is not null
           && string.Equals(ModelKey, other.ModelKey, StringComparison.Ordinal)
           && string.Equals(ScheduleUniqueId, other.ScheduleUniqueId, StringComparison.Ordinal);

    /// <summary>
    /// Hashes each part with the ordinal comparer to match Equals; culture or case-insensitive
    /// hashing would split equal keys across buckets.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine(
            StringComparer.Ordinal.GetHashCode(ModelKey),
            StringComparer.Ordinal.GetHashCode(ScheduleUniqueId));
}
