/*
 * Carries the figures for the inventory dashboard: document counts for each state and totals for
 * collections and process steps. It also holds a per-step breakdown in ProcessSteps, where each
 * InventoryProcessStepSummary has the same state counts for one step name and a TotalCount. All
 * values are plain settable properties that the loading code fills in.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryDashboardSummary
{
    public int TotalDocuments { get; set; }
    public int ReadyDocuments { get; set; }
    public int ProcessingDocuments { get; set; }
    public int CompletedDocuments { get; set; }
    public int ErrorDocuments { get; set; }
    public int CollectionCount { get; set; }
    public int ProcessStepCount { get; set; }
    public DateTime LastUpdatedUtc { get; set; }
    public List<InventoryProcessStepSummary> ProcessSteps { get; set; } = new();
}

public sealed class InventoryProcessStepSummary
{
    public string ProcessStepName { get; set; } = string.Empty;
    public int ReadyCount { get; set; }
    public int ProcessingCount { get; set; }
    public int CompletedCount { get; set; }
    public int ErrorCount { get; set; }
    public int TotalCount { get; set; }
}
