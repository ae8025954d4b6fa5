/*
 * Serializable enum naming five inventory operations, each carrying a readable label in its
 * Description attribute.
 */
using System;
using System.ComponentModel;

namespace Brateria.Enterprise.Activities.Inventory.Settings;

[Serializable]
public enum InventoryActions
{
    /// <summary>
    /// Values are implicit, numbered 0 to 4 in declaration order, so inserting or reordering
    /// members renumbers the later ones.
    /// </summary>
    [Description("Fast inventory")]
    InventoryFast,

    [Description("Update inventory")]
    InventoryUpdate,

    [Description("Prepare selection-list validation")]
    SelectionListValidationPrepare,

    [Description("Apply confirmed selection-list result")]
    SelectionListValidationApplyResult,

    [Description("Calculate folder content hashes")]
    FolderContentHashes,
}
