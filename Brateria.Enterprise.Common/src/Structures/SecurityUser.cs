using Brateria.Enterprise.Common.Interfaces;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// IsGlobalAdmin is a flag of its own and is independent of UserRoles. TenantId (string) and
    /// TenantIntId (nullable integer) are separate fields. Every collection stays null until
    /// assigned.
    /// </summary>
    public class SecurityUser
    {
        //gets or sets the user internal identifier 
        [Key]
        public int Id { get; set; }

        //gets or sets the user name
        public string UserName { get; set; }

        //gets or sets the user email as provided by the provider
        public string Email { get; set; }

        //gets or sets a value indicating that this group is locked
        public bool IsLocked { get; set; }

        //gets or sets a value indicating if the user is a siteadmin 
        //this is an alternative method for determining if a user is a siteadmin in the absence 
        //of roles or groups 
        public bool IsGlobalAdmin { get; set; }

        //gets or sets the user identifier as provided by the external security directory provider
        [Required]
        public string UserExtId { get; set; }

        //gets or sets the tenant identifier
        //tenant identifiers are key to support multi-tenant operation
        //to support multi-tenant operation it is required that the user's tenant identifier is provided
        //in the user's identify token and that Brateria uses that claim to restrict access the user's tenant 
        public string TenantId { get; set; }

        //gets or sets access label restrictions for the user.
        public string AccessLabels { get; set; }

        //gets or sets reference to the tenant, will be used if integer Id is used instead of string tenant id 
        public int? TenantIntId { get; set; }

        //gets or sets a reference to the tenant 
        public virtual Tenants TenantInt { get; set; }

        //gets or sets a collection of roles for which the user is assigned 
        public virtual ICollection<SecurityUserRole> UserRoles { get; set; }

        //gets or sets a collection of processes for which the user is assigned 
        public virtual ICollection<Process> Processes { get; set; }

        //gets or sets a collection of settings for which the user is assigned 
        public virtual ICollection<UserSetting> UserSettings { get; set; }

        //gets or sets a collection of external information for which the user is assigned 
        public virtual ICollection<ExtInfoUser> ExtInfoUsers { get; set; }
    }

    /// <summary>
    /// Join row linking one user to one role. It declares no [Key] of its own, and UserId and
    /// RoleId pair with the User and Role references.
    /// </summary>
    public class SecurityUserRole
    {
        //gets or sets the user identifier to which this role is related 
        public int UserId { get; set; }

        //gets or sets a reference to the user
        public virtual SecurityUser User { get; set; }

        //gets or sets the role identifier to whcih this user is related 
        public int RoleId { get; set; }

        //gets or sets a reference to the role
        public virtual SecurityRole Role { get; set; }
    }
}
