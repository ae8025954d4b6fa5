/*
 * Updates one security group's stored record: it loads the group by id, overwrites its name,
 * external id, lock flag and access labels, may relink its tenant, then replaces the group's role
 * and department rows with the supplied lists. Every edit is only staged on one context and
 * written by the single SaveChangesAsync at the end, so an early null return writes nothing.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Configuration;
using Microsoft.AspNetCore.SignalR;
using Microsoft.EntityFrameworkCore;
using System.Threading.Tasks;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Extraction;

namespace Brateria.Enterprise.Portal.Services;

public partial class SecurityService
{
    public async Task<UpdateResult?> UpdateSecurityRoleAsync(
        int groupId,
        ClaimsGroup cg,
        int? tenantIntId,
        string newName,
        string? newGroupExtId,
        bool isLocked,
        string? accessLabels,
        List<string>? newRoles,
        List<string>? newDepartments)
    {
        // A non-positive id or a null claims group is rejected before any database context is
        // opened.
        if (groupId <= 0 || cg is null)
            return null;

        var result = new UpdateResult();

        using (Brateria.Enterprise.Structures.DbContexts.SqlDbContext db = new())
        {
            // 1. Update basic security group metadata
            SecurityGroup? dbGroup = await db.SecurityGroups
                .FirstOrDefaultAsync(sg => sg.Id == groupId);

            if (dbGroup is null)
            {
                return null;
            }

            // newName is trimmed without a null check, so callers must pass a non-null name.
            dbGroup.Name = newName.Trim();
            dbGroup.GroupExtId = newGroupExtId;
            dbGroup.IsLocked = isLocked;
            // Null labels are stored as an empty string, not null.
            dbGroup.AccessLabels = accessLabels?.Trim() ?? "";

            // 2. Update TenantId (tenant link)
            Tenants? dbTenant = await db.Tenants.FirstOrDefaultAsync(t =>
                t.Name == cg.TenantName);
            // The group's TenantId changes only when a tenant named cg.TenantName exists and
            // tenantIntId has a value; otherwise it is left as it was.
            if (dbTenant is not null && tenantIntId.HasValue)
            {
                dbTenant.Name = cg.TenantName?.Trim() ?? "";
                dbGroup.TenantId = tenantIntId.Value;
            }

            // 3. Replace roles
            List<SecurityRole>? existingRoles = await db.SecurityRoles
                .Where(sr => sr.SecurityGroupId == groupId)
                .ToListAsync();

            foreach (SecurityRole role in existingRoles)
            {
                db.SecurityRoles.Remove(role);
            }

            // A null list behaves like an empty one: once saved, the group has no roles.
            if (newRoles is not null)
            {
                // Blank entries are skipped but duplicates are kept, so ["a", "a", " "] adds two
                // rows for "a".
                foreach (string roleId in newRoles.Where(r => !string.IsNullOrWhiteSpace(r)))
                {
                    db.SecurityRoles.Add(new SecurityRole
                    {
                        SecurityGroupId = groupId,
                        RoleId = roleId
                    });
                }
            }

            // 4. Replace departments
            List<Departments> existingDepartments = db.Departments
                .Where(d => d.SecurityGroupId == groupId)
                .ToList();

            // Departments follow the same rule as roles: existing rows are removed, and a null
            // list leaves none.
            foreach (Departments dept in existingDepartments)
            {
                db.Departments.Remove(dept);
            }

            if (newDepartments is not null)
            {
                foreach (string deptValue in newDepartments.Where(d => !string.IsNullOrWhiteSpace(d)))
                {
                    db.Departments.Add(new Departments
                    {
                        SecurityGroupId = groupId,
                        DepartmentValue = deptValue
                    });
                }
            }

            await db.SaveChangesAsync();
            result.Succeeded = true;
        }

        return result;
    }
}
