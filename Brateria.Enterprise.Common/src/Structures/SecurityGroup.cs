using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// TenantId is a string, while TenantIntId is a separate nullable integer reference. Either one
    /// may be present, and nothing here keeps them consistent.
    /// </summary>
    public class SecurityGroup
    {
        //gets or sets the internal group identifier
        [Key]
        public int Id { get; set; }

        //gets or sets the group name
        [Required]
        public string Name { get; set; }

        //gets or sets the group identifier as provided by the external security directory provider
        [Required]
        public string GroupExtId { get; set; }

        //gets or sets the tenant identifier
        //tenant identifiers are key to supporting multi-tenant operation
        //to support multi-tenant operation it is required that the user's tenant identifier is provided
        //in the user's identity token and that Brateria uses the claim to restrict access the user's tenant 
        public string TenantId { get; set; }

        //gets or sets a value indicating that this group is locked
        public bool IsLocked { get; set; }

        /// <summary>
        /// Stored as one string. Its format is not parsed in this class.
        /// </summary>
        public string AccessLabels { get; set; }

        //gets or sets a referenced tenant intenal id 
        public int? TenantIntId { get; set; }

        //gets or sets a reference to the tenant
        public virtual Tenants TenantInt { get; set; }

        //gets or sets a collection of roles that a member of this group will be assigned
        public virtual ICollection<SecurityGroupRole> GroupRoles { get; set; }
    }

    /// <summary>
    /// Join row linking one group to one role. It declares no [Key] of its own.
    /// </summary>
    public class SecurityGroupRole
    {
        //gets or sets the Id of the group to which the role belons 
        public int GroupId { get; set; }

        //gets or sets a reference to the group 
        public virtual SecurityGroup Group { get; set; }

        //gets or sets the Id of the belonging role 
        public int RoleId { get; set; }

        //gets or sets a reference to the role
        public virtual SecurityRole Role { get; set; }
    }
}
