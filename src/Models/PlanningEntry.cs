namespace Bribenia.Models;

/// <summary>
/// One row of the planning grid: a task, a milestone or a summary row. RowId is the number that
/// predecessor text refers to; StableId survives renumbering.
/// </summary>
public sealed class PlanningEntry
{
    private string _predecessors = "";

    public int RowId { get; set; }
    public string StableId { get; set; } = "";
    public string ItemCode { get; set; } = "";
    public string Name { get; set; } = "";
    public string Phase { get; set; } = "";
    public string AnchorStableId { get; set; } = "";
    public int Depth { get; set; }
    public bool IsSummary { get; set; }
    public bool IsMilestone { get; set; }
    public bool IsExpanded { get; set; } = true;
    public bool IsVisible { get; set; } = true;

    /// <summary>The linked budget item, or null for rows with no budget link.</summary>
    public object? BudgetReference { get; set; }

    /// <summary>
    /// Predecessor text such as <c>4FC+2;7</c>. Setting it re-parses <see cref="ParsedPredecessors"/>;
    /// malformed tokens are left out of the parsed list.
    /// </summary>
    public string Predecessors
    {
        get => _predecessors;
        set
        {
            _predecessors = value ?? "";
            ParsedPredecessors = PredecessorLink.ParseDetailed(_predecessors).Links;
        }
    }

    public List<PredecessorLink> ParsedPredecessors { get; set; } = new();

    public int CalendarHoursPerDay { get; set; } = 8;
    public double ProgressPercent { get; set; }
    public double HH { get; set; }
    public int Workers { get; set; }

    /// <summary>Duration in work days.</summary>
    public int Duration { get; set; }
    public bool IsManualDuration { get; set; }
    public bool IsManualDates { get; set; }

    public DateTime? StartDate { get; set; }
    public DateTime? EndDate { get; set; }
    public DateTime? BaselineStart { get; set; }
    public DateTime? BaselineEnd { get; set; }
    public DateTime? LateStart { get; set; }
    public DateTime? LateEnd { get; set; }
    public DateTime? DeadlineDate { get; set; }

    public bool IsCritical { get; set; }
    public int TotalFloat { get; set; }
    public string Warning { get; set; } = "";
    public bool HasDateCalculationError { get; set; }

    public PlanningDateConstraint DateConstraint { get; private set; }
    public DateTime? ConstraintDate { get; private set; }
    public PlanningClassification? Zone { get; private set; }
    public PlanningClassification? Stage { get; private set; }

    /// <summary>RowIds named in the predecessor text that no row holds, with the owner they had.</summary>
    public IReadOnlyDictionary<int, string>? MissingPredecessorOwners { get; private set; }

    /// <summary>Sets the constraint and its date together; Automatic carries no date.</summary>
    public void SetDateConstraint(PlanningDateConstraint type, DateTime? date)
    {
        DateConstraint = type;
        ConstraintDate = type == PlanningDateConstraint.Automatic ? null : date?.Date;
    }

    public void SetClassification(PlanningClassification? zone, PlanningClassification? stage)
    {
        Zone = zone;
        Stage = stage;
    }

    public void SetMissingPredecessorOwners(IReadOnlyDictionary<int, string>? owners) =>
        MissingPredecessorOwners = owners is null || owners.Count == 0
            ? null
            : new Dictionary<int, string>(owners);
}
