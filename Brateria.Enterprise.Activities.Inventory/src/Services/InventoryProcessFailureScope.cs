using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Repositories;
using OcrResult = Brateria.Enterprise.Common.Structures.OcrResult;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Package-level DB failure boundary. The ORF workspace is written only after the current document reaches
/// the database. If EF/PostgreSQL rejects that later document, the already-saved documents are removed and both tables roll back.
/// Remaining recovery is actual process interruption or an explicit stopped works/inventory rerun.</summary>
public sealed class InventoryProcessFailureScope
{
    /// <summary>
    /// The same connection string is used for every context this scope creates.
    /// </summary>
    private readonly string connection;
    private readonly int timeout;
    private readonly int processId;
    private readonly Dictionary<long, long> claimedSteps = [];
    private InventoryProcessFailureScope(string connection, int timeout, int processId)
    { this.connection = connection; this.timeout = timeout; this.processId = processId; }
    /// <summary>
    /// Each call builds a new context that the caller must dispose.
    /// </summary>
    private SqlDbContext Context()
    {
        var context = new SqlDbContext(InventoryDatabase.Configure(new DbContextOptionsBuilder<SqlDbContext>(), connection).Options);
        // The command timeout is in seconds, and a timeout of zero or less falls back to 120.
        context.Database.SetCommandTimeout(timeout > 0 ? timeout : 120);
        return context;
    }

    /// <summary>
    /// Opens the scope of one process on the repository of its final Inventory write and claims
    /// the repository documents of the batch (a document's id is found up its parent chain),
    /// each with the step it is in now.
    /// </summary>
    public static InventoryProcessFailureScope Start(InventorySettings settings, IEnumerable<WorkflowDocument> documents, int processId)
    {
        var scope = new InventoryProcessFailureScope(settings.Database!.ConnectionString, settings.Timeout, processId);
        var ids = documents.Select(RepositoryDocumentId).Where(id => id > 0).Select(id => id!.Value).Distinct().ToList();
        using var context = scope.Context();
        foreach (var document in context.Documents.Where(d => ids.Contains(d.Id)).Select(d => new { d.Id, d.ProcessStepId }).ToList())
            scope.claimedSteps[document.Id] = document.ProcessStepId ?? 0;
        return scope;
    }

    /// <summary>
    /// Closes every claimed document that no final Inventory write completed: it ends in Error
    /// with the diagnostic, and a history row records the change. Completed documents stay.
    /// </summary>
    public void CompleteError(string diagnostic)
    {
        if (claimedSteps.Count == 0) return;
        var ids = claimedSteps.Keys.ToList();
        using var context = Context();
        var open = context.Documents.Where(d => ids.Contains(d.Id)
            && d.State != Brateria.Enterprise.Repository.Entities.DocumentState.Completed
            && d.State != Brateria.Enterprise.Repository.Entities.DocumentState.Error).ToList();
        foreach (var document in open)
        {
            context.DocumentStatusHistories.Add(new DocumentStatusHistory
            {
                DocumentId = document.Id,
                StatsProcessId = processId > 0 ? processId : null,
                FromProcessStepId = document.ProcessStepId,
                FromState = document.State,
                ToProcessStepId = document.ProcessStepId,
                ToState = Brateria.Enterprise.Repository.Entities.DocumentState.Error,
                Note = diagnostic?.Length > 2048 ? diagnostic[..2048] : diagnostic,
                ChangedBy = Brateria.Enterprise.Repository.Helpers.HistoryActorResolver.ResolveServiceName(),
                ChangedAt = DateTime.UtcNow
            });
            document.State = Brateria.Enterprise.Repository.Entities.DocumentState.Error;
            document.ErrorMessage = diagnostic?.Length > 4000 ? diagnostic[..4000] : diagnostic;
            document.ProcessedAt = DateTime.UtcNow;
        }
        context.SaveChanges();
        claimedSteps.Clear();
    }

    /// <summary>
    /// Called at the end of the workflow: a claimed document that the final Inventory write left
    /// open is closed as an error, so no claim outlives its process.
    /// </summary>
    public void EnsureCompleted() =>
        CompleteError("Inventory processing ended without its final Inventory write.");

    private static long? RepositoryDocumentId(WorkflowDocument document)
    {
        for (var current = document; current != null; current = current.Parent)
        {
            if (current.DocumentIdExternalInt != null) return current.DocumentIdExternalInt.Value;
        }
        return null;
    }
}
