/*
 * Checks the shape of an inventory workflow and finds the settings of its final Inventory write.
 * Validate walks the activity graph depth first from the import node and collects deduplicated
 * messages about cycles, dead ends, final writes not directly followed by processed completion,
 * and final writes on different databases. ResolveUpdateSettings runs Validate first, then
 * searches breadth first for a final write. IsUpdate and IsFinalWrite classify a single activity
 * for both.
 */
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Process rules for inventory workflows: a final Inventory write must directly precede processed completion;
/// inventory update is mandatory.</summary>
public static class InventoryProcessPolicy
{
    /// <summary>
    /// Default settings never count, so an Inventory activity left at its defaults is not an
    /// update.
    /// </summary>
    public static bool IsUpdate(IActivityContainer activity) =>
        activity.ActivityType == ActivityTypes.Inventory
        && activity.ActivitySettings is InventorySettings s && !s.IsDefault
        && s.InventoryAction == InventoryActions.InventoryUpdate;

    /// <summary>
    /// Prepare selection-list validation also counts as a final write, under the same non-default
    /// settings rule.
    /// </summary>
    public static bool IsFinalWrite(IActivityContainer activity) =>
        IsUpdate(activity)
        || (activity.ActivityType == ActivityTypes.Inventory
            && activity.ActivitySettings is InventorySettings selection && !selection.IsDefault
            && selection.InventoryAction == InventoryActions.SelectionListValidationPrepare);

    public static IReadOnlyList<string> Validate(IWorkflow workflow)
    {
        // Other workflow types are not checked and get no errors.
        if (workflow.WorkflowType != WorkflowType.Inventory) return [];
        var errors = new HashSet<string>();
        // On duplicate ids the first activity wins for the edge lookups below.
        var nodes = workflow.Activities.GroupBy(a => a.Id).ToDictionary(g => g.Key, g => g.First());
        var imports = workflow.Activities.Where(a => a.ActivityType == ActivityTypes.Import).ToArray();
        var visiting = new HashSet<Guid>();
        var visited = new HashSet<Guid>();
        var updates = new List<IActivityContainer>();
        var completed = false;
        // All imports are still walked when there are several, so other errors are reported
        // alongside this one.
        if (imports.Length != 1) errors.Add("InventoryProcess requires exactly one import node.");
        foreach (var import in imports) Visit(import);
        if (!completed) errors.Add("InventoryProcess requires a reachable processed completion.");
        // Counts the distinct DatabaseId values over all final writes reached; writes on two
        // different databases give a count of 2 and this error.
        if (updates.Select(a => ((InventorySettings)a.ActivitySettings).DatabaseId).Distinct().Count() > 1)
            errors.Add("InventoryProcess final updates must use the same repository database so failed claims can be closed unambiguously.");
        void Visit(IActivityContainer node)
        {
            // Meeting a node that is still on the current path means a cycle; a node already
            // finished is simply skipped below.
            if (visiting.Contains(node.Id)) { errors.Add("InventoryProcess cannot contain a processing cycle."); return; }
            if (!visited.Add(node.Id)) return;
            visiting.Add(node.Id);
            // A processed completion ends the path, so its endpoints are not followed.
            if (node.ActivityType == ActivityTypes.CompletionProcessed) completed = true;
            else
            {
                if (node.EndPoints.Count == 0) errors.Add($"InventoryProcess path stops at '{node.Name}' without an Inventory update and processed completion.");
                if (IsFinalWrite(node))
                {
                    updates.Add(node);
                    if (node.IsEnableAssignedDocumentTypes) errors.Add("InventoryProcess final update cannot filter document types; every claimed document must be closed.");
                    if (((InventorySettings)node.ActivitySettings).Database is null) errors.Add("InventoryProcess final update requires a configured repository database.");
                }
                foreach (var edge in node.EndPoints)
                {
                    if (!nodes.TryGetValue(edge.TargetId, out var next)) { errors.Add($"InventoryProcess has an unresolved endpoint after '{node.Name}'."); continue; }
                    // Together these two checks require every edge into completion to leave a
                    // final write and every edge leaving a final write to enter completion.
                    if (next.ActivityType == ActivityTypes.CompletionProcessed && !IsFinalWrite(node))
                        errors.Add("Every InventoryProcess path must end with an enabled Inventory activity of type Update inventory or Prepare selection-list validation immediately before processed completion.");
                    if (IsFinalWrite(node) && next.ActivityType != ActivityTypes.CompletionProcessed)
                        errors.Add("InventoryProcess Inventory update must be the final processing activity.");
                    Visit(next);
                }
            }
            visiting.Remove(node.Id);
        }
        return [.. errors];
    }

    public static InventorySettings ResolveUpdateSettings(IWorkflow workflow)
    {
        var errors = Validate(workflow);
        if (errors.Count > 0) throw new InvalidOperationException(string.Join(" ", errors));
        var seen = new HashSet<Guid>(); var queue = new Queue<IActivityContainer>(workflow.Activities.Where(a => a.ActivityType == ActivityTypes.Import));
        while (queue.TryDequeue(out var node))
        {
            if (!seen.Add(node.Id)) continue;
            // Returns the first final write in breadth-first order; Validate has already required
            // a single DatabaseId over all final writes.
            if (IsFinalWrite(node)) return (InventorySettings)node.ActivitySettings;
            foreach (var edge in node.EndPoints)
                foreach (var next in workflow.Activities.Where(a => a.Id == edge.TargetId)) queue.Enqueue(next);
        }
        throw new InvalidOperationException("InventoryProcess has no final Inventory update.");
    }
}
