/*
 * Creates a new SqlDbContext for the repository the shared selection points to. The connection
 * string is read at each call, so changing the selection affects the next context created.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Data;

namespace Brateria.Enterprise.Portal.Services;

public sealed class InventoryRepositoryContextFactory : IInventoryRepositoryContextFactory
{
    private readonly InventoryRepositorySelection _selection;

    public InventoryRepositoryContextFactory(InventoryRepositorySelection selection)
    {
        _selection = selection;
    }

    /// <summary>
    /// The exception is raised only when the catalog is empty, since the selection otherwise falls
    /// back to the first entry.
    /// </summary>
    public InventoryRepositoryItem CurrentRepository => _selection.CurrentRepository
        ?? throw new InvalidOperationException("NoInventoryRepositories");

    public SqlDbContext CreateDbContext()
    {
        DbContextOptions<SqlDbContext> options = InventoryDatabase
            .Configure(new DbContextOptionsBuilder<SqlDbContext>(), CurrentRepository.ConnectionString)
            .Options;

        return new SqlDbContext(options);
    }
}
