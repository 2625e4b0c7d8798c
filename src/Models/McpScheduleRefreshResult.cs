/*
 * Reports a schedule-list refresh: the schedules found and what happened to the selected one. Ok,
 * CellRefsInvalidated and BudgetChanged are fixed values, and Count is read from Schedules.
 */
namespace Bribenia.Models;

using System;
using System.Collections.Generic;

public sealed class McpScheduleRefreshResult
{
    public bool Ok => true;
    public int Count => Schedules.Count;
    public string? SelectedScheduleUniqueId { get; init; }
    public bool SelectionCleared { get; init; }
    public bool SelectedPreviewRefreshed { get; init; }
    public bool CellRefsInvalidated => true;
    public bool BudgetChanged => false;
    public DateTimeOffset RefreshedAtUtc { get; init; }
    public List<McpScheduleInfo> Schedules { get; init; } = new();
    public string NextStep { get; init; } = "";
}
