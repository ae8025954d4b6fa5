using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// TenantId here is a nullable integer, unlike the string TenantId on groups and users.
    /// InventoryGrants starts as an empty list, but GroupRoles, UserRoles and Claims stay null
    /// until assigned.
    /// </summary>
    public class SecurityRole
    {
        //gets or sets the role internal identifier
        [Key]
        public int Id { get; set; }

        //gets or sets the role name
        [Required]
        public string Name { get; set; }

        //gets or sets the nomalized name - use for search or to enforce uniqueness 
        [Required]
        public string NormalizedName { get; set; }

        //determines whether to use the node permissions for authorization 
        //not used anymore and there to maintain backward compatibility 
        public RoleTypes RoleType { get; set; }

        //gets or sets the tenant id
        public int? TenantId { get; set; }

        //gets or sets inventory access labels
        public string InventoryAccessLabel { get; set; }

        //gets or sets a reference to the tenant
        public virtual Tenants Tenant { get; set; }

        //gets or sets the external system id 
        public System.Guid? ExternalSystemId { get; set; }

        // navigation property back to ExternalSystems
        public virtual ExternalSystems ExternalSystem { get; set; }

        //gets or sets a collection of groups for which the role belons
        public virtual ICollection<SecurityGroupRole> GroupRoles { get; set; }

        //gets or sets a collection of users for which the role belons
        public virtual ICollection<SecurityUserRole> UserRoles { get; set; }

        //gets or sets a collection of clains for which the role belons
        public virtual ICollection<SecurityRoleClaim> Claims { get; set; }

        // Inventory grants (replaces Features + InventoryPermissions blob)
        public virtual ICollection<SecurityRoleInventory> InventoryGrants { get; set; } = new List<SecurityRoleInventory>();
    }

    /// <summary>
    /// Each claim belongs to exactly one role, and Role is required.
    /// </summary>
    public class SecurityRoleClaim
    {
        /// <summary>
        /// Declared explicitly because the two-argument constructor removes the implicit
        /// parameterless one.
        /// </summary>
        public SecurityRoleClaim()
        { 
        }

        /// <summary>
        /// Leaves Role unset, so it must be assigned before the required check can pass.
        /// </summary>
        public SecurityRoleClaim(string claimType, string claimValue)
        {
            ClaimType = claimType;
            ClaimValue = claimValue; 
        }

        //gets or sets the claim internal identifier
        [Key]
        public int Id { get; set; }

        //gets or sets the claim type
        public string ClaimType { get; set; }

        //gets or sets the claim value
        public string ClaimValue { get; set; }

        //gets or sets a reference to the role 
        [Required]
        public virtual SecurityRole Role { get; set; }

    }
}
