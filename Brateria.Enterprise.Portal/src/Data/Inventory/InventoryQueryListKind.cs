/*
 * Kinds of list an inventory query carries; None is the default.
 */
namespace Brateria.Enterprise.Portal.Data.Inventory
{
    public enum InventoryQueryListKind
    {
        None,
        States,
        ProcessStepIds,
        ProcessStepNames,
        CollectionIds,
        TagIds,
        AccessLabels
    }
}
