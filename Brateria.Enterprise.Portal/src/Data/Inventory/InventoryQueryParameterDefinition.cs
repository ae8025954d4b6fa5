/*
 * Holds one query parameter's name, NULL allowance and list kind.
 */
namespace Brateria.Enterprise.Portal.Data.Inventory;

internal sealed record InventoryQueryParameterDefinition(
    string Name,
    bool AllowNull,
    InventoryQueryListKind ListKind = InventoryQueryListKind.None);
