/*
 * Inventory query targets; None is zero and so the default target.
 */
namespace Brateria.Enterprise.Portal.Data.Inventory
{
    public enum InventoryQueryTargetType
    {
        None,
        Document,
        DocumentFolder
    }
}
