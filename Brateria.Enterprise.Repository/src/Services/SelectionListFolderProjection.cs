/*
 * Drains a queue of changed folder ids into per-folder statistics rows within one transaction. It
 * takes an advisory lock, reads up to batchSize changes oldest first, rebuilds statistics for
 * those folders, and deletes exactly the change rows it consumed. It then bumps the projection
 * revision. It returns the number of change rows processed, or 0 when another transaction already
 * holds the lock.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
namespace Brateria.Enterprise.Repository.Services;
public sealed class SelectionListFolderProjection{
 /// <summary>
 /// batchSize must lie between 1 and 4096 inclusive.
 /// </summary>
 public async Task<int> UpdateAsync(SqlDbContext db,int batchSize=256,CancellationToken ct=default){if(batchSize is<1 or>4096)throw new ArgumentOutOfRangeException(nameof(batchSize));await using var tx=await db.Database.BeginTransactionAsync(ct);
  // SET LOCAL limits the relaxed commit durability to this transaction only.
  await db.Database.ExecuteSqlRawAsync("SET LOCAL synchronous_commit=off",ct);
  // The try form returns false at once instead of waiting, and the lock is released automatically
  // at commit or rollback.
  if(!await db.Database.SqlQueryRaw<bool>("SELECT pg_try_advisory_xact_lock(641987226034) AS \"Value\"").SingleAsync(ct))return 0;
  // Sorting by ChangedAt and then FolderId gives a stable oldest-first order when timestamps tie.
  var batch=await db.Database.SqlQueryRaw<Change>("SELECT \"FolderId\",\"Version\" FROM \"SelectionListFolderChanges\"\nORDER BY \"ChangedAt\",\"FolderId\" LIMIT {0}",batchSize).ToListAsync(ct);
  if(batch.Count>0){var ids=batch.Select(x=>x.FolderId).ToArray();
   // Counts only top-level documents. A document is completed when it has any validation result,
   // and pending when its step is active and the snapshot of its latest-revision input names that
   // step. Ready and Processing count only pending, uncompleted documents. Rows are reinserted
   // only for folders that still exist and have a nonzero total, so an emptied folder ends with no
   // row.
   await db.Database.ExecuteSqlRawAsync("CREATE TEMP TABLE slv_next_statistics ON COMMIT DROP AS\nSELECT d.\"DocumentFolderId\" AS \"FolderId\",d.\"CollectionId\",\n  count(*) FILTER (WHERE NOT q.completed AND q.pending AND d.\"State\"=1) AS \"Ready\",\n  count(*) FILTER (WHERE NOT q.completed AND q.pending AND d.\"State\"=2) AS \"Processing\",\n  count(*) FILTER (WHERE q.completed) AS \"Completed\",\n  timezone('UTC',statement_timestamp()) AS \"CalculatedAt\"\nFROM \"Documents\" d\nLEFT JOIN \"ProcessStepDefinitions\" p ON p.\"Id\"=d.\"ProcessStepId\"\nCROSS JOIN LATERAL (\n  SELECT EXISTS(SELECT 1 FROM \"SelectionListValidationResults\" r WHERE r.\"DocumentId\"=d.\"Id\") completed,\n    coalesce(p.\"IsActive\",false) AND EXISTS (\n      SELECT 1 FROM \"SelectionListValidationInputs\" i\n      JOIN \"SelectionListConfigurationSnapshots\" s ON s.\"Id\"=i.\"ConfigurationSnapshotId\"\n      WHERE i.\"DocumentId\"=d.\"Id\" AND s.\"ProcessStepName\"=p.\"StepName\"\n      AND NOT EXISTS(SELECT 1 FROM \"SelectionListValidationInputs\" newer\n        WHERE newer.\"DocumentId\"=d.\"Id\" AND newer.\"Revision\">i.\"Revision\")) pending\n) q\nWHERE d.\"DocumentFolderId\"=ANY({0}) AND d.\"ParentDocumentId\" IS NULL\nGROUP BY d.\"DocumentFolderId\",d.\"CollectionId\";\nDELETE FROM \"SelectionListFolderStatistics\" WHERE \"FolderId\"=ANY({0});\nINSERT INTO \"SelectionListFolderStatistics\"\nSELECT s.* FROM slv_next_statistics s JOIN \"DocumentFolders\" f ON f.\"Id\"=s.\"FolderId\"\nWHERE s.\"Ready\"+s.\"Processing\"+s.\"Completed\">0;",new object[]{ids},ct);
   // Matching on both FolderId and Version means a change row for the same folder with another
   // version is left for a later pass.
   await db.Database.ExecuteSqlRawAsync("DELETE FROM \"SelectionListFolderChanges\" c\nUSING unnest({0}::bigint[],{1}::bigint[]) b(id,version)\nWHERE c.\"FolderId\"=b.id AND c.\"Version\"=b.version",new object[]{ids,batch.Select(x=>x.Version).ToArray()},ct);
   await db.Database.ExecuteSqlRawAsync("UPDATE \"SelectionListProjectionState\" SET \"Revision\"=\"Revision\"+1",ct);}
  // Initialized is set and CalculatedAt refreshed only once the queue is empty, and then only if
  // the projection was uninitialized or this run processed rows; overview refresh rows older than
  // one day are purged.
  await db.Database.ExecuteSqlRawAsync("UPDATE \"SelectionListProjectionState\" SET \"Initialized\"=true,\n  \"CalculatedAt\"=timezone('UTC',clock_timestamp())\nWHERE NOT EXISTS(SELECT 1 FROM \"SelectionListFolderChanges\") AND (NOT \"Initialized\" OR {0});\nDELETE FROM \"SelectionListOverviewRefresh\" WHERE \"AllowedAt\"<timezone('UTC',clock_timestamp())-interval '1 day';",new object[]{batch.Count>0},ct);
  await tx.CommitAsync(ct);return batch.Count;}
 /// <summary>
 /// Maps the FolderId and Version columns of the change query.
 /// </summary>
 sealed class Change{public long FolderId{get;set;}public long Version{get;set;}}
}
