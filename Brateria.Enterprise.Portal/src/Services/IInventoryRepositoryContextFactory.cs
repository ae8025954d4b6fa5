/*
 * Exposes the current repository and creates a SqlDbContext of Repository.Data, not the main
 * database's context type.
 */
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Data;

namespace Brateria.Enterprise.Portal.Services;

public interface IInventoryRepositoryContextFactory
{
    InventoryRepositoryItem CurrentRepository { get; }

    SqlDbContext CreateDbContext();
}
