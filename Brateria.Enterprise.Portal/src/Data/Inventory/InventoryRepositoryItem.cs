/*
 * Pairs a repository's display name with its connection string.
 */
namespace Brateria.Enterprise.Portal.Data.Inventory;

public sealed class InventoryRepositoryItem
{
    public string Name { get; set; } = string.Empty;
    public string ConnectionString { get; set; } = string.Empty;
}
