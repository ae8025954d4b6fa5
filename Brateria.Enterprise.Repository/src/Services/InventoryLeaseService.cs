/*
 * Leases workflow documents either in two phases (reserve, then activate) or in one direct claim.
 * ReserveFiles resolves two step names to ids and claims a batch under a lease token that lasts 15
 * minutes by default. Any claimed document whose file is absent on disk is moved to Error, and the
 * token is returned with the remaining documents. Activate later swaps that reservation token for
 * a fresh one on a chosen subset. It does this inside a transaction that holds the inventory write
 * lock, and wraps the result in a LeasedDocumentBatch. Claim skips reservation and builds the
 * batch straight from a claim.
 */
using System.Data; using Microsoft.EntityFrameworkCore; using Npgsql; using Brateria.Enterprise.Repository.Data; using Brateria.Enterprise.Repository.Entities; using Brateria.Enterprise.Repository.Helpers; using Brateria.Enterprise.Repository.Repositories; using Brateria.Enterprise.Repository.Workflows;
namespace Brateria.Enterprise.Repository.Services;
public sealed record InventoryReservation(Guid Token,IReadOnlyList<ClaimedDocumentResult> Documents);
public sealed class InventoryLeaseService(string connectionString)
{
    private sealed class ActivatedRow{public long Id{get;set;}public long Step{get;set;}}
    public InventoryReservation ReserveFiles(string sourceStep,string targetStep,int batchSize,string owner,TimeSpan? duration=null)
    {
        using var inventory=new SqlDbContext(InventoryDatabase.Configure(new DbContextOptionsBuilder<SqlDbContext>(),connectionString).Options);
        // Single throws if the step name matches no definition or more than one.
        var source=inventory.ProcessStepDefinitions.Where(s=>s.StepName==sourceStep).Select(s=>s.Id).Single();
        var target=inventory.ProcessStepDefinitions.Where(s=>s.StepName==targetStep).Select(s=>s.Id).Single();
        var options=new InventoryLeaseOptions{Owner=owner,Duration=duration??TimeSpan.FromMinutes(15)};options.Validate();
        var documents=new ProcessStepClaimHelper(connectionString).ClaimBatchCore(source,target,batchSize,false,DocumentState.Completed,null,null,true,options);
        // The file check runs after the claim, so missing documents already hold options.Token at
        // the target step in Processing. The transition below expects exactly those values.
        var missing=documents.Where(d=>!File.Exists(d.FullPath)).Select(d=>d.Id).ToArray();
        // Blocks on the asynchronous transition, so the reservation is returned only after missing
        // documents are marked Error.
        if(missing.Length!=0)new WorkflowDocumentRepository(inventory,Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowDocumentRepository>.Instance).TransitionDocumentsAsync(new WorkflowTransitionRequest{DocumentIds=missing,ExpectedProcessStepId=target,ExpectedState=DocumentState.Processing,ExpectedLeaseToken=options.Token,ToState=DocumentState.Error,ChangedBy=owner,Note="Reserved inventory file is missing."}).GetAwaiter().GetResult();
        return new InventoryReservation(options.Token,[..documents.Where(d=>!missing.Contains(d.Id))]);
    }
    public LeasedDocumentBatch Activate(Guid reservationToken,IReadOnlyCollection<long> documentIds,string owner,TimeSpan? duration=null)
    {
        // Duplicates are removed before the count check, so 1 to 5000 distinct ids are accepted.
        // An empty token or an out-of-range count throws before any database work.
        var options=new InventoryLeaseOptions{Owner=owner,Duration=duration??TimeSpan.FromMinutes(5)};options.Validate();var ids=documentIds.Distinct().ToArray();if(reservationToken==Guid.Empty||ids.Length<1||ids.Length>5000)throw new ArgumentException("Invalid inventory reservation.");
        using var db=new SqlDbContext(InventoryDatabase.Configure(new DbContextOptionsBuilder<SqlDbContext>(),connectionString).Options);
        using var transaction=db.Database.BeginTransaction(IsolationLevel.ReadCommitted);
        InventoryWriteLock.Acquire(db);
        // A lease is renewed with the new token, owner and expiry only if it still carries the old
        // token, is unexpired, its document is in state 2 and the document sits at the lease's
        // target step. The RETURNING rows feed the all-or-nothing check below.
        var rows=db.Database.SqlQueryRaw<ActivatedRow>("UPDATE \"DocumentProcessingLeases\" l SET \"Token\"=@newToken,\"Owner\"=@owner,\"ExpiresAt\"=timezone('UTC',clock_timestamp())+@duration\r\nFROM \"Documents\" d WHERE d.\"Id\"=l.\"DocumentId\" AND l.\"Token\"=@oldToken\r\n  AND l.\"ExpiresAt\">timezone('UTC',clock_timestamp()) AND d.\"State\"=2 AND d.\"ProcessStepId\"=l.\"TargetProcessStepId\"\r\n  AND l.\"DocumentId\"=ANY(@ids)\r\nRETURNING l.\"DocumentId\" AS \"Id\",l.\"TargetProcessStepId\" AS \"Step\"",new NpgsqlParameter("newToken",options.Token),new NpgsqlParameter("oldToken",reservationToken),new NpgsqlParameter("owner",owner),new NpgsqlParameter("duration",options.Duration),new NpgsqlParameter("ids",ids)).ToList();
        // Throwing here happens before Commit, so disposing the transaction rolls back every
        // renewed lease. For example, 10 requested ids with 9 returned rows throws, and so do rows
        // spanning two target steps.
        if(rows.Count!=ids.Length||rows.Select(d=>d.Step).Distinct().Count()!=1)throw new InvalidOperationException("Inventory reservation expired, was already activated, or no longer owns all requested documents.");
        transaction.Commit();return new LeasedDocumentBatch(connectionString,options,rows[0].Step,[.. rows.Select(d=>new ClaimedDocumentResult{Id=d.Id,ClaimToken=options.Token})]);
    }
    public LeasedDocumentBatch Claim(long sourceStep,long targetStep,int batchSize,string owner,bool smallestFirst=false,DocumentState sourceState=DocumentState.Completed,TimeSpan? duration=null,List<string>? extensions=null)
    {
        // Processing documents are refused because a direct claim cannot take them over; only
        // expiry recovery can.
        if(sourceState==DocumentState.Processing)throw new ArgumentException("A processing claim cannot be re-leased without expiry recovery.");
        var options=new InventoryLeaseOptions{Owner=owner,Duration=duration??TimeSpan.FromMinutes(5)};options.Validate();
        var documents=new ProcessStepClaimHelper(connectionString).ClaimBatchCore(sourceStep,targetStep,batchSize,smallestFirst,sourceState,extensions,null,false,options);
        return new LeasedDocumentBatch(connectionString,options,targetStep,documents);
    }
}
