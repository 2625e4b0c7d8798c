using Bribenia.Models;

namespace Bribenia.Services
{
    /// <summary>
    /// Fuente única del recurso vacío de las tablas de Insumos.
    /// </summary>
    public static class ResourceRowFactory
    {
        /// <summary>Recurso listo para que el usuario escriba su nombre y unidad.</summary>
        public static BudgetResource CreateEmpty() => new BudgetResource
        {
            Name = "", Unit = "und", ResourceType = ResourceType.Material, Quantity = 1, UnitPrice = 0
        };
    }
}
