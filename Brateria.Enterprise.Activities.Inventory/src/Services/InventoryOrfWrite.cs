using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Make the package-owned workspace ORF transactional with the Inventory commit. Metadata is committed by database rollback,
/// and the file is written only after the current document's assignment/copy work has succeeded.</summary>
internal sealed class InventoryOrfWrite : IDisposable
{
    private readonly string path;
    private readonly string? backup;
    private bool committed;
    private InventoryOrfWrite(string path, string? backup) { this.path = path; this.backup = backup; }

    /// <summary>
    /// Returns null and writes nothing when there is no path or no OCR result. Otherwise the caller
    /// must call Commit after the database commit succeeds, and then Dispose.
    /// </summary>
    public static InventoryOrfWrite? Save(Brateria.Enterprise.Common.Structures.WorkflowDocument document, string? path, int processId, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        var ocrResults = InventoryOrf.Snapshot(document);
        if (ocrResults.Count == 0) return null;
        path = Path.GetFullPath(path);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // A null backup means no file existed before, so a rollback deletes the new one.
        var backup = File.Exists(path) ? temporary + ".bak" : null;
        try
        {
            ct.ThrowIfCancellationRequested();
            Crypto.SerializeOcrResults(temporary, ocrResults, processId);
            // Reject an unreadable file before touching the durable package-owned ORF.
            Crypto.DeserializeOcrResults(temporary);
            ct.ThrowIfCancellationRequested();
            if (backup is null) File.Move(temporary, path);
            else File.Replace(temporary, path, backup);
            return new InventoryOrfWrite(path, backup);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }

    public void Commit() => committed = true;
    public void Dispose()
    {
        // Without Commit, the previous file is restored from the backup over the new one.
        if (committed) { if (backup != null && File.Exists(backup)) File.Delete(backup); return; }
        if (backup != null && File.Exists(backup)) File.Move(backup, path, true);
        else if (backup == null && File.Exists(path)) File.Delete(path);
    }
}
