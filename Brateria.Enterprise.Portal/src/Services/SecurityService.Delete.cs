/*
 * Updates and deletes security records (external systems, roles, tenants and groups). Each method
 * opens its own context from _factory, loads the record with the related rows its checks need,
 * applies guards, then saves. Outcomes are reported through UpdateResult rather than thrown:
 * exceptions are caught and turned into UpdateError entries with the exception message. The role
 * and group deletes take an optional ClaimsGroup that goes to EnsureCanManageRole or
 * EnsureCanManageGroup before anything is removed. The overloads without it pass null.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using System.Security.Claims;
using System.Text;
using Serilog;
using System.Security.Cryptography;
using System.Linq;
using SqlDbContext = Brateria.Enterprise.Structures.DbContexts.SqlDbContext;

namespace Brateria.Enterprise.Portal.Services;

public partial class SecurityService
{
    /// <summary>
    /// Rewrites an external system's fields and replaces its tenant links. A missing id returns
    /// NotFound, and a name clash with another system returns DuplicateName. Both return before any
    /// change is made.
    /// </summary>
    internal async Task<UpdateResult> UpdateExternalSystemAsync(
        Guid externalSystemId,
        string name,
        string? clientSecret,
        bool allowUserCreation,
        bool isActive,
        string? notes,
        List<string>? newTenants)
    {
        var result = new UpdateResult();
        using var context = _factory.CreateDbContext();

        try
        {
            // The tenant links are loaded here so that Clear below can remove the existing join
            // rows when changes are saved.
            var externalSystem = await context.ExternalSystems
                .Include(p => p.ExternalSystemTenants)
                .FirstOrDefaultAsync(es => es.Id == externalSystemId);

            if (externalSystem == null)
            {
                result.Errors.Add(new UpdateError { Code = "NotFound", Description = "External System not found" });
                return result;
            }

            // Both sides are lowercased and compared with LIKE, so "Billing" clashes with
            // "billing". The record's own id is excluded, so keeping the current name is allowed.
            var nameExists = await context.ExternalSystems
                .FirstOrDefaultAsync(es => EF.Functions.Like(es.Name.ToLower(), name.ToLower()) && es.Id != externalSystemId);

            if (nameExists != null)
            {
                result.Errors.Add(new UpdateError { Code = "DuplicateName", Description = "External System name already exists" });
                return result;
            }

            externalSystem.Name = name;
            // A null or empty secret keeps the stored value. Otherwise only the SHA-256 digest of
            // the secret's UTF-8 bytes is stored, in the string form produced by
            // HashHelper.BytesToString.
            if (!string.IsNullOrEmpty(clientSecret))
            {
                externalSystem.ClientSecret = HashHelper.BytesToString(SHA256.HashData(Encoding.UTF8.GetBytes(clientSecret)));
            }
            externalSystem.AllowUserCreation = allowUserCreation;
            externalSystem.IsActive = isActive;
            externalSystem.Notes = notes;

            // Clear existing tenant associations and add new ones
            externalSystem.ExternalSystemTenants.Clear();
            if (newTenants != null)
            {
                // Tenants are matched by exact name, and names with no matching tenant are skipped
                // without an error. For ["A", "Z"] where only tenant A exists, one link is
                // created. An empty list leaves the system with no tenants.
                var selectedTenants = context.Tenants.Where(p => newTenants.Contains(p.Name));
                foreach (var t in selectedTenants)
                {
                    externalSystem.ExternalSystemTenants.Add(new ExternalSystemTenants
                    {
                        ExternalSystem = externalSystem,
                        Tenant = t
                    });
                }
                await context.SaveChangesAsync();
            }
            else
            {
                // A null tenant list ends here. The catch below reports UpdateFailed, and none of
                // the field changes above are saved, because SaveChangesAsync is not reached.
                throw new Exception("Tenant no longer exists");
            }
            await context.SaveChangesAsync();

            result.Succeeded = true;
        }
        catch (Exception ex)
        {
            // The failure is logged with the system id, and the exception message is returned
            // under the code UpdateFailed.
            Log.Error(ex, "Error updating external system {Id}", externalSystemId);
            result.Errors.Add(new UpdateError { Code = "UpdateFailed", Description = ex.Message });
        }

        return result;
    }

    /// <summary>
    /// Passes no ClaimsGroup to the full overload.
    /// </summary>
    internal async Task<UpdateResult> DeleteRoleAsync( int roleId)
    {
        return await DeleteRoleAsync(null, roleId);
    }

    /// <summary>
    /// A missing role returns Succeeded false with an empty error list. Users and groups are loaded
    /// so that a blocked delete can name them.
    /// </summary>
    internal async Task<UpdateResult> DeleteRoleAsync(ClaimsGroup? cg, int roleId)
    {
        var res = new UpdateResult { Succeeded = false };
        try
        {
            using var context = _factory.CreateDbContext();
            var securityRole = await context
                .SecurityRoles
                .Include(p => p.Tenant)
                .Include(p => p.UserRoles).ThenInclude(ur => ur.User)
                .Include( p => p.GroupRoles).ThenInclude(gr => gr.Group)
                .FirstOrDefaultAsync(p => p.Id == roleId);

            if (securityRole != null)
            {
                // Runs before the usage checks. If it throws, the catch turns the exception into
                // an error and nothing is removed.
                EnsureCanManageRole(cg, securityRole);

                // User links are checked before group links, so only one kind is reported. A role
                // held by a@x and b@x gives "Role is attached to users 'a@x, b@x' and cannot be
                // removed."
                if (securityRole.UserRoles.Any())
                {
                    res.Errors.Add(new UpdateError
                    {
                        Description = $"Role is attached to users '{string.Join(", ",securityRole.UserRoles.Select(p => p.User.Email))}' and cannot be removed."
                    });
                }
                else if (securityRole.GroupRoles.Any())
                {
                    res.Errors.Add(new UpdateError
                    {
                        Description = $"Role is attached to groups '{string.Join(", ",securityRole.GroupRoles.Select(p => p.Group.Name))}' and cannot be removed."
                    });
                }
                else
                {
                    context.Remove(securityRole);
                    await context.SaveChangesAsync();
                    res.Succeeded = true;
                }
            }
        }
        catch (Exception ex)
        {
            res.Errors.Add(new UpdateError { Description = ex.Message });
        }

        return res;
    }

    /// <summary>
    /// No usage checks are made before removal. Any failure raised by the database while saving
    /// comes back as an error message. An unknown id returns Succeeded false with no errors.
    /// </summary>
    internal async Task<UpdateResult> DeleteTenantAsync(int orgId)
    {
        var res = new UpdateResult { Succeeded = false };
        try
        {
            using var context = _factory.CreateDbContext();
            var securityTenant = await context
                .Tenants
                .FirstOrDefaultAsync(p => p.Id == orgId);
            if (securityTenant != null)
            {
                context.Remove(securityTenant);
                await context.SaveChangesAsync();
                res.Succeeded = true;
            }
        }
        catch (Exception ex)
        {
            res.Errors.Add(new UpdateError { Description = ex.Message });
        }

        return res;
    }


    /// <summary>
    /// Passes no ClaimsGroup to the full overload.
    /// </summary>
    internal async Task<UpdateResult> DeleteGroupAsync(int groupId)
    {
        return await DeleteGroupAsync(null, groupId);
    }

    internal async Task<UpdateResult> DeleteGroupAsync(ClaimsGroup? cg, int groupId)
    {
        var res = new UpdateResult { Succeeded = false };
        try
        {
            using var context = _factory.CreateDbContext();
            var securityGroup = await context
                .SecurityGroups
                .FirstOrDefaultAsync(p => p.Id == groupId);
            if (securityGroup != null)
            {
                // Permission is checked only after the group is found. An unknown id returns
                // Succeeded false with no errors, whatever the caller's ClaimsGroup.
                EnsureCanManageGroup(cg, securityGroup);
                context.Remove(securityGroup);
                await context.SaveChangesAsync();
                res.Succeeded = true;
            }
        }
        catch (Exception ex)
        {
            res.Errors.Add(new UpdateError { Description = ex.Message });
        }

        return res;
    }

    /// <summary>
    /// Deletes only an external system with no roles, tenant links or certificates. These are
    /// checked in that order, and the first one found is returned as InUse.
    /// </summary>
    internal async Task<UpdateResult> DeleteExternalSystemAsync(Guid externalSystemId)
    {
        var result = new UpdateResult();
        using var context = _factory.CreateDbContext();

        try
        {
            var externalSystem = await context.ExternalSystems
                .Include(es => es.Roles)
                .Include(es => es.ExternalSystemTenants)
                .Include(es => es.Certificates)
                .FirstOrDefaultAsync(es => es.Id == externalSystemId);

            if (externalSystem == null)
            {
                result.Errors.Add(new UpdateError { Code = "NotFound", Description = "External System not found" });
                return result;
            }

            if (externalSystem.Roles.Any())
            {
                result.Errors.Add(new UpdateError { Code = "InUse", Description = "External System is still assigned to roles and cannot be deleted" });
                return result;
            }

            if (externalSystem.ExternalSystemTenants.Any())
            {
                result.Errors.Add(new UpdateError { Code = "InUse", Description = "External System is still linked to tenants and cannot be deleted" });
                return result;
            }

            if (externalSystem.Certificates.Any())
            {
                result.Errors.Add(new UpdateError { Code = "InUse", Description = "External System still has certificates assigned and cannot be deleted" });
                return result;
            }

            context.ExternalSystems.Remove(externalSystem);
            await context.SaveChangesAsync();
            result.Succeeded = true;
        }
        catch (Exception ex)
        {
            // Any failure during lookup or save is logged and returned under the code
            // DeleteFailed.
            Log.Error(ex, "Error deleting external system {Id}", externalSystemId);
            result.Errors.Add(new UpdateError { Code = "DeleteFailed", Description = ex.Message });
        }

        return result;
    }

    private static string FormatAvailableClaimTypes(ClaimsPrincipal cp)
    {
        var claims = cp.Claims.Select(c => c.Type + " --- " + c.ValueType);

        return string.Join(Environment.NewLine, claims);
    }
}
