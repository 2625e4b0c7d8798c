namespace Bribenia.Models;

/// <summary>Datos de los estados de pago del presupuesto; uno nuevo empieza vacío.</summary>
public sealed class EdpMeta
{
}
