namespace Bribenia.Services.Pertenencia;

/// <summary>Un miembro vivo del grupo.</summary>
public sealed record MiembroActual(string UniqueId, long ElementId, double Peso, string Nombre);
