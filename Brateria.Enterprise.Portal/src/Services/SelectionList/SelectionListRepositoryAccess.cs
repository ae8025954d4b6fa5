/*
 * Bundles an inventory with its connection string, actor and granted labels, and opens a context
 * on that connection.
 */
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListRepositoryAccess(SelectionListInventory Inventory, string ConnectionString, int UserId, string Actor, string[] Labels)
{
    public SqlDbContext Open()
    {
        return InventoryDatabase.Create(ConnectionString);
    }

    public bool Allows(string label)
    {
        // Matching is exact and case-sensitive, and a blank label is always refused.
        return !string.IsNullOrWhiteSpace(label) && Labels.Contains(label, StringComparer.Ordinal);
    }
}
