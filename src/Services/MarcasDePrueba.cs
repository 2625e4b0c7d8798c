using System;

namespace Bribenia.Services;

/// <summary>Registro de marcas de prueba y el archivo oculto asociado.</summary>
internal sealed class MarcasDePrueba
{
    internal MarcasDePrueba(IMarcaDePruebaEnRegistro registro, string archivoOculto)
    {
        // The registry is required. The hidden file path is stored without any check.
        Registro = registro ?? throw new ArgumentNullException(nameof(registro));
        ArchivoOculto = archivoOculto;
    }

    internal IMarcaDePruebaEnRegistro Registro { get; }

    internal string ArchivoOculto { get; }
}
