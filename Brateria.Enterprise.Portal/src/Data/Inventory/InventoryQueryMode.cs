/*
 * Two inventory query modes; Filters, being first, is the default value.
 */
namespace Brateria.Enterprise.Portal.Data.Inventory
{
    public enum InventoryQueryMode
    {
        Filters,
        SavedQuery
    }
}
