/*
 * Entity classes that tie tenants and roles to selection-list inventories. An inventory belongs to
 * one tenant, and a SecurityRoleInventory grants one role access to one inventory, keyed by RoleId
 * and InventoryId. A SecurityRoleInventoryLabel narrows that grant to single InventoryAccessLabel
 * entries, repeating RoleId and InventoryId so it can point back at its parent grant next to its
 * LabelId.
 */
using System;
using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures
{
    public class SelectionListInventory
    {
        public Guid Id { get; set; }
        public string RepositoryName { get; set; }
        public int TenantId { get; set; }
        public Guid ConfigId { get; set; }
        public Guid ProfileId { get; set; }
        public bool IsEnabled { get; set; }
        public bool AccessLabelsInitialized { get; set; }

        public virtual Tenants Tenant { get; set; }
        /// <summary>
        /// Starts as an empty list, so grants can be added to a new object without a null check.
        /// </summary>
        public virtual ICollection<SecurityRoleInventory> RoleGrants { get; set; } = new List<SecurityRoleInventory>();
    }

    public class SecurityRoleInventory
    {
        public int RoleId { get; set; }
        public Guid InventoryId { get; set; }

        public virtual SecurityRole Role { get; set; }
        public virtual SelectionListInventory Inventory { get; set; }
        /// <summary>
        /// Also starts empty; a grant with no label entries still exists as a role-to-inventory
        /// link.
        /// </summary>
        public virtual ICollection<SecurityRoleInventoryLabel> LabelGrants { get; set; } = new List<SecurityRoleInventoryLabel>();
    }

    public class InventoryAccessLabel
    {
        public Guid Id { get; set; }
        public Guid InventoryId { get; set; }
        public string Name { get; set; }
        public virtual SelectionListInventory Inventory { get; set; }
    }

    public class SecurityRoleInventoryLabel
    {
        public int RoleId { get; set; }
        public Guid InventoryId { get; set; }
        public Guid LabelId { get; set; }

        public virtual SecurityRoleInventory Grant { get; set; }
        public virtual InventoryAccessLabel Label { get; set; }
    }
}
