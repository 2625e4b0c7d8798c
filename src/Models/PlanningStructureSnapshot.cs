using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;

namespace Bribenia.Models;

/// <summary>
/// Foto de todos los campos visibles de cada hito: orden, texto, miembros, totales y vínculos. Con eso
/// el panel detecta cambios del hito que una señal nueva seguiría omitiendo y el sistema sabe qué pasos
/// corresponden a cada hito al restaurarlo. Por qué no usa el PlanningEditPanelSnapshot del cableado:
/// aquel se arma sólo con lo que el usuario toca, y crear o volver a entrar registra y resincroniza campos
/// que no se han modificado, así que contarlos dejaba de funcionar.
/// </summary>
public sealed class PlanningStructureSnapshot
{
    private readonly IReadOnlyList<PositionedMilestone> _milestones;

    private PlanningStructureSnapshot(IReadOnlyList<PositionedMilestone> milestones)
    {
        _milestones = milestones;
    }

    /// <summary>Guarda una copia de cada hito junto con su posición en la lista completa.</summary>
    public static PlanningStructureSnapshot Capture(IEnumerable<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        // Índice dentro de la lista completa, no dentro del subconjunto: si se comparan los dos, "solo
        // varió el orden" se descarta y los cambios entran en bucle.
        return new PlanningStructureSnapshot(entries
            .Select((entry, index) => (entry, index))
            .Where(pair => pair.entry.IsMilestone)
            .Select(pair => new PositionedMilestone(pair.index, CloneMilestone(pair.entry)))
            .ToArray());
    }

    public bool DiffersFrom(IList<PlanningEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var current = entries
            .Select((entry, index) => (entry, index))
            .Where(pair => pair.entry.IsMilestone)
            .ToArray();
        if (current.Length != _milestones.Count) return true;
        for (int i = 0; i < current.Length; i++)
        {
            var saved = _milestones[i];
            // Both lists are in ascending index order, so pairing them by position also catches a
            // milestone that only moved.
            if (saved.Index != current[i].index
                || !SameMilestone(saved.Value, current[i].entry)) return true;
        }
        return false;
    }

    /// <summary>Los RowId de filas que nombran estos hitos: sus números, y los que aparecen en las
    /// predecesoras propias.</summary>
    public IEnumerable<int> NumerosQueNombra()
    {
        return _milestones.SelectMany(saved =>
            PredecessorLink.MentionedRowIds(saved.Value.Predecessors).Prepend(saved.Value.RowId));
    }

