using Autodesk.Revit.DB;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Las tablas de planificación de un documento y los elementos que listan.</summary>
public sealed class ScheduleService
{
    /// <summary>La tabla por UniqueId y, sin él, por su id.</summary>
    public ViewSchedule? Find(Document doc, string? uniqueId, long? idValue)
    {
        if (!string.IsNullOrEmpty(uniqueId))
            return doc.GetElement(uniqueId) as ViewSchedule;
        return idValue is long id ? doc.GetElement(new ElementId(id)) as ViewSchedule : null;
    }

    /// <summary>Los elementos (no tipos) que la tabla recoge.</summary>
    public List<ElementId> ElementIds(Document doc, ViewSchedule schedule)
        => new FilteredElementCollector(doc, schedule.Id).WhereElementIsNotElementType().ToElementIds().ToList();
}

/// <summary>Los elementos del modelo de una partida y de dónde salieron.</summary>
public sealed record ItemElements(IReadOnlyList<ElementId> Ids, string Source);

/// <summary>
/// Resuelve los elementos de una partida en un documento: por UniqueId si los guarda, si no por
/// ElementId, y sin ninguno, los de su tabla de origen. Solo cuentan los que existen.
/// </summary>
public sealed class ItemElementResolver
{
    private readonly ScheduleService _schedules;

    public ItemElementResolver(ScheduleService schedules) => _schedules = schedules;

    /// <summary>La clave del modelo dueño del presupuesto, si el llamador la conoce.</summary>
    public Func<string>? DuenioModelKey { get; init; }

    public ItemElements ResolveForItem(Document doc, BudgetItem item)
    {
        if (item.LinkedElementUniqueIds is { Count: > 0 } uids)
            return new(uids.Select(u => doc.GetElement(u)?.Id).OfType<ElementId>().Distinct().ToList(), "UniqueId");
        if (item.LinkedElementIds is { Count: > 0 } ids)
            return new(ids.Distinct().Select(i => new ElementId(i)).Where(i => doc.GetElement(i) is not null).ToList(), "ElementId");
        var schedule = _schedules.Find(doc, item.SourceScheduleUniqueId, item.SourceScheduleIdValue);
        return schedule is null ? new(Array.Empty<ElementId>(), "") : new(_schedules.ElementIds(doc, schedule), "Tabla");
    }

    /// <summary>¿La tabla es un cómputo de materiales? Entonces su colector no son sus filas.</summary>
    public static bool EsComputoDeMateriales(Document doc, ElementId scheduleId)
        => doc.GetElement(scheduleId) is ViewSchedule { Definition.IsMaterialTakeoff: true };
}
