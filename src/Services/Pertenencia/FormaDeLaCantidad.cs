using Bribenia.Services;

namespace Bribenia.Services.Pertenencia;

/// <summary>
/// Three forms numbered from 1, so the default value 0 names none.
/// </summary>
public enum FormaDeLaCantidad
{
    SinFormula = 1,
    DeltaSobreLaBase,
    Absoluta
}