    /// <summary>
    /// Sustituye los hitos actuales de la estructura por estos con sus propiedades de edición, y devuelve
    /// los RowId que tuvo cada hito en curso y la estructura desplazó, para que la tabla pueda colocarlos en
    /// fila nueva y el resto de productores corrijan su texto.
    ///
    /// Por qué hay que apartarlos: un hito fabricado aquí nace con la numeración del guardado, no con la
    /// que le exige su nueva posición, y esa misma fila puede seguir existiendo en la asignación de números
    /// de su día. Dos filas con un mismo número cuentan la carga dos veces y dejan varios hitos sin el
    /// número por el que deberían aparecer.
    /// </summary>
    public IReadOnlyDictionary<int, int> ApplyTo(
        ObservableCollection<PlanningEntry> entries,
        IEnumerable<int>? numerosReservados = null)
    {
        ArgumentNullException.ThrowIfNull(entries);
        var renumerados = new Dictionary<int, int>();
        // Sin cambio no se toca nada.
        if (!DiffersFrom(entries)) return renumerados;
        // A blank StableId is skipped, and among duplicate StableIds only the first row's state is
        // kept.
        var captura = entries
            .Where(entry => entry.IsMilestone && !string.IsNullOrWhiteSpace(entry.StableId))
            .GroupBy(entry => entry.StableId, StringComparer.Ordinal)
            .ToDictionary(
                group => group.Key,
                group => (expanded: group.First().IsExpanded, visible: group.First().IsVisible),
                StringComparer.Ordinal);
        for (int i = entries.Count - 1; i >= 0; i--)
        {
            // Milestones are removed from the end so that RemoveAt does not shift the indexes
            // still to be visited; after this loop the list holds only the non-milestone rows.
            if (entries[i].IsMilestone) entries.RemoveAt(i);
        }
        // Los RowId registrados se amplían con cada hito: una copia puede llevar el número de uno que ya
        // se colocó, y así sólo una de las dos copias se renumera.
        var ocupados = entries.Select(entry => entry.RowId).ToHashSet();
        var registrados = new HashSet<int>(ocupados);
        // Renumerando, los números que el panel todavía no ha aplicado también están ocupados; si no, el
        // hito y el grupo de un alta se nombrarían con dos filas a la vez.
        HashSet<int>? numerosReservadosEnEstructura = null;
        var nuevos = new List<PlanningEntry>(_milestones.Count);
        foreach (var saved in _milestones)
        {
            var milestone = CloneMilestone(saved.Value);
            // Expansion and visibility come from the live row with the same StableId, so a restore
            // does not collapse or hide what the user currently sees. A milestone with no live
            // match keeps the saved state.
            if (captura.TryGetValue(milestone.StableId, out var estado))
            {
                milestone.IsExpanded = estado.expanded;
                milestone.IsVisible = estado.visible;
            }
            // Un número ya registrado se renumera: un guardado que trae un hito nuevo puede llegar con
            // un número ya tomado.
            if (registrados.Contains(milestone.RowId))
            {
                // The reserved set is built only once, on the first clash. It holds every row
                // number and every predecessor reference in the list, every number the snapshot
                // itself names, and the caller's reserved numbers, so a fresh number never equals
                // one that some text still mentions.
                numerosReservadosEnEstructura ??= entries
                    .SelectMany(entry => PredecessorLink.MentionedRowIds(entry.Predecessors)
                        .Prepend(entry.RowId))
                    .Concat(NumerosQueNombra())
                    .Concat(numerosReservados ?? [])
                    .ToHashSet();
                var numero = PrimerNumeroLibre(numerosReservadosEnEstructura);
                numerosReservadosEnEstructura.Add(numero);
                // El número de tabla del que se vino; cuando el hito ya estaba puesto, el panel tiene
                // trabada su fila para cambiarlo, y acredita por aquí el traslado.
                if (ocupados.Contains(milestone.RowId)) renumerados.TryAdd(milestone.RowId, numero);
                milestone.RowId = numero;
            }
            registrados.Add(milestone.RowId);
            nuevos.Add(milestone);
            // Each milestone goes back to its saved index in the full list. Inserting in captured
            // order rebuilds the original positions, and Math.Min appends at the end when the list
            // has become shorter, e.g. a saved index of 12 in a list of 9 rows lands at 9.
            entries.Insert(Math.Min(saved.Index, entries.Count), milestone);
        }
        // Lo rehecho deja colgado lo que nombraba el número desplazado: las predecesoras de los hitos
        // nuevos se renumeran con el mismo mapa.
        if (renumerados.Count > 0)
        {
            foreach (var nuevo in nuevos)
            {
                // Only the restored milestones' predecessor texts are rewritten here; other rows
                // keep their text, and the returned map lets the caller fix those.
                nuevo.Predecessors = RenumerarPredecesoras(nuevo.Predecessors, renumerados);
            }
        }
        return renumerados;
    }

    /// <summary>
    /// Cambia cada RowId mencionado al inicio de un token que figure en el mapa y deja el resto intacto.
    /// </summary>
    public static string RenumerarPredecesoras(
        string? predecesoras,
        IReadOnlyDictionary<int, int> renumerados)
    {
        ArgumentNullException.ThrowIfNull(renumerados);
        // Null comes back as an empty string, never null.
        if (string.IsNullOrEmpty(predecesoras) || renumerados.Count == 0) return predecesoras ?? "";
        // Group 1 is the start or a separator, group 2 is the spaces and group 3 is the number.
        // Only a number that opens a token is replaced, so with map {4→10}, "4FS+4;2" becomes
        // "10FS+4;2"; the lag after FS is left alone.
        return NumeroQueAbreElToken.Replace(predecesoras, match =>
            int.TryParse(match.Groups[3].Value, out var numero)
            && renumerados.TryGetValue(numero, out var nuevo)
                ? match.Groups[1].Value + match.Groups[2].Value + nuevo
                : match.Value);
    }

