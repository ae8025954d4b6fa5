/*
 * Answers permission questions for one user and their roles: tenant ownership, module access,
 * admin rights and the labels granted on an inventory. A locked user gets no module or admin
 * access.
 */
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed record SelectionListSecurityState(SecurityUser User, IReadOnlyList<SecurityRole> Roles)
{
    public bool Owns(Tenants? tenant)
    {
        if (tenant == null || !tenant.IsActive)
        {
            return false;
        }

        // Without an integer tenant id, ownership falls back to a case-insensitive string match,
        // and an empty user tenant id owns nothing.
        if (!this.User.TenantIntId.HasValue)
        {
            return !string.IsNullOrEmpty(this.User.TenantId) && string.Equals(tenant.TenantId, this.User.TenantId, StringComparison.OrdinalIgnoreCase);
        }

        return tenant.Id == this.User.TenantIntId.Value;
    }

    public bool HasModule(Modules module)
    {
        // A role counts if it has no tenant or its tenant is owned, and one of its "modules"
        // claims lists the module's number or -1, separated by semicolons. For example, "3;7"
        // grants modules 3 and 7, and unparsable entries are skipped.
        return !this.User.IsLocked && this.Roles.Any(role => (!role.TenantId.HasValue || Owns(role.Tenant)) && (role.Claims ?? new List<SecurityRoleClaim>()).Any(claim =>
            string.Equals(claim.ClaimType, "modules", StringComparison.OrdinalIgnoreCase) && (claim.ClaimValue ?? "")
                .Split(';', StringSplitOptions.RemoveEmptyEntries)
                .Any(value => int.TryParse(value, out var id) && (id == (int)module || id == -1))));
    }

    public bool CanAdmin => !this.User.IsLocked && (this.User.IsGlobalAdmin || HasModule(Modules.Administration));
    /// <summary>
    /// A global admin can manage any tenant, even a null one, while other admins need ownership.
    /// </summary>
    public bool CanManage(Tenants? tenant) => CanAdmin && (this.User.IsGlobalAdmin || Owns(tenant));

    public string[] LabelsFor(SelectionListInventory inventory)
    {
        if (!inventory.IsEnabled || !Owns(inventory.Tenant) || !HasModule(Modules.SelectionListValidation))
        {
            return Array.Empty<string>();
        }

        // Only security roles on the inventory's tenant contribute, using only the grants and
        // labels tied to this inventory.
        return this.Roles
            .Where(role => role.RoleType == RoleTypes.Security && role.TenantId == inventory.TenantId && role.InventoryGrants.Any(x => x.InventoryId == inventory.Id))
            .SelectMany(role => role.InventoryGrants.Where(x => x.InventoryId == inventory.Id).SelectMany(x => x.LabelGrants))
            .Where(x => x.Label != null && x.Label.InventoryId == inventory.Id && !string.IsNullOrWhiteSpace(x.Label.Name))
            .Select(x => x.Label!.Name!)
            .Distinct(StringComparer.Ordinal)
            .ToArray();
    }
}
