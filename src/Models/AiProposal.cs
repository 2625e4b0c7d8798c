namespace Bribenia.Models;

/// <summary>
/// A change set proposed by the AI assistant for one project: budget rows, an optional chapter to
/// create, notes and a calendar change. The McpOwner* ids seal it to the connector session and
/// window context that produced it; both null marks a legacy proposal.
/// </summary>
public sealed class AiProposal
{
    public string ProjectId { get; set; } = "";
    public string? ProposedNotes { get; set; }
    public bool CreateTargetChapter { get; set; }
    /// <summary>Names of the chapters to walk or create, outermost first.</summary>
    public List<string> ChapterChain { get; set; } = new();
    public List<ProposedItem> Items { get; set; } = new();
    public AiCalendarChange? CalendarChange { get; set; }
    public string? McpOwnerSessionId { get; set; }
    public string? McpOwnerContextId { get; set; }
}

/// <summary>
/// One proposed row: a new item or milestone, an edit of an existing item or milestone, a delete
/// or a rename. Target* ids are captured from the tree the proposal was built against.
/// </summary>
public sealed class ProposedItem
{
    public bool Accepted { get; set; }
    public bool IsNew { get; set; }
    public bool IsMilestone { get; set; }
    public bool IsMilestoneEdit { get; set; }
    public string? TargetItemCode { get; set; }
    public string? TargetItemId { get; set; }
    public string? TargetOwnerChapterId { get; set; }
    public string? TargetChapterId { get; set; }
    public string Name { get; set; } = "";
    public double Quantity { get; set; }
    public string Unit { get; set; } = "";
    public double UnitCost { get; set; }
    public bool UnitSpecified { get; set; }
    public string? MilestoneAfterCode { get; set; }
    public List<BudgetResource> Resources { get; set; } = new();
    public bool Delete { get; set; }
    public bool DeleteIsChapter { get; set; }
    public string? DeleteInfo { get; set; }
    public string? DeleteOldName { get; set; }
    public string? DeleteChapterMembers { get; set; }
    public bool Rename { get; set; }
    public string? Rationale { get; set; }
    public ProposedLink? Link { get; set; }
    public ProposedPlanningChange? Planning { get; set; }
}

/// <summary>
/// Scheduling part of a proposed row; a null field leaves that value as it is.
/// </summary>
public sealed class ProposedPlanningChange
{
    public int? Duration { get; set; }
    public int? Workers { get; set; }
    public double? ProgressPercent { get; set; }
    public string? Predecessors { get; set; }
    public DateTime? ManualStart { get; set; }

    public bool HasChange => Duration.HasValue || Workers.HasValue || ProgressPercent.HasValue
        || Predecessors is not null || ManualStart.HasValue;
}

/// <summary>
/// Quantity link the assistant proposes for an item: a formula over the linked schedule cell.
/// </summary>
public sealed class ProposedLink
{
    public string? QuantityFormula { get; set; }
}

/// <summary>
/// An accepted proposal row as it is applied to the budget. Item is the existing item an update
/// targets, taken from the tree the proposal was reviewed against.
/// </summary>
public sealed class SyncChange
{
    public bool IsNew { get; set; }
    public bool IsDelete { get; set; }
    public bool IsRename { get; set; }
    public bool IsMilestone { get; set; }
    public bool IsMilestoneEdit { get; set; }
    public bool DeleteIsChapter { get; set; }
    public bool RenameIsChapter { get; set; }
    public bool AiIntentIndeterminate { get; set; }
    public string? TargetChapterId { get; set; }
    public string? TargetItemId { get; set; }
    public string? TargetOwnerChapterId { get; set; }
    public string? DeleteCode { get; set; }
    public string? RenameCode { get; set; }
    public string? RenameNewName { get; set; }
    public string? ExpectedChapterName { get; set; }
    public string? ExpectedChapterMembers { get; set; }
    public string? MilestoneAfterCode { get; set; }
    public string? MilestoneName { get; set; }
    public string? MilestonePredecessors { get; set; }
    public string? MilestoneEditCode { get; set; }
    public BudgetItem? Item { get; set; }
    public ProposedPlanningChange? PlanningChange { get; set; }
}
