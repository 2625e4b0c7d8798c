using System.Collections.Generic;
using Autodesk.Revit.DB;

namespace Bribenia.Helpers
{
    public partial class TechnicalSheetEventHandler
    {
        /// <summary>
        /// Oculta en la vista 3D temporal las categorías de anotación (niveles, rejillas, cotas,
        /// etiquetas...): la isométrica muestra solo modelo. Una categoría que no se deja ocultar
        /// se queda como está.
        /// </summary>
        private static void HideClutter(Document doc, View3D view)
        {
            var categorias = new Dictionary<long, Category>();
            foreach (var element in new FilteredElementCollector(doc, view.Id))
            {
                try
                {
                    if (element.Category is { CategoryType: CategoryType.Annotation } c) categorias[c.Id.Value] = c;
                }
                catch { }
            }
            foreach (var c in categorias.Values)
            {
                try { if (view.CanCategoryBeHidden(c.Id)) view.SetCategoryHidden(c.Id, true); }
                catch { }
            }
        }
    }
}
