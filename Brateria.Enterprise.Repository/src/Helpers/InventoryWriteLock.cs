/*
 * Serializes Inventory writes with a PostgreSQL advisory lock scoped to the transaction, and
 * refuses to take it outside an explicit transaction. RequireUnleased blocks id-only updates to
 * documents that hold a processing lease.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Helpers;

/// <summary>Transaction-scoped Inventory serialization; PostgreSQL releases it at commit/rollback.</summary>
public static class InventoryWriteLock
{
    private const string Sql = "SELECT pg_advisory_xact_lock(641987226033)";
    public static void Acquire(SqlDbContext context)
    {
        RequireTransaction(context);
        context.Database.ExecuteSqlRaw(Sql);
    }
    public static Task AcquireAsync(SqlDbContext context,CancellationToken cancellationToken=default)
    {
        RequireTransaction(context);
        return context.Database.ExecuteSqlRawAsync(Sql,cancellationToken);
    }
    /// <summary>
    /// Without a transaction the lock would be released as soon as the statement ends.
    /// </summary>
    private static void RequireTransaction(SqlDbContext context)
    {
        if(context.Database.CurrentTransaction is null)
            throw new InvalidOperationException("Inventory write locks require an explicit transaction.");
    }
    public static void RequireUnleased(SqlDbContext context,IReadOnlyCollection<long> ids)
    {
        // The explicit expression type binds the Queryable Any, so the check runs in SQL; an empty
        // ids collection never throws.
        bool leased=context.Set<DocumentProcessingLease>().Any(
            (Expression<Func<DocumentProcessingLease,bool>>)(x=>ids.Contains(x.DocumentId)));
        if(leased) throw new InvalidOperationException(
            "An ID-only Inventory update cannot change a leased document. Complete through the original lease token.");
    }
}
