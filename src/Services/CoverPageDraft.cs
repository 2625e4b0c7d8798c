using System;
using System.Linq;

namespace Bribenia.Services;

/// <summary>
/// Borrador mutable de la portada de un proyecto: habilitación, textos que
/// sobrescriben empresa y contacto, colores, total visible e imagen. La imagen se
/// guarda como BYTES, no como ruta.
/// </summary>
public sealed class CoverPageDraft
{
    // array privado + copia siempre: la entrada y el getter copian por valor
    // (copia defensiva).
    private byte[]? _imageBytes;

    public bool CoverEnabled { get; set; }
    public string CoverCompanyOverride { get; set; } = "";
    public string CoverContactOverride { get; set; } = "";
    public bool CoverShowTotal { get; set; }
    public string CoverBandColorOverride { get; set; } = "";
    public string CoverAccentColorOverride { get; set; } = "";

    /// <summary>Copia de la imagen guardada, o null si no hay imagen.</summary>
    public byte[]? CopyImage()
        => _imageBytes == null ? null : _imageBytes.ToArray();

    /// <summary>Guarda (copia) los bytes de imagen; null limpia.</summary>
    public void SetImage(byte[]? image)
        => _imageBytes = image != null ? image.ToArray() : null;

    /// <summary>
    /// A stored zero-length array still counts as no image here, although ImageEquals treats it as
    /// different from null.
    /// </summary>
    public bool HasImage => _imageBytes is { Length: > 0 };

    /// <summary>¿Es la misma imagen? Compara por contenido, no por identidad de
    /// objeto.</summary>
    public bool ImageEquals(byte[]? image)
        => _imageBytes == null
            ? image == null
            : image != null && _imageBytes.SequenceEqual(image);

    /// <summary>
    /// Normaliza un color: vacío = sin override (exige
    /// <paramref name="allowEmpty"/>) o `#RRGGBB`. Rechaza alfa y otros formatos.
    /// </summary>
    public static bool TryNormalizeColor(string? input, bool allowEmpty, out string normalized)
    {
        normalized = (input ?? "").Trim();
        // An empty or whitespace-only input yields an empty normalized value, valid only when
        // allowEmpty is true.
        if (normalized.Length == 0) return allowEmpty;
        // Exactly seven characters: '#' plus six hex digits, so short forms like #RGB and alpha
        // forms like #RRGGBBAA are rejected.
        if (normalized.Length != 7 || normalized[0] != '#') return false;
        for (var i = 1; i < normalized.Length; i++)
        {
            if (!Uri.IsHexDigit(normalized[i])) return false;
        }
        // Uppercasing makes equal colours compare equal as strings, e.g. " #a1b2c3 " becomes
        // "#A1B2C3".
        normalized = normalized.ToUpperInvariant();
        return true;
    }
}
