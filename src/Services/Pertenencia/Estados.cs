using System;

namespace Bribenia.Services.Pertenencia;

// Fila localizada por identidad de cuerpo: el GUID de la lectura y
// el índice dentro de ella. Internas, jamás persistidas.
public sealed record FilaLocalizada
{
    public Guid LecturaId { get; }
    public int Indice { get; }

    internal FilaLocalizada(Guid lecturaId, int indice)
    {
        LecturaId = lecturaId;
        Indice = indice;
    }
}

/// <summary>
/// Guid.Empty or a negative generation makes the state invalid.
/// </summary>
public readonly record struct EstadoDelDocumento(Guid Instancia, long Generacion)
{
    internal bool Valido => Instancia != Guid.Empty && Generacion >= 0;
}

// Respuesta publicada por el lector (reemplaza un out); ElementId/Nombre
// solo válidos con Estado.Respondida.
public sealed record ConsultaDeElemento(
    EstadoDeConsulta Estado, long ElementId = 0, string Nombre = "");
