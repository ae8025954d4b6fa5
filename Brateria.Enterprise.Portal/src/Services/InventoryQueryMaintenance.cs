/*
 * Runs a background loop that, until the host stops, visits every repository in the catalog and
 * maintains its inventory queries, then waits a minute. Each repository gets its own database
 * context and is skipped when the InventoryQueryOperations table is absent. Otherwise, queries are
 * recovered and files cleaned up through InventoryQueryRepository. Errors are logged per
 * repository, so one failing database does not stop the rest of the pass.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Portal.Services
{
    public sealed class InventoryQueryMaintenance : BackgroundService
    {
        private readonly IInventoryRepositoryCatalog catalog;
        private readonly IOptions<InventoryQueryOptions> options;
        private readonly ILogger<InventoryQueryMaintenance> logger;

        public InventoryQueryMaintenance(
            IInventoryRepositoryCatalog catalog,
            IOptions<InventoryQueryOptions> options,
            ILogger<InventoryQueryMaintenance> logger)
        {
            this.catalog = catalog;
            this.options = options;
            this.logger = logger;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            while (!stoppingToken.IsCancellationRequested)
            {
                foreach (var repository in catalog.Repositories)
                {
                    try
                    {
                        // A fresh context is opened per repository on each pass. await using
                        // disposes it and the command at the end of each iteration, including on
                        // continue.
                        await using var database = InventoryDatabase.Create(repository.ConnectionString);
                        await database.Database.OpenConnectionAsync(stoppingToken);
                        await using var command = database.Database.GetDbConnection().CreateCommand();
                        // to_regclass returns null rather than raising an error for an unknown
                        // relation, so this tests whether the table exists. The inner double
                        // quotes keep the mixed-case name case-sensitive.
                        command.CommandText = "SELECT to_regclass('\"InventoryQueryOperations\"') IS NOT NULL";
                        if (!(bool)(await command.ExecuteScalarAsync(stoppingToken))!) continue;
                        var queries = new InventoryQueryRepository(
                            database, "maintenance", repository.Name, this.options.Value);
                        await queries.RecoverAsync(stoppingToken);
                        var cleanup = await queries.CleanupFilesAsync(ct: stoppingToken);
                        // Failed cleanups are only logged as a warning here; the next pass tries
                        // cleanup again.
                        if (cleanup.Failed > 0) logger.LogWarning(
                            "Inventory {Repository}: {Count} file cleanup failures remain retryable",
                            repository.Name, cleanup.Failed);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        // Only cancellation from host shutdown ends the service. An
                        // OperationCanceledException from any other source falls through to the
                        // general handler and is logged.
                        return;
                    }
                    catch (Exception exception)
                    {
                        logger.LogError(exception, "Inventory Query maintenance failed for {Repository}", repository.Name);
                    }
                }

                // The delay starts after a pass ends, so pass start times are at least a minute
                // apart. Cancelling during shutdown throws OperationCanceledException out of
                // ExecuteAsync.
                await Task.Delay(TimeSpan.FromMinutes(1), stoppingToken);
            }
        }
    }
}
