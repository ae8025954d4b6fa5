using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace Brateria.Enterprise.Common.Structures
{
    /// <summary>
    /// Tenant row of the main database. Id is the database key; TenantId is the tenant's external
    /// identifier (a string, unlike the integer TenantId on accounts, roles and workflows). The
    /// collections stay null until assigned or loaded.
    /// </summary>
    [Serializable]
    public class Tenants
    {
        public int Id { get; set; }

        public string TenantId { get; set; }

        [StringLength(255, MinimumLength = 0, ErrorMessage = "Field cannot be longer then 255 characters")]
        public string Name { get; set; }

        public bool IsActive { get; set; }

        public virtual ICollection<Accounts> Accounts { get; set; }
        public virtual ICollection<Workflows> Workflows { get; set; }
        public virtual ICollection<SecurityRole> Roles { get; set; }
        public virtual ICollection<ExternalSystemTenants> ExternalSystemTenants { get; set; }
    }
}
