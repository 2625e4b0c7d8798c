namespace Bribenia.Models;

/// <summary>
/// Un recurso ya usado en el presupuesto, ofrecido para reutilizar: nombre, unidad y clase del
/// primero visto con su clave, precio unitario promedio y cuántas veces aparece.
/// </summary>
public sealed class ResourceSearchHit
{
    public string Name { get; set; } = "";
    public string Unit { get; set; } = "";
    public ResourceType ResourceType { get; set; }
    public double UnitPrice { get; set; }
    public int UsageCount { get; set; }

    /// <summary>Clase abreviada para la columna estrecha de la lista.</summary>
    public string TypeDisplay => ResourceType switch
    {
        ResourceType.Material => "MAT",
        ResourceType.Labor => "MO",
        ResourceType.Equipment => "EQ",
        _ => "SUB",
    };
}
