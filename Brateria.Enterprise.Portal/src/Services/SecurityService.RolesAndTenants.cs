/*
 * Updates security roles and tenants, and keeps callers who are not global admins inside their own
 * tenant. UpdateRoleAsync loads a role and checks that the caller may manage it. It then resolves
 * the target tenant and, if asked, rebuilds the role's inventory and label grants after checking
 * them against that tenant. Last, it replaces the role's Modules, Workflows and Other claims. The
 * tenant helpers try the integer id first and then the string tenant id, and IsSameTenant accepts
 * a match on either one. Both update methods catch any exception and report it in an UpdateResult
 * rather than throwing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using SqlDbContext = Brateria.Enterprise.Structures.DbContexts.SqlDbContext;

namespace Brateria.Enterprise.Portal.Services;

public partial class SecurityService
{
    /// <summary>
    /// A null inventoryIds leaves the inventory grants alone. A non-null list, even an empty one,
    /// replaces them, so an empty list removes every grant.
    /// </summary>
    internal async Task<UpdateResult> UpdateRoleAsync(ClaimsGroup cg, int roleId, string newName,
        string newWorkflows, List<string> newModules, List<string> newOther, int? tenantId,
        Guid? externalSystemId = null, string? inventoryAccessLabel = null, List<Guid>? inventoryIds = null, List<Guid>? inventoryAccessLabelIds = null)
    {
        var res = new UpdateResult();
        try
        {
            using (var context = _factory.CreateDbContext())
            {
                // Tenant is included because EnsureCanManageRole compares its string TenantId, and
                // Claims is included because this method replaces part of it.
                var role = await context.SecurityRoles.Include(p => p.Tenant).Include(p=>p.Claims).FirstOrDefaultAsync(p => p.Id == roleId);

                if (role != null)
                {
                    // The permission check runs before the tenant is resolved or anything is
                    // changed, so a refused caller modifies nothing.
                    EnsureCanManageRole(cg, role);
                    var tenant = await ResolveRoleTenantAsync(context, cg, tenantId);
                    if (inventoryIds != null)
                    {
                        // When no label ids are given, an empty list is passed in, so only the
                        // inventories themselves are validated.
                        var labels = await ValidateRoleInventoriesAsync(context, tenant?.Id, inventoryAccessLabelIds ?? [], inventoryIds);

                        // The role/inventory table is the single source of truth.
                        // Do not duplicate assignments in the legacy SecurityRole.InventoryAccessLabel column.
                        if (!string.IsNullOrWhiteSpace(inventoryAccessLabel))
                        {
                            throw new InvalidOperationException("Selecteer accesslabels uit de repositorylijst.");
                        }

                        // Grants and their label grants are loaded here because the first query
                        // did not include them. Without them, the diff below would see empty
                        // collections and add duplicate rows.
                        await context.Entry(role).Collection(x => x.InventoryGrants).Query()
                            .Include(x => x.LabelGrants)
                            .LoadAsync();

                        // ToArray takes a snapshot, so the collection can be changed inside the
                        // loop. The grant is marked for deletion and also taken out of the loaded
                        // collection, so the loops below no longer see it.
                        foreach (var stale in role.InventoryGrants.Where(x => !inventoryIds.Contains(x.InventoryId)).ToArray())
                        {
                            context.Remove(stale);
                            role.InventoryGrants.Remove(stale);
                        }

                        // Distinct and the All check stop duplicates. For example, inventoryIds
                        // [A, A, B] with an existing grant A adds only B.
                        foreach (var id in inventoryIds.Distinct().Where(id => role.InventoryGrants.All(x => x.InventoryId != id)))
                        {
                            role.InventoryGrants.Add(new SecurityRoleInventory { InventoryId = id });
                        }

                        foreach (var grant in role.InventoryGrants)
                        {
                            // New grants are already in InventoryGrants by now, so they get their
                            // labels in this same pass.
                            var selected = labels.Where(x => x.InventoryId == grant.InventoryId).Select(x => x.Id).ToHashSet();
                            foreach (var staleLabel in grant.LabelGrants.Where(x => !selected.Contains(x.LabelId)).ToArray())
                            {
                                context.Remove(staleLabel);
                                grant.LabelGrants.Remove(staleLabel);
                            }

                            foreach (var labelId in selected.Where(id => grant.LabelGrants.All(x => x.LabelId != id)))
                            {
                                // The label row repeats the grant's InventoryId along with the
                                // LabelId.
                                grant.LabelGrants.Add(new SecurityRoleInventoryLabel
                                {
                                    LabelId = labelId,
                                    InventoryId = grant.InventoryId
                                });
                            }
                        }

                        role.InventoryAccessLabel = null;
                    }

                    string[] claimTypes = { ClaimGroups.Modules.ToString(), ClaimGroups.Workflows.ToString(), ClaimGroups.Other.ToString() };

                    // RemoveRange marks the old claims for deletion, and the loop below also takes
                    // them out of the loaded collection. Modules, Workflows and Other claims are
                    // added back.
                    context.SecurityRoleClaims.RemoveRange(role.Claims.Where(p=> claimTypes.Contains(p.ClaimType)));

                    // The loop runs backwards so that removing by index does not skip the next
                    // claim.
                    for (int ix = role.Claims.Count - 1; ix >= 0; ix--)
                    {
                        if (claimTypes.Contains(role.Claims.ElementAt(ix).ClaimType))
                        {
                            role.Claims.Remove(role.Claims.ElementAt(ix));
                        }
                    }
                    
                    role.Name = newName;
                    // NormalizedName is the upper-cased name with outer whitespace trimmed.
                    role.NormalizedName = newName.ToUpper().Trim();
                    role.TenantId = tenant?.Id;
                    // Only a null caller or a global admin can set ExternalSystemId. For anyone
                    // else, the update clears it.
                    role.ExternalSystemId = cg == null || cg.HasGlobalAdmin() ? externalSystemId : null;
                    // On this path, the claim removals and field changes are saved now, before the
                    // new claims are built. When grants were changed, everything is saved together
                    // at the final SaveChangesAsync.
                    if (inventoryIds == null)
                    {
                        await context.SaveChangesAsync();
                    }

                    var _selectedModules = "";

                    // Builds a semicolon-separated list of the integer Modules values. "[ALL
                    // MODULES]" becomes "-1", so ["[ALL MODULES]"] gives "-1". A name that
                    // Enum.Parse does not know throws, and the catch below reports it. An empty
                    // list gives an empty claim value.
                    foreach (var ctx in newModules)
                        _selectedModules +=
                            $"{(string.IsNullOrEmpty(_selectedModules) ? "" : ";")}{((int)Enum.Parse(typeof(Modules), ctx == "[ALL MODULES]" ? "-1" : ctx))}";

                    role.Claims.Add(new SecurityRoleClaim
                        { ClaimType = ClaimGroups.Modules.ToString(), ClaimValue = _selectedModules });

                    // Workflows are stored exactly as passed in, without parsing.
                    role.Claims.Add(new SecurityRoleClaim
                    { ClaimType = ClaimGroups.Workflows.ToString(), ClaimValue = newWorkflows });


                    // The same string variable is reused to build the Other claim value.
                    _selectedModules = "";

                    // Works like the Modules loop, but parses ClaimTypesGeneral names and turns
                    // "[ALL ACTIONS]" into "-1".
                    foreach (var ctx in newOther)
                        _selectedModules +=
                            $"{(string.IsNullOrEmpty(_selectedModules) ? "" : ";")}{((int)Enum.Parse(typeof(ClaimTypesGeneral), ctx == "[ALL ACTIONS]" ? "-1" : ctx))}";

                    role.Claims.Add(new SecurityRoleClaim
                        { ClaimType = ClaimGroups.Other.ToString(), ClaimValue = _selectedModules });
                    
                    
                    await context.SaveChangesAsync();

                    res.Succeeded = true;
                }
                else
                {
                    throw new Exception("Role no longer exists");
                }
            }
        }
        catch (Exception ex)
        {
            res.Succeeded = false;
            // The error text holds both the exception message and its stack trace.
            res.Errors.Add(new UpdateError() { Description = $"{ex.Message} - {ex.StackTrace}" });
        }

        return res;
    }

    /// <summary>
    /// Returns an empty list when both id lists are empty. Otherwise it needs a tenant, checks that
    /// every inventory belongs to it, and returns the label entities the caller assigns to grants.
    /// A label id must belong to one of the given inventories. For example, labelIds [L1, L1] that
    /// match one label pass, because the distinct count 1 equals the 1 found.
    /// </summary>
    private static async Task<List<InventoryAccessLabel>> ValidateRoleInventoriesAsync(SqlDbContext context, int? tenantId,
        IReadOnlyCollection<Guid> labelIds, IReadOnlyCollection<Guid> ids)
    {
        if (ids.Count == 0 && labelIds.Count == 0) return [];
        if (!tenantId.HasValue)
        {
            throw new InvalidOperationException("Kies een tenant bij de inventories.");
        }

        var allowed = await context.SelectionListInventories
            .Where(x => x.TenantId == tenantId.Value && ids.Contains(x.Id))
            .Select(x => x.Id)
            .ToListAsync();

        // Guid.Empty, or any id not found under this tenant, rejects the whole request.
        if (ids.Any(x => x == Guid.Empty || !allowed.Contains(x)))
        {
            throw new UnauthorizedAccessException("Een inventory moet bij dezelfde tenant als de rol horen.");
        }

        var labels = await context.Set<InventoryAccessLabel>()
            .Where(x => labelIds.Contains(x.Id) && ids.Contains(x.InventoryId))
            .ToListAsync();
        // A label that is unknown, or that belongs to an inventory outside ids, makes the found
        // count smaller than the distinct requested count.
        if (labelIds.Distinct().Count() != labels.Count)
        {
            throw new UnauthorizedAccessException("Een accesslabel bestaat niet of hoort bij een andere inventory.");
        }
        return labels;
    }

    /// <summary>
    /// Looks a tenant up by integer id, then by string TenantId or by Name. A null caller must name
    /// an existing tenant. A caller who is not a global admin always gets their own tenant back. A
    /// global admin gets the named tenant, or their own if none was found.
    /// </summary>
    private async Task<Tenants?> ResolveGroupTenantAsync(SqlDbContext context, ClaimsGroup? cg, int? tenantIntId,
        string? tenantId)
    {
        Tenants? tenant = null;

        if (tenantIntId.HasValue)
        {
            tenant = await context.Tenants.FirstOrDefaultAsync(p => p.Id == tenantIntId.Value);
        }

        if (tenant == null && !string.IsNullOrWhiteSpace(tenantId))
        {
            tenant = await context.Tenants.FirstOrDefaultAsync(p => p.TenantId == tenantId || p.Name == tenantId);
        }

        if (cg == null)
        {
            if (tenant == null)
            {
                throw new Exception("Tenant no longer exists");
            }

            return tenant;
        }

        if (!cg.HasGlobalAdmin())
        {
            // This lookup comes first, so a caller without a resolvable tenant gets an exception
            // even before the tenant check.
            var userTenant = await GetUserTenantAsync(context, cg);

            if (tenant != null && !IsSameTenant(cg, tenant.TenantId, tenant.Id))
            {
                throw new UnauthorizedAccessException("User attempting to specify unauthorized tenant");
            }

            return userTenant;
        }

        return tenant ?? await GetUserTenantAsync(context, cg);
    }

    /// <summary>
    /// Drops blank entries, trims the rest and removes case-insensitive duplicates, keeping the
    /// first one seen. A null input gives an empty list. Example: [" A", "a", ""] becomes ["A"].
    /// </summary>
    private static List<string> NormalizeSelectedNames(IEnumerable<string>? names)
    {
        return names?
            .Where(p => !string.IsNullOrWhiteSpace(p))
            .Select(p => p.Trim())
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList() ?? [];
    }

    /// <summary>
    /// A caller who is not a global admin always gets their own tenant, and may only pass that
    /// tenant's Id or nothing. For a null caller or a global admin, a null tenantId gives null,
    /// meaning a role with no tenant, and an unknown id throws.
    /// </summary>
    private async Task<Tenants?> ResolveRoleTenantAsync(SqlDbContext context, ClaimsGroup? cg, int? tenantId)
    {
        if (cg != null && !cg.HasGlobalAdmin())
        {
            var userTenant = await GetUserTenantAsync(context, cg);

            if (tenantId.HasValue && tenantId.Value != userTenant.Id)
            {
                throw new UnauthorizedAccessException("User attempting to specify unauthorized tenant");
            }

            return userTenant;
        }

        if (!tenantId.HasValue) return null;

        var tenant = await context.Tenants.FirstOrDefaultAsync(p => p.Id == tenantId.Value);

        if (tenant == null)
        {
            throw new Exception("Tenant no longer exists");
        }

        return tenant;
    }

    /// <summary>
    /// Unlike ResolveGroupTenantAsync, the string fallback matches only TenantId and not Name. If
    /// neither id resolves, it throws instead of returning null.
    /// </summary>
    private async Task<Tenants> GetUserTenantAsync(SqlDbContext context, ClaimsGroup cg)
    {
        Tenants? tenant = null;

        if (cg.User.TenantIntId.HasValue)
        {
            tenant = await context.Tenants.FirstOrDefaultAsync(p => p.Id == cg.User.TenantIntId.Value);
        }

        if (tenant == null && !string.IsNullOrWhiteSpace(cg.User.TenantId))
        {
            tenant = await context.Tenants.FirstOrDefaultAsync(p => p.TenantId == cg.User.TenantId);
        }

        if (tenant == null)
        {
            throw new Exception("User tenant cannot be found. Please setup tenants first");
        }

        return tenant;
    }

    private static void EnsureCanManageGroup(ClaimsGroup? cg, SecurityGroup group)
    {
        if (cg == null || cg.HasGlobalAdmin()) return;

        // The group's string TenantId and its TenantIntId are both offered to IsSameTenant, so a
        // match on either is enough.
        if (!IsSameTenant(cg, group.TenantId, group.TenantIntId))
        {
            throw new UnauthorizedAccessException("User attempting to modify group from another tenant");
        }
    }

    private static void EnsureCanManageRole(ClaimsGroup? cg, SecurityRole role)
    {
        if (cg == null || cg.HasGlobalAdmin()) return;

        // The string id comes from the included Tenant, and the integer id comes from the role's
        // TenantId column.
        if (!IsSameTenant(cg, role.Tenant?.TenantId, role.TenantId))
        {
            throw new UnauthorizedAccessException("User attempting to modify role from another tenant");
        }
    }

    /// <summary>
    /// True when the string ids match, ignoring case, or when both integer ids are present and
    /// equal. Two missing ids never count as a match.
    /// </summary>
    private static bool IsSameTenant(ClaimsGroup cg, string? tenantId, int? tenantIntId)
    {
        if (!string.IsNullOrWhiteSpace(tenantId) &&
            tenantId.Equals(cg.User.TenantId, StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }

        return tenantIntId.HasValue && cg.User.TenantIntId.HasValue &&
               tenantIntId.Value == cg.User.TenantIntId.Value;
    }

    /// <summary>
    /// Overwrites the name, the string tenant id (which may be null) and the active flag of the
    /// tenant with the given integer id.
    /// </summary>
    internal async Task<UpdateResult> UpdateTenantAsync(int orgId, string name, string? tenantId, bool isActive)
    {
        var res = new UpdateResult();
        try
        {
            using (var context = _factory.CreateDbContext())
            {
                var tenant = await context.Tenants.FirstOrDefaultAsync(p => p.Id == orgId);

                if (tenant != null)
                {
                    tenant.Name = name;
                    tenant.TenantId = tenantId;
                    tenant.IsActive = isActive;

                    await context.SaveChangesAsync();

                    res.Succeeded = true;
                }
                else
                {
                    throw new Exception("Group no longer exists");
                }
            }
        }
        catch (Exception ex)
        {
            // Only the exception message is recorded here, without the stack trace that
            // UpdateRoleAsync adds.
            res.Errors.Add(new UpdateError(ex.Message));
        }

        return res;
    }
}
