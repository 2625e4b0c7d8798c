/*
 * Keeps a session and a read-only copy of document states keyed by model key, and a lookup returns
 * a state only when it passes Valido.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Bribenia.Models;

namespace Bribenia.Services.Pertenencia;

public sealed class ContextoVigente
{
    private readonly IReadOnlyDictionary<string, EstadoDelDocumento> _documentos;

    internal SesionDeComprobacion Sesion { get; }

    internal ContextoVigente(SesionDeComprobacion sesion, IReadOnlyDictionary<string, EstadoDelDocumento> documentos)
    {
        Sesion = sesion;
        // The copy keeps later changes to the caller's dictionary out, and it matches keys
        // ordinally and case-sensitively.
        _documentos = new ReadOnlyDictionary<string, EstadoDelDocumento>(
            documentos.ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal));
    }

    /// <summary>
    /// Returns null both for an unknown key and for a state with an empty Instancia or a negative
    /// Generacion.
    /// </summary>
    public EstadoDelDocumento? Documento(string modelKey)
        => _documentos.TryGetValue(modelKey, out var e) && e.Valido ? e : null;
}
