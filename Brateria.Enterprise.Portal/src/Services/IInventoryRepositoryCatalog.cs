/*
 * Declares a read-only repository list, an any-exist flag, and a nullable lookup by name.
 */
using Brateria.Enterprise.Portal.Data.Inventory;

namespace Brateria.Enterprise.Portal.Services;

public interface IInventoryRepositoryCatalog
{
    IReadOnlyList<InventoryRepositoryItem> Repositories { get; }

    bool HasRepositories { get; }

    InventoryRepositoryItem? Find(string? name);
}
