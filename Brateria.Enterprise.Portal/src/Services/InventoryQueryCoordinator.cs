/*
 * Coordinates inventory selection queries and bulk actions per request, each against the database
 * named by the caller's connection string. Most public methods first check view access through a
 * fresh DI scope. They then open a database context from the connection string and hand the work
 * to an InventoryQueryRepository built for the user and a hash of that string. Selections are
 * passed around as an id plus a version. Operations are prepared from a selection, then executed
 * with a callback that re-authorizes each action. Targets for filling a selection are streamed
 * from a separate read-only connection.
 */
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Linq;
using NpgsqlTypes;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using System.Security.Claims;
using System.Security.Cryptography;
using System.Text;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Portal.Services.SelectionList;

namespace Brateria.Enterprise.Portal.Services;

public sealed class InventoryQueryCoordinator
{
    /// <summary>
    /// Used to create short-lived scopes so scoped access and label services can be resolved from
    /// this long-lived coordinator.
    /// </summary>
    private readonly IServiceScopeFactory scopes;
    private readonly IOptions<InventoryQueryOptions> options;
    private readonly IInventoryRepositoryCatalog catalog;
    /// <summary>
    /// Optional; when null, ExecuteAsync skips resolving an inventory and no deleted ids are
    /// reported to a page cache.
    /// </summary>
    private readonly SelectionListPageCache pageCache;
    public InventoryQueryCoordinator(
        IServiceScopeFactory scopes,
        IOptions<InventoryQueryOptions> options,
        IInventoryRepositoryCatalog catalog,
        SelectionListPageCache pageCache = null)
    { this.scopes=scopes; this.options=options; this.catalog=catalog; this.pageCache=pageCache; }
    /// <summary>
    /// Parses the string with NpgsqlConnectionStringBuilder and hashes the builder's rendering of
    /// it rather than the raw text. The result is SHA-256 as uppercase hex, always 64 characters,
    /// so it can identify a database without storing its credentials.
    /// </summary>
    static string Key(string connection)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(new Npgsql.NpgsqlConnectionStringBuilder(connection).ConnectionString)));
    /// <summary>
    /// Each call builds a new repository bound to the given context, so it lives no longer than
    /// that context.
    /// </summary>
    InventoryQueryRepository Repository(SqlDbContext db, ClaimsPrincipal user, string connection)
        => new(db, InventoryQueryExportTickets.UserKey(user), Key(connection), options.Value);
    /// <summary>
    /// The view check runs for every call. Label validation runs only for AddLabel or RemoveLabel,
    /// and it reads InventoryId and LabelId with .Value, so those actions must carry both ids. A
    /// null action only gets the view check.
    /// </summary>
    async Task Authorize(ClaimsPrincipal user, InventoryQueryActionSettings action,
        CancellationToken ct, string connection = null)
    { using var scope=scopes.CreateScope();
      if(!await scope.ServiceProvider.GetRequiredService<IInventoryExportAccess>().CanViewAsync(user))
          throw new UnauthorizedAccessException();
      // The null-conditional makes a null action fall through to no label check instead of
      // throwing.
      if(action?.Action is InventoryQueryAction.AddLabel
          or InventoryQueryAction.RemoveLabel)
          await scope.ServiceProvider.GetRequiredService<InventoryAccessLabelService>()
              .ValidateBulkAsync(user,action.InventoryId.Value,action.LabelId.Value,
                  action.LabelName,ct,connection);
    }

    public async Task<InventoryQueryActionSettings> LabelActionAsync(
        ClaimsPrincipal user,Guid inventoryId,Guid labelId,bool remove,
        CancellationToken ct)
    { using var scope=scopes.CreateScope();
      // The label name is not taken from the caller but comes from the validation result. The
      // returned settings are later checked again by Authorize.
      var labelName=await scope.ServiceProvider.GetRequiredService<InventoryAccessLabelService>()
          .ValidateBulkAsync(user,inventoryId,labelId,null,ct,null);
      return new(remove ? InventoryQueryAction.RemoveLabel : InventoryQueryAction.AddLabel,
          InventoryId:inventoryId,LabelId:labelId,LabelName:labelName);
    }
    public async Task<InventorySelection> CreateAsync(ClaimsPrincipal user,string connection,
        int kind,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).CreateSelectionAsync(kind,ct); }
    public async Task<InventorySelection> ChangeAsync(ClaimsPrincipal user,string connection,
        InventorySelection selection,long[] ids,bool selected,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).ChangeSelectionAsync(selection.Id,
          selection.Version,ids,selected,ct); }
    public async Task<HashSet<long>> PageAsync(ClaimsPrincipal user,string connection,
        Guid id,IEnumerable<long> ids,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).SelectedPageAsync(id,ids,ct); }
    public async Task<InventorySelection> CopyAsync(ClaimsPrincipal user,string connection,
        InventorySelection selection,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).CopySelectionAsync(selection.Id,selection.Version,ct); }
    public async Task<InventorySelection> AllAsync(ClaimsPrincipal user,string connection,
        InventorySelection selection,string query,IReadOnlyList<string> columns,
        IReadOnlyCollection<InventoryQueryParameterValue> parameters,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      // The target stream is enumerated by the repository, so the second connection is opened only
      // when FillSelectionAsync starts reading.
      return await Repository(db,user,connection).FillSelectionAsync(
          selection.Id,selection.Version,ReadTargets(connection,query,columns,parameters,ct),ct); }
    static async IAsyncEnumerable<long> ReadTargets(string connection,string query,
        IReadOnlyList<string> columns,IReadOnlyCollection<InventoryQueryParameterValue>
        parameters,[EnumeratorCancellation] CancellationToken ct)
    {
        // Uses its own connection, separate from the repository's context, so the user query runs
        // in an isolated transaction.
        await using var db=new Npgsql.NpgsqlConnection(connection);
        await db.OpenAsync(ct);
        // Repeatable read gives all rows of the query one consistent snapshot.
        await using var transaction=await db.BeginTransactionAsync(
            System.Data.IsolationLevel.RepeatableRead,ct);
        // Makes the transaction read only and sets a server-side 120 s statement limit. This
        // matches the 120 s client CommandTimeout below.
        await using(var readOnly=new Npgsql.NpgsqlCommand(
            "SET TRANSACTION READ ONLY; SET LOCAL statement_timeout='120s'",
            db,transaction)) await readOnly.ExecuteNonQueryAsync(ct);
        await using var command=new Npgsql.NpgsqlCommand(
            InventoryQuerySqlHelper.PrepareTargetQuery(query,columns),db,transaction)
            { CommandTimeout=120 };
        // A null parameter collection is treated as empty. A null value is sent as DBNull, and the
        // Npgsql type is set only when one is given.
        foreach(var p in parameters ?? [])
        { var parameter=new Npgsql.NpgsqlParameter(p.Name,(object)p.Value ?? DBNull.Value);
          if(p.DbType is { } type) parameter.NpgsqlDbType=type;
          command.Parameters.Add(parameter); }
        await using var reader=await command.ExecuteReaderAsync(
            System.Data.CommandBehavior.SequentialAccess,ct);
        // Only the first column is read, as a 64-bit id. Rows with NULL there are skipped rather
        // than failing the stream.
        while(await reader.ReadAsync(ct))
            if(!reader.IsDBNull(0)) yield return reader.GetInt64(0);
    }

    public async Task<InventoryOperation> PrepareAsync(ClaimsPrincipal user,string connection,
        InventorySelection selection,InventoryQueryActionSettings action,CancellationToken ct)
    { await Authorize(user,action,ct,connection); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).PrepareAsync(
          selection.Id,selection.Version,action,ct); }
    public async Task<InventoryOperation> ExecuteAsync(ClaimsPrincipal user,string connection,
        Guid operation,Action<InventoryOperation> progress,CancellationToken ct)
    { await using var db=InventoryDatabase.Create(connection);
      Guid inventoryId=Guid.Empty;
      // The inventory id is resolved only when a page cache exists and a catalog entry's
      // connection hashes the same as this one. Otherwise it stays Guid.Empty.
      if(pageCache != null)
      {
          var item=catalog.Repositories.FirstOrDefault(x => Key(x.ConnectionString)==Key(connection));
          if(item != null)
          {
              using var scope=scopes.CreateScope();
              (inventoryId,_)=await scope.ServiceProvider.GetRequiredService<InventoryAccessLabelService>()
                  .OptionsForRepositoryAsync(user,item.Name,ct);
          }
      }
      return await Repository(db,user,connection).ExecuteAsync(operation,
          (action,token)=>Authorize(user,action,token,connection),progress,ct,
          ids=>
          {
              // Ids reported as deleted are removed from cached pages only for a resolved
              // inventory.
              if(inventoryId != Guid.Empty) pageCache?.CloseDeleted(inventoryId,ids);
          }); }
    public async Task<InventoryOperation> ReadAsync(ClaimsPrincipal user,string connection,
        Guid operation,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      return await Repository(db,user,connection).ReadOperationAsync(operation,ct); }
    public async Task<InventoryOperation> LatestAsync(ClaimsPrincipal user,string connection,CancellationToken ct)
    { await Authorize(user,null,ct); await using var db=InventoryDatabase.Create(connection);
      // RecoverAsync is awaited first on the same repository, before the latest operation is read.
      var repository=Repository(db,user,connection); await repository.RecoverAsync(ct);
      return await repository.LatestOperationAsync(ct); }
    public async Task<string> ReportQueryAsync(ClaimsPrincipal user,string connection,
        Guid operation,CancellationToken ct)
    { await ReadAsync(user,connection,operation,ct);
      // Returns SQL text without running it. It unions operation targets with Status 2, labelled
      // Document when TargetKind is 1 and Folder otherwise, with file cleanup rows in state 2 or
      // 3. The Guid is inlined in its D format, for example 8-4-4-4-12 hex digits.
      return $"SELECT CASE WHEN \"TargetKind\"=1 THEN 'Document' ELSE 'Folder' END AS \"Type\", \"TargetId\"::text AS \"Id\", ''::text AS \"Bestand\", \"Reason\" AS \"Reden\"\r\nFROM \"InventoryQueryOperationTargets\" WHERE \"OperationId\"='{operation:D}'::uuid AND \"Status\"=2\r\nUNION ALL SELECT 'Bestand',\"DocumentId\"::text,\"Path\",\"Error\" FROM \"InventoryQueryFileCleanup\"\r\nWHERE \"OperationId\"='{operation:D}'::uuid AND \"State\" IN(2,3)"; }
    public async Task<InventoryQueryRepository.CleanupResult> CleanupAsync(
        string connection,Guid operation,CancellationToken ct)
    { await using var db=InventoryDatabase.Create(connection);
      // Takes no user and runs no Authorize; the repository is created with the fixed user key
      // "cleanup" and the hashed connection.
      return await new InventoryQueryRepository(db,"cleanup",Key(connection),options.Value)
          .CleanupFilesAsync(operation,ct); }
}
