using Bribenia.Services;

namespace Bribenia.Models;

/// <summary>
/// Transición exacta del calendario de trabajo desde un punto de verificación
/// hasta el propuesto que luego acepta Revit. Guarda la fila completa para que
/// la pila LIFO del historial pueda reconstruir original y propuesta sin volver
/// a consultar la conexión.
/// </summary>
public sealed record AiCalendarChange(WorkCalendarSnapshot Original, WorkCalendarSnapshot Target);
