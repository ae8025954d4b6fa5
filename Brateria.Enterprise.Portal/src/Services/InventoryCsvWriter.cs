/*
 * Streams the result of a ticket's stored select query into a destination stream as CSV.
 * WriteAsync wraps the ticket's connection string in a private context factory and gives it, with
 * the injected logger, to an InventoryService, which runs the query with the ticket's parameters
 * and writes the output.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Repositories;

namespace Brateria.Enterprise.Portal.Services
{
    public sealed class InventoryCsvWriter : IInventoryCsvWriter
    {
        private readonly ILogger<WorkflowDocumentRepository> logger;

        public InventoryCsvWriter(ILogger<WorkflowDocumentRepository> logger) => this.logger = logger;

        public async Task WriteAsync(InventoryQueryExportTickets.Ticket ticket, Stream destination, CancellationToken cancellationToken)
        {
            var context = new ExportContext(ticket.ConnectionString);
            var service = new InventoryService(context, logger);
            await service.StreamSelectQueryCsvAsync(ticket.Query, destination, ticket.Parameters, cancellationToken);
        }

        private sealed class ExportContext : IInventoryRepositoryContextFactory
        {
            private readonly string connectionString;

            public ExportContext(string connectionString) => this.connectionString = connectionString;
            /// <summary>
            /// Each read builds a new item that carries only the connection string, with every
            /// other property left at its default.
            /// </summary>
            public InventoryRepositoryItem CurrentRepository => new InventoryRepositoryItem { ConnectionString = connectionString };
            public SqlDbContext CreateDbContext() => InventoryDatabase.Create(connectionString);
        }
    }
}
