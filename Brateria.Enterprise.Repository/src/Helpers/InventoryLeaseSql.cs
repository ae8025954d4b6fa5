using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;

namespace Brateria.Enterprise.Repository.Helpers;

internal static class InventoryLeaseSql {
    // This transition returns an expired discovery worker's interrupted file to its claim-time
    // state. It is idempotent and never releases an unexpired lease.
    internal static void RecoverExpired(SqlDbContext context) {
        // Only documents still at the lease's target step with State 2 are reverted, so a document
        // that moved on keeps its state and its lease row. The same literal 2 is written as
        // FromState in the history. At most 1000 rows are handled per call, and rows locked
        // elsewhere are skipped, so callers repeat until nothing changes. clock_timestamp gives
        // the current time rather than the transaction start.
        context.Database.ExecuteSqlRaw(@"WITH expired AS MATERIALIZED (
  SELECT l.""DocumentId"",l.""SourceProcessStepId"",l.""SourceState"",l.""TargetProcessStepId""
  FROM ""DocumentProcessingLeases"" l JOIN ""Documents"" d ON d.""Id""=l.""DocumentId""
  WHERE l.""ExpiresAt""<=timezone('UTC',clock_timestamp()) AND d.""State""=2 AND d.""ProcessStepId""=l.""TargetProcessStepId""
  ORDER BY l.""ExpiresAt"",l.""DocumentId"" LIMIT 1000 FOR UPDATE OF d SKIP LOCKED),
changed AS (
  UPDATE ""Documents"" d SET ""ProcessStepId""=e.""SourceProcessStepId"",""State""=e.""SourceState"",""UpdatedAt""=timezone('UTC',clock_timestamp())
  FROM expired e WHERE d.""Id""=e.""DocumentId"" RETURNING d.""Id""),
audited AS (
  INSERT INTO ""DocumentStatusHistories""(""DocumentId"",""FromProcessStepId"",""ToProcessStepId"",""FromState"",""ToState"",""ChangedBy"",""ChangedAt"",""Note"")
  SELECT e.""DocumentId"",e.""TargetProcessStepId"",e.""SourceProcessStepId"",2,e.""SourceState"",'Inventory lease recovery',timezone('UTC',clock_timestamp()),'Expired processing lease recovered'
  FROM expired e JOIN changed c ON c.""Id""=e.""DocumentId"")
DELETE FROM ""DocumentProcessingLeases"" l USING changed c WHERE l.""DocumentId""=c.""Id""");
    }
}
