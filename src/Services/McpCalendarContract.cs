/*
 * Converts the work calendar to and from the JSON shape used by the MCP calendar tools. ToWire
 * emits a snapshot together with its revision hash. Parse accepts only known fields and requires
 * the echoed revision to match the current snapshot. It then applies each optional field onto a
 * copy of the calendar and merges the holidays, and it returns the change only if the service
 * validates it and it differs from the original. Every rejection is raised as
 * McpCalendarRequestException with a stable code and a status number: 400 by default, and 409 for
 * a stale revision.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Bribenia.Models;

namespace Bribenia.Services;

/// <summary>Contrato MCP del calendario.</summary>
public static class McpCalendarContract
{
    /// <summary>
    /// Tied to the service's limit, so Parse and Dates reject holiday lists the service would not
    /// accept.
    /// </summary>
    public const int MaxHolidays = AiCalendarChangeService.MaxCustomHolidays;
    /// <summary>
    /// Ordinal comparison, so a differently cased name such as "Fecha_inicio" counts as unknown.
    /// </summary>
    private static readonly HashSet<string> Fields = new(StringComparer.Ordinal)
    {
        "window_id", "window_index", "windowId", "revision_calendario", "motivo",
        "fecha_inicio", "horas_dia", "dias_laborables", "feriados",
        "agregar_feriados", "quitar_feriados", "desactivar_feriados_automaticos"
    };

    public static object ToWire(WorkCalendarSnapshot snapshot)
    {
        var calendar = snapshot.CreateCalendar();
        // Work days use ISO numbering: Sunday (0 in DayOfWeek) becomes 7 and the others keep 1–6.
        // For example {Sunday, Monday} is sent as [1, 7].
        return new
        {
            revision_calendario = AiCalendarChangeService.ComputeHash(snapshot),
            fecha_inicio = Date(calendar.ProjectStart),
            horas_dia = calendar.HoursPerDay,
            dias_laborables = calendar.WorkDays.Select(day => day == DayOfWeek.Sunday ? 7 : (int)day).OrderBy(day => day).ToArray(),
            feriados = calendar.CustomHolidays.OrderBy(day => day).Select(Date).ToArray(),
            desactivar_feriados_automaticos = calendar.DisableAutoHolidays,
            feriados_automaticos = calendar.DisableAutoHolidays ? "desactivados" : "legado_chile"
        };
    }

    public static (AiCalendarChange Change, string Reason) Parse(JsonElement input, WorkCalendarSnapshot original)
    {
        if (input.ValueKind != JsonValueKind.Object)
            throw Invalid("Se requiere un objeto de calendario.");
        var seen = new HashSet<string>(StringComparer.Ordinal);
        // A key repeated in the raw JSON is rejected rather than letting TryGetProperty silently
        // pick one of them.
        foreach (var field in input.EnumerateObject())
            if (!Fields.Contains(field.Name) || !seen.Add(field.Name))
                throw Invalid($"Campo desconocido o repetido: {field.Name}.");
        var revision = RequiredText(input, "revision_calendario", 128);
        var reason = RequiredText(input, "motivo", 1_000);
        // The revision is checked before any field is applied, so an outdated proposal reports
        // stale_calendar (409) rather than a content error.
        if (!string.Equals(revision, AiCalendarChangeService.ComputeHash(original), StringComparison.Ordinal))
            throw new McpCalendarRequestException("stale_calendar", "El calendario cambió. Vuelve a leer_calendario y prepara una propuesta con su revisión actual.", 409);

        // Edits land on a fresh copy of the original, and absent fields keep their current values.
        var calendar = original.CreateCalendar();
        if (input.TryGetProperty("fecha_inicio", out var start)) calendar.ProjectStart = ParseDate(start, "fecha_inicio");
        if (input.TryGetProperty("horas_dia", out var hours))
        {
            // The value must be a JSON number that fits an int: 8 passes, while 8.5 or "8" fail,
            // as does anything outside 1–24.
            if (hours.ValueKind != JsonValueKind.Number || !hours.TryGetInt32(out var parsed) || parsed is < 1 or > 24)
                throw Invalid("horas_dia debe ser un entero entre 1 y 24.");
            calendar.HoursPerDay = parsed;
        }
        if (input.TryGetProperty("dias_laborables", out var days))
        {
            if (days.ValueKind != JsonValueKind.Array || days.GetArrayLength() is < 1 or > 7)
                throw Invalid("dias_laborables requiere al menos un día ISO (1=lunes, 7=domingo).");
            var parsedDays = new HashSet<DayOfWeek>();
            // ISO 1–6 cast directly onto DayOfWeek Monday–Saturday, and 7 maps to Sunday. For
            // example [1,2,3,4,5] gives Monday–Friday, while [7,7] fails because the second Add
            // returns false.
            foreach (var item in days.EnumerateArray())
                if (item.ValueKind != JsonValueKind.Number || !item.TryGetInt32(out var day) || day is < 1 or > 7 || !parsedDays.Add(day == 7 ? DayOfWeek.Sunday : (DayOfWeek)day))
                    throw Invalid("dias_laborables contiene un día inválido o repetido.");
            calendar.WorkDays = parsedDays;
        }
        if (input.TryGetProperty("desactivar_feriados_automaticos", out var auto))
        {
            // Only the JSON literals are accepted; the string "true" fails.
            if (auto.ValueKind is not JsonValueKind.True and not JsonValueKind.False)
                throw Invalid("desactivar_feriados_automaticos debe ser true o false.");
            calendar.DisableAutoHolidays = auto.GetBoolean();
        }
        var replace = input.TryGetProperty("feriados", out var list);
        var added = input.TryGetProperty("agregar_feriados", out var add);
        var removed = input.TryGetProperty("quitar_feriados", out var remove);
        // Replacing the whole list and editing it incrementally are mutually exclusive.
        if (replace && (added || removed))
            throw Invalid("Usa feriados para reemplazar la lista o agregar_feriados/quitar_feriados para editarla; no ambos.");
        if (replace) calendar.CustomHolidays = Dates(list, "feriados").OrderBy(day => day).ToList();
        else
        {
            var additions = added ? Dates(add, "agregar_feriados") : new HashSet<DateTime>();
            var removals = removed ? Dates(remove, "quitar_feriados") : new HashSet<DateTime>();
            if (additions.Overlaps(removals)) throw Invalid("La misma fecha no puede agregarse y quitarse a la vez.");
            // Example: existing {Jan 1, May 1}, adding {Sep 18} and removing {May 1} gives {Jan 1,
            // Sep 18}. The sets are disjoint, so the order of removal and union does not matter.
            var holidays = calendar.CustomHolidays.ToHashSet();
            holidays.ExceptWith(removals);
            holidays.UnionWith(additions);
            calendar.CustomHolidays = holidays.OrderBy(day => day).ToList();
        }
        // Checked after merging, because additions within their own limit can still push the total
        // past the cap.
        if (calendar.CustomHolidays.Count > MaxHolidays)
            throw Invalid($"El calendario admite hasta {MaxHolidays} feriados explícitos para conservarlos completos en Excel.");
        var change = new AiCalendarChange(original, WorkCalendarSnapshot.Capture(calendar));
        var validation = AiCalendarChangeService.Validate(change);
        if (!validation.IsValid) throw Invalid("El calendario propuesto no es válido: " + string.Join("; ", validation.Diagnostics));
        // A proposal that only restates current values ends here with no_calendar_changes and the
        // default status 400.
        if (!original.DiffersFrom(calendar)) throw new McpCalendarRequestException("no_calendar_changes", "La propuesta no cambia el calendario.");
        return (change, reason);
    }

    private static HashSet<DateTime> Dates(JsonElement array, string field)
    {
        // Each list is bounded by the cap on its own, and a date repeated within one list is
        // rejected in the loop below.
        if (array.ValueKind != JsonValueKind.Array || array.GetArrayLength() > MaxHolidays)
            throw Invalid($"{field} debe ser una lista de hasta {MaxHolidays} fechas ISO.");
        var result = new HashSet<DateTime>();
        foreach (var item in array.EnumerateArray()) if (!result.Add(ParseDate(item, field))) throw Invalid(field + " contiene una fecha repetida.");
        return result;
    }

    private static DateTime ParseDate(JsonElement value, string field)
    {
        // Exact invariant format, so "2024-2-1" or a time suffix is rejected.
        if (value.ValueKind != JsonValueKind.String || !DateTime.TryParseExact(value.GetString(), "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.None, out var date))
            throw Invalid(field + " requiere fechas válidas yyyy-MM-dd.");
        return date.Date;
    }

    private static string RequiredText(JsonElement input, string name, int maximum)
    {
        // Length is measured before trimming, and the returned value is trimmed.
        if (!input.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(value.GetString()) || value.GetString()!.Length > maximum)
            throw Invalid($"Falta {name} o supera {maximum} caracteres.");
        return value.GetString()!.Trim();
    }

    private static string Date(DateTime date) => date.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture);
    private static McpCalendarRequestException Invalid(string message) => new("invalid_calendar", message);
}

/// <summary>Error estable de contrato para herramientas MCP.</summary>
public sealed class McpCalendarRequestException(string code, string message, int status = 400) : Exception(message)
{
    public string Code { get; } = code;
    public int Status { get; } = status;
}
