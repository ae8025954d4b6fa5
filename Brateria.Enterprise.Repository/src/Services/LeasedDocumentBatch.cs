/*
 * Holds a batch of claimed documents under one lease token and keeps that lease alive until every
 * document is finished or the batch is disposed. A background heartbeat renews the lease rows
 * every third of the lease duration. CompleteAsync and SaveCompletedChangesAsync write each
 * document's final state and then remove it from the pending set. One semaphore serializes the
 * heartbeat with both completion paths, so the pending set and the renewal count stay consistent.
 * A rejected renewal, lease check or completion cancels LeaseLost, and every later call then
 * throws.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using Brateria.Enterprise.Repository.Repositories;
namespace Brateria.Enterprise.Repository.Services;
public sealed class LeasedDocumentBatch:IAsyncDisposable {
 /// <summary>
 /// pending starts as every claimed id and shrinks as documents finish; the heartbeat expects
 /// exactly that many lease rows to renew, and step is the process step id the documents must still
 /// be on.
 /// </summary>
 readonly string connectionString;readonly InventoryLeaseOptions options;readonly long step;readonly HashSet<long> pending;readonly Task heartbeat;
 public IReadOnlyList<ClaimedDocumentResult> Documents{get;}
 public Guid Token=>options.Token;
 public CancellationToken LeaseLost=>lost.Token;
 public Exception? HeartbeatFailure{get;private set;}
 readonly SemaphoreSlim mutex=new(1,1);
 /// <summary>
 /// stop ends the heartbeat and marks the batch as disposed; lost is the signal exposed to callers
 /// through LeaseLost.
 /// </summary>
 readonly CancellationTokenSource stop=new(),lost=new();
 internal LeasedDocumentBatch(string connectionString,InventoryLeaseOptions options,long step,List<ClaimedDocumentResult> rows){
  this.connectionString=connectionString;this.options=options;this.step=step;Documents=rows;pending=rows.Select(r=>r.Id).ToHashSet();
  // An empty claim has no lease rows to renew, so no heartbeat is started.
  heartbeat=rows.Count==0?Task.CompletedTask:HeartbeatLoop();
 }
 /// <summary>
 /// Each call builds a fresh context on this batch's connection string, and the caller owns and
 /// disposes it.
 /// </summary>
 SqlDbContext Context()=>new(InventoryDatabase.Configure(new DbContextOptionsBuilder<SqlDbContext>(),connectionString).Options);

 /// <summary>Saves changes produced for completed documents only. A rejected lease marks the whole batch as lost.</summary>
 public async Task SaveCompletedChangesAsync(SqlDbContext db,IReadOnlyCollection<long> documentIds,CancellationToken ct=default){
  // The caller's context is checked against this batch's connection string. Duplicate ids are
  // collapsed so the lease-row count compared later matches distinct documents.
  InventoryDatabase.RequireSameDatabase(connectionString,db.Database.GetConnectionString());long[] ids=[.. documentIds.Distinct()];
  await mutex.WaitAsync(ct);try{ObjectDisposedException.ThrowIf(stop.IsCancellationRequested,this);LeaseLost.ThrowIfCancellationRequested();
   if(ids.Length==0||ids.Any(id=>!pending.Contains(id)))throw new InvalidOperationException("Update is outside the active lease batch.");
   var docEntries=db.ChangeTracker.Entries<Document>().Where(e=>ids.Contains(e.Entity.Id)).ToArray();
   // Every supplied id needs a tracked Document that is Modified, has a changed State, and is no
   // longer Processing; for example, with ids {5,7} and only 5 tracked, the lengths are 1 and 2,
   // so the call throws.
   if(docEntries.Length!=ids.Length || docEntries.Any(e=>e.Entity.State==DocumentState.Processing || e.State!=EntityState.Modified || !e.Property(d=>d.State).IsModified))
    throw new InvalidOperationException("Inventory save must finish every supplied document.");
   // Row state and lease validity must share one transaction.
   foreach(var e in db.ChangeTracker.Entries().Where(e=>e.State is EntityState.Added or EntityState.Modified or EntityState.Deleted)){
    // Maps each changed entity to its owning document id; any other entity type maps to 0.
    var id=e.Entity is Document d?d.Id:e.Entity is DocumentProperties p?p.DocumentId:e.Entity is DocumentStatusHistory h?h.DocumentId:0;
    // Added or deleted Document entries are rejected; only modifications to the leased documents
    // may be saved.
    if(!ids.Contains(id)||e.Entity is Document&&e.State!=EntityState.Modified)throw new InvalidOperationException("Tracked changes must belong exclusively to the completed lease documents, properties and history.");
   }
   await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
   await InventoryWriteLock.AcquireAsync(db,ct);
   // A failed lease check marks the whole batch as lost before rethrowing.
   try{await InventoryPostgres.RequireLeaseAsync(db,ids,Token,step,ct);}catch{lost.Cancel();throw;}
   // Passing false keeps the tracker's pending state, so a rollback further down leaves the
   // entries intact; they are accepted only after commit.
   await db.SaveChangesAsync(false,ct);
   // Only unexpired lease rows for this token are removed; with 3 ids and one expired lease the
   // count is 2, and the transaction is disposed uncommitted.
   int claims=await db.Database.ExecuteSqlRawAsync("DELETE FROM \"DocumentProcessingLeases\" WHERE \"Token\"=@token AND \"DocumentId\"=ANY(@ids) AND \"ExpiresAt\">timezone('UTC',clock_timestamp())",new object[]{new Npgsql.NpgsqlParameter("token",Token),new Npgsql.NpgsqlParameter("ids",ids)},ct);
   if(claims!=ids.Length){lost.Cancel();throw new InvalidOperationException("Lease expired while saving; all changes were rolled back.");}
   // Removing the ids from pending stops the heartbeat from expecting their lease rows.
   await tx.CommitAsync(ct);db.ChangeTracker.AcceptAllChanges();pending.ExceptWith(ids);
  }finally{mutex.Release();}
 }

 /// <summary>Persists a terminal state for documents still held by this lease. Throws when the caller has lost the lease.</summary>
 public async Task<int> CompleteAsync(IReadOnlyCollection<long> ids,DocumentState state=DocumentState.Completed,CancellationToken cancellationToken=default){
  // Processing is the in-flight state, so it cannot be used as a completion state.
  if(state==DocumentState.Processing)throw new ArgumentException("Completion must leave Processing.");
  var unique=ids.Distinct().ToArray();
  await mutex.WaitAsync(cancellationToken);try{
   ObjectDisposedException.ThrowIf(stop.IsCancellationRequested,this);LeaseLost.ThrowIfCancellationRequested();
   if(unique.Any(id=>!pending.Contains(id)))throw new ArgumentException("Document does not belong to the unfinished lease batch.");
   await using var db=Context();
   // The transition is conditioned on the expected step, Processing state and lease token, so a
   // document whose lease was replaced is not counted in affected.
   int affected=await new WorkflowDocumentRepository(db,Microsoft.Extensions.Logging.Abstractions.NullLogger<WorkflowDocumentRepository>.Instance).TransitionDocumentsAsync(new(){DocumentIds=unique,ExpectedProcessStepId=step,ExpectedState=DocumentState.Processing,ExpectedLeaseToken=Token,ToState=state,ChangedBy=options.Owner,UpdateProcessedAt=true},cancellationToken);
   // Any shortfall means at least one lease no longer matched, and the batch is treated as lost.
   if(affected!=unique.Length){lost.Cancel();throw new InvalidOperationException("Lease expired or was replaced; completion was rejected for one or more documents.");}
   pending.ExceptWith(unique);return affected;
  }finally{mutex.Release();}
 }
 async Task HeartbeatLoop(){
  // With a 30-second lease, the wait is 10 seconds between renewals. The loop exits once pending
  // is empty, and a cancellation caused by stop is swallowed. Any other failure is recorded in
  // HeartbeatFailure and cancels lost.
  try{while(true){await Task.Delay(options.Duration/3,stop.Token);await mutex.WaitAsync(stop.Token);try{if(pending.Count==0)break;await using var db=Context();await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,stop.Token);await InventoryWriteLock.AcquireAsync(db,stop.Token);
    // Renews only unexpired rows with this token and owner whose documents still carry the state
    // value tested here, sit on this step, and match the lease's target step.
    int renewed=await db.Database.ExecuteSqlRawAsync("UPDATE \"DocumentProcessingLeases\" l SET \"ExpiresAt\"=timezone('UTC',clock_timestamp())+@duration\r\nFROM \"Documents\" d WHERE d.\"Id\"=l.\"DocumentId\" AND l.\"Token\"=@token AND l.\"Owner\"=@owner\r\n AND l.\"ExpiresAt\">timezone('UTC',clock_timestamp()) AND d.\"State\"=2 AND d.\"ProcessStepId\"=@step AND d.\"ProcessStepId\"=l.\"TargetProcessStepId\"",new object[]{new Npgsql.NpgsqlParameter("duration",options.Duration),new Npgsql.NpgsqlParameter("token",Token),new Npgsql.NpgsqlParameter("owner",options.Owner),new Npgsql.NpgsqlParameter("step",step)},stop.Token);
     // A count mismatch throws before commit, so no partial renewal is kept.
     if(renewed!=pending.Count)throw new InvalidOperationException("Lease heartbeat lost ownership.");await tx.CommitAsync(stop.Token);}
   finally{mutex.Release();}}}catch(OperationCanceledException)when(stop.IsCancellationRequested){}catch(Exception e){HeartbeatFailure=e;lost.Cancel();}
 }
 /// <summary>
 /// Acquiring and releasing the mutex waits for any running save or completion to finish before
 /// lost is cancelled.
 /// </summary>
 public async ValueTask DisposeAsync(){stop.Cancel();await heartbeat;await mutex.WaitAsync();mutex.Release();lost.Cancel();}
}
