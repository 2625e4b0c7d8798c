namespace Bribenia.Helpers;

/// <summary>
/// Says why a live token could not be resolved; None is the only value that means success.
/// </summary>
public enum LiveTokenFailure
{
    None,
    /// <summary>No hay ninguna fuente de datos en vivo para el documento.</summary>
    MissingSource,
    /// <summary>Hay fuente, pero no tiene un conjunto de llaves intercambiable.</summary>
    MissingRowKey,
    /// <summary>Hay una fuente con llave, pero ninguna fila única para resolver.</summary>
    AmbiguousRow,
    /// <summary>El lenguaje de placeholders aún no admite este carácter de la fila.</summary>
    UnsupportedCharacters,
    InvalidValue
}
