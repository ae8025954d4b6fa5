/*
 * Updates a security group's name, external id, lock flag, access labels, tenant and role or
 * department links, and reports the outcome through UpdateResult instead of throwing. The group is
 * loaded with its tenant and role links, EnsureCanManageGroup is called on it, and the tenant may
 * be re-resolved. The name and external id are then validated, the requested roles are looked up
 * within the group's tenant scope, and unknown names are rejected. Existing links are compared
 * with the selection, and everything is saved in a single SaveChangesAsync call. Any exception,
 * including a missing group, is turned into an error entry carrying its message.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services
{
    public partial class SecurityService
    {
        public async Task<UpdateResult> UpdateGroupAsync(ClaimsGroup? cg, int groupId, string? newName, string? newGroupExtId, bool isLocked, List<string> newRoles, List<string> newDepartments, string accessLabels, int? tenantIntId)
        {
            var result = new UpdateResult();
            try
            {
                using var db = _factory.CreateDbContext();
                var group = await db.SecurityGroups
                    .Include(p => p.TenantInt)
                    .Include(p => p.GroupRoles)
                    .FirstOrDefaultAsync(p => p.Id == groupId);

                if (group != null)
                {
                    EnsureCanManageGroup(cg, group);

                    Tenants? groupTenant = null;
                    // The tenant is resolved when the caller passes one or when the group lacks
                    // either tenant field; a passed tenantIntId takes precedence over the stored
                    // one, and the result is written back to both fields.
                    if (tenantIntId != null || group.TenantIntId == null || string.IsNullOrWhiteSpace(group.TenantId))
                    {
                        groupTenant = await ResolveGroupTenantAsync(db, cg, tenantIntId ?? group.TenantIntId, group.TenantId);
                        group.TenantId = groupTenant.TenantId;
                        group.TenantIntId = groupTenant.Id;
                    }
                    else if (cg != null && !cg.HasGlobalAdmin())
                    {
                        // For callers without global admin, the current tenant is resolved only so
                        // it can scope the role lookup below; the group's tenant fields are left
                        // unchanged.
                        groupTenant = await ResolveGroupTenantAsync(db, cg, group.TenantIntId, group.TenantId);
                    }

                    // A null name keeps the stored name, while a blank one is rejected; the shared
                    // message names both fields even though only one failed.
                    if (newName != null)
                    {
                        if (string.IsNullOrWhiteSpace(newName))
                        {
                            result.Errors.Add(new UpdateError { Description = "Group name and external object id are required" });
                            return result;
                        }

                        group.Name = newName.Trim();
                    }

                    if (newGroupExtId != null)
                    {
                        if (string.IsNullOrWhiteSpace(newGroupExtId))
                        {
                            result.Errors.Add(new UpdateError { Description = "Group name and external object id are required" });
                            return result;
                        }

                        var trimmedGroupExtId = newGroupExtId.Trim();
                        // The uniqueness check compares the trimmed value and excludes this group,
                        // so re-saving a group's own external id does not count as a clash.
                        var groupExists = await db.SecurityGroups
                            .FirstOrDefaultAsync(p => p.GroupExtId == trimmedGroupExtId && p.Id != groupId);
                        if (groupExists != null)
                        {
                            result.Errors.Add(new UpdateError { Description = "Group already exists" });
                            return result;
                        }

                        group.GroupExtId = trimmedGroupExtId;
                    }

                    // Catches stored values that are blank when no replacement was supplied.
                    if (string.IsNullOrWhiteSpace(group.Name) || string.IsNullOrWhiteSpace(group.GroupExtId))
                    {
                        result.Errors.Add(new UpdateError { Description = "Group name and external object id are required" });
                        return result;
                    }

                    // Unlike name and external id, these two are overwritten on every call.
                    group.IsLocked = isLocked;
                    group.AccessLabels = accessLabels;

                    var selectedFunctionalRoleNames = NormalizeSelectedNames(newRoles);
                    var selectedDepartmentRoleNames = NormalizeSelectedNames(newDepartments);
                    var groupTenantIntId = groupTenant?.Id ?? group.TenantIntId;
                    var selectedRoles = new List<SecurityRole>();
                    // When both lists are empty, selectedRoles stays empty and every existing link
                    // is removed below.
                    if (selectedFunctionalRoleNames.Any() || selectedDepartmentRoleNames.Any())
                    {
                        var availableRolesQuery = db.SecurityRoles
                            .Where(p => ((p.RoleType == RoleTypes.Security && selectedFunctionalRoleNames.Contains(p.Name))
                                || (p.RoleType == RoleTypes.Department && selectedDepartmentRoleNames.Contains(p.Name))));
                        // With no group tenant, no tenant filter is applied; callers without
                        // global admin see only the tenant's own roles, and everyone else also
                        // sees roles with no tenant.
                        if (groupTenantIntId != null)
                        {
                            availableRolesQuery = cg != null && !cg.HasGlobalAdmin()
                                ? availableRolesQuery.Where(p => p.TenantId == groupTenantIntId.Value)
                                : availableRolesQuery.Where(p => p.TenantId == groupTenantIntId.Value || p.TenantId == null);
                        }

                        var availableRoles = await availableRolesQuery.ToListAsync();
                        // Rows sharing a name and type collapse to the first one returned, and the
                        // query sets no order; for example, a tenant role and a tenantless role
                        // both named Audit yield a single entry.
                        selectedRoles = availableRoles
                            .GroupBy(p => new { p.Name, p.RoleType })
                            .Select(p => p.First())
                            .ToList();

                        // Lists requested names that found no role of the matching type; for
                        // example, roles [Admin, Ops] with only Admin found reports Ops.
                        var selectedRoleNamesByType = selectedFunctionalRoleNames
                            .Where(name => !selectedRoles.Any(p => p.RoleType == RoleTypes.Security && p.Name == name))
                            .Concat(selectedDepartmentRoleNames.Where(name => !selectedRoles.Any(p => p.RoleType == RoleTypes.Department && p.Name == name)))
                            .ToList();
                        if (selectedRoleNamesByType.Any())
                        {
                            result.Errors.Add(new UpdateError { Description = $"Selected roles or departments are not available for this group tenant: {string.Join(", ", selectedRoleNamesByType)}" });
                            // Returning before SaveChangesAsync discards the property edits
                            // already made, because the context is disposed unsaved.
                            return result;
                        }
                    }

                    // Diffs links by role id: existing {1,2} with selection {2,3} removes 1, keeps
                    // 2 untouched and adds 3.
                    var selectedRoleIds = selectedRoles.Select(p => p.Id).ToHashSet();
                    var existingGroupRoles = group.GroupRoles.ToList();
                    var groupRolesToRemove = existingGroupRoles.Where(p => !selectedRoleIds.Contains(p.RoleId)).ToList();
                    // Link rows are deleted through the set and also removed from the tracked
                    // collection, so the navigation matches what will be saved.
                    db.Set<SecurityGroupRole>().RemoveRange(groupRolesToRemove);
                    foreach (var groupRole in groupRolesToRemove)
                    {
                        group.GroupRoles.Remove(groupRole);
                    }
                    var existingRoleIds = existingGroupRoles.Where(p => selectedRoleIds.Contains(p.RoleId)).Select(p => p.RoleId).ToHashSet();
                    foreach (var selectedRole in selectedRoles.Where(p => !existingRoleIds.Contains(p.Id)))
                    {
                        group.GroupRoles.Add(new SecurityGroupRole { GroupId = group.Id, RoleId = selectedRole.Id });
                    }

                    await db.SaveChangesAsync();
                    result.Succeeded = true;
                }
                else
                {
                    // Thrown inside the try block, so the caller receives it as an error entry
                    // rather than an exception.
                    throw new Exception("Group no longer exists");
                }
            }
            catch (Exception ex)
            {
                // Every failure produces one error with its message and a null Code.
                result.Errors.Add(new UpdateError(ex.Message));
            }

            return result;
        }
    }

    /// <summary>
    /// Succeeded becomes true only after a successful save; Errors starts empty.
    /// </summary>
    public class UpdateResult
    {
        public bool Succeeded { get; set; }
        public List<UpdateError> Errors { get; set; } = new();
    }

    /// <summary>
    /// The parameterless constructor supports object-initializer use; Code is never set anywhere in
    /// the code shown.
    /// </summary>
    public class UpdateError
    {
        public UpdateError()
        {
        }

        public UpdateError(string description)
        {
            Description = description;
        }
        public string? Code { get; set; }
        public string? Description { get; set; }
    }
}
