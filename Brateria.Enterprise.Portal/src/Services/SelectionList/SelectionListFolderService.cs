/*
 * Returns one page of an inventory's non-deleted document folders, filtered by an optional search
 * term, with document counts per folder. The caller is authorized for the inventory first, and
 * that grant supplies the database used for all queries. The code counts the matching folders,
 * fetches the ordered page, then runs two grouped queries on that page's folder ids and merges the
 * results in memory.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

using System.Security.Claims;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Microsoft.EntityFrameworkCore;

public sealed record SelectionListFolderRow(long Id, string Name, string Path, string Source, int Ready, int Processing, int Completed);
public sealed record SelectionListFolderPage(IReadOnlyList<SelectionListFolderRow> Items, int Total);
public sealed class SelectionListFolderService(SelectionListAccessService access)
{
    private SelectionListAccessService Access = access;

    public Task<SelectionListFolderPage> ReadAsync(ClaimsPrincipal principal, Guid inventoryId, string search, int page, int size, CancellationToken ct = default)
        => SelectionListTelemetry.MeasureAsync("folders.database", () => ReadCoreAsync(principal, inventoryId, search, page, size, ct));
    private async Task<SelectionListFolderPage> ReadCoreAsync(ClaimsPrincipal principal, Guid inventoryId, string search, int page, int size, CancellationToken ct)
    {
        // Authorization comes first because its result supplies the factory the context is created
        // from.
        SelectionListRepositoryAccess granted = await Access.AuthorizeAsync(principal, inventoryId, ct);
        await using SqlDbContext db = granted.Database_Management.CreateDbContext();
        // A null or blank search becomes "", which turns off the path and source filter.
        string term = (search ?? "").Trim();
        IQueryable<Document> pending = db.Documents.AsNoTracking()
            .Where(x => x.Inventory_Id == inventoryId && x.Document_Folder_Id != null && x.Sync_Status == DocumentState.Ready);
        IQueryable<DocumentFolder> query = db.DocumentFolders.AsNoTracking().Where(x => x.Inventory_Id == inventoryId && x.Sync_Status != DocumentState.Deleted && (term == "" || x.RelativePath.Contains(term) || x.Source.Contains(term)));
        int total = await query.CountAsync(ct);
        // Pages are zero-based, so page 2 with size 20 skips 40 rows. Ordering by Id after
        // RelativePath keeps pages stable when paths tie.
        var folders = await query.OrderBy(x => x.RelativePath).ThenBy(x => x.Id).Skip(page * size).Take(size)
            .Select(x => new { x.Id, x.RelativePath, x.Source, Ready = pending.Count(d => d.Document_Folder_Id == x.Id) }).ToListAsync(ct);
        long[] ids = folders.Select(x => x.Id).ToArray();
        // Only this page's folder ids are grouped. A folder and state pair with no documents has
        // no entry, and CountOf reads that as 0.
        var counts = await db.Documents.AsNoTracking().Where(x => ids.Contains(x.Document_Folder_Id!.Value) && x.Sync_Status != DocumentState.Deleted).GroupBy(x => new { Id = x.Document_Folder_Id!.Value, x.Sync_Status }).Select(x => new { x.Key.Id, State = x.Key.Sync_Status, Count = x.Count() }).ToListAsync(ct);
        // The document ids are made distinct, so a document with several matching results counts
        // once per folder.
        var completed = await (from r in db.AiExtractionResults.AsNoTracking()
                               where ids.Contains(r.Document.Document_Folder_Id!.Value) && r.Document.Sync_Status != DocumentState.Deleted
                               join t in db.AITaskQueues.AsNoTracking().Where(x => x.TaskType == SelectionListService.Taxonomy) on r.TaskId equals t.Id
                               where t.Step == 2 && t.Status == AITaskStatus.Completed && r.ResultStatus == AIResultStatus.Success
                               group t.DocumentId by r.Document.Document_Folder_Id!.Value into g
                               select new { Id = g.Key, Count = g.Distinct().Count() }).ToListAsync(ct);
        int CountOf(long id, DocumentState state) => counts.FirstOrDefault(x => x.Id == id && x.State == state)?.Count ?? 0;
        return new SelectionListFolderPage(folders.Select(x => new SelectionListFolderRow(x.Id, FolderName(x.RelativePath), x.RelativePath, x.Source, x.Ready, CountOf(x.Id, DocumentState.Processing), completed.FirstOrDefault(c => c.Id == x.Id)?.Count ?? 0)).ToArray(), total);
    }
    /// <summary>
    /// Backslashes become slashes and a trailing slash is dropped, so "a\b\" gives "b". A null path
    /// gives "".
    /// </summary>
    private static string FolderName(string path) => (path ?? "").Replace('\\', '/').TrimEnd('/').Split('/').LastOrDefault() ?? "";
}