    /// <summary>El número siguiente al mayor ocupado, o 1 si no hay ninguno positivo.
    /// Si el mayor es Int32.MaxValue, se devuelve el primer hueco desde 1.</summary>
    private static int PrimerNumeroLibre(HashSet<int> ocupados)
    {
        // Example: occupied {3, 7} gives 8; an empty set or a set with no positive number gives 1.
        var maximo = ocupados.Count == 0 ? 0 : ocupados.Max();
        if (maximo < 1) return 1;
        if (maximo < int.MaxValue) return maximo + 1;
        // At Int32.MaxValue the search falls back to the lowest gap from 1, so the result never
        // overflows.
        var numero = 1;
        while (ocupados.Contains(numero)) numero++;
        return numero;
    }

    private static readonly Regex NumeroQueAbreElToken = new(@"(^|[;,])(\s*)([0-9]+)", RegexOptions.Compiled);

    private sealed record PositionedMilestone(int Index, PlanningEntry Value);

    private static bool SameMilestone(PlanningEntry saved, PlanningEntry current)
    {
        if (!current.IsMilestone
            || current.StableId != saved.StableId
            || current.RowId != saved.RowId
            || current.ItemCode != saved.ItemCode
            || current.AnchorStableId != saved.AnchorStableId
            || current.Name != saved.Name
            || current.Phase != saved.Phase
            || current.Depth != saved.Depth
            || !current.HH.Equals(saved.HH)) return false;
        // The fields listed above are compared directly. Every other editable field is delegated
        // to the edit snapshot comparison.
        return !PlanningEditSnapshot.Capture(saved).DiffersFrom(current);
    }

    private static PlanningEntry CloneMilestone(PlanningEntry source)
    {
        // BudgetReference is always dropped, and the clone is forced to be a non-summary milestone
        // whatever the source says.
        var clone = new PlanningEntry
        {
            CalendarHoursPerDay = source.CalendarHoursPerDay,
            RowId = source.RowId,
            StableId = source.StableId,
            ItemCode = source.ItemCode,
            Name = source.Name,
            Phase = source.Phase,
            IsSummary = false,
            IsMilestone = true,
            AnchorStableId = source.AnchorStableId,
            Depth = source.Depth,
            IsExpanded = source.IsExpanded,
            IsVisible = source.IsVisible,
            BudgetReference = null,
            HH = source.HH,
            ProgressPercent = source.ProgressPercent,
            Predecessors = source.Predecessors,
            BaselineStart = source.BaselineStart,
            BaselineEnd = source.BaselineEnd,
            StartDate = source.StartDate,
            EndDate = source.EndDate,
            IsManualDuration = source.IsManualDuration,
            Workers = source.Workers,
            Duration = source.Duration
        };
        // The constraint, classification and missing owners are copied through setters rather than
        // the initializer, so their pairs are set together.
        clone.SetDateConstraint(source.DateConstraint, source.ConstraintDate);
        clone.DeadlineDate = source.DeadlineDate;
        clone.SetClassification(source.Zone, source.Stage);
        clone.SetMissingPredecessorOwners(source.MissingPredecessorOwners);
        return clone;
    }
}

/// <summary>
/// Un parche que sólo contiene los cambios del usuario cuando sí se han registrado en la sesión. El estado inicial no
/// debe activar reescenarios triviales.
/// </summary>
public readonly record struct FieldChange<T>(bool IsSpecified, T Value)
{
    /// <summary>
    /// Default has IsSpecified false, so Keep leaves the field unchanged even when T's default is a
    /// meaningful value such as 0 or null.
    /// </summary>
    public static FieldChange<T> Keep => default;
    public static FieldChange<T> Set(T value) => new(true, value);
}

public sealed record StableDependency(string PredecessorId, PredecessorType Type, int LagWorkDays);

public sealed record PlanningTaskPatch(
    string StableId,
    FieldChange<int> Duration,
    FieldChange<bool> IsManualDuration,
    FieldChange<int> Workers,
    FieldChange<IReadOnlyList<StableDependency>> Predecessors,
    FieldChange<PlanningDateConstraint> DateConstraint,
    FieldChange<DateTime?> ConstraintDate,
    FieldChange<DateTime?> DeadlineDate);
