/*
 * Creates and updates security records: roles, tenants, external systems, users and groups. Each
 * method that reaches the database opens its own short-lived context from _factory, makes its
 * changes, saves them and disposes the context. Outcomes are reported through an UpdateResult
 * rather than thrown: exceptions raised inside the try blocks become UpdateError entries, and
 * Succeeded is set only after a save completes. Where a ClaimsGroup is passed, it limits what the
 * caller may change, for example clearing the external system link for callers without global
 * admin. The overloads without a ClaimsGroup forward null for it.
 */
using Brateria.Enterprise.Repository;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Structures.DbContexts;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Common;
using Serilog;

namespace Brateria.Enterprise.Portal.Services
{
    public partial class SecurityService
    {
        /// <summary>
        /// Adds a new role after settling its tenant and checking that every label grant belongs to
        /// the inventory of the grant that holds it.
        /// </summary>
        internal async Task<UpdateResult> CreateRoleAsync(ClaimsGroup? cg, SecurityRole role)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    // When no tenant is resolved, the role keeps the TenantId it arrived with;
                    // only a resolved tenant overrides it.
                    var tenant = await ResolveRoleTenantAsync(context, cg, role.TenantId);
                    if (tenant is not null)
                        role.TenantId = tenant.Id;

                    // A null ClaimsGroup leaves ExternalSystemId as given. Only a non-null group
                    // without global admin has it cleared.
                    if (cg is not null && !cg.HasGlobalAdmin())
                        role.ExternalSystemId = null;

                    // All label ids and inventory ids across every inventory grant are flattened
                    // into two arrays, and the matching labels are returned for the ownership
                    // check below.
                    var labels = await ValidateRoleInventoriesAsync(context, role.TenantId, role.InventoryGrants.SelectMany(x => x.LabelGrants).Select(x => x.LabelId).ToArray(), role.InventoryGrants.Select(x => x.InventoryId).ToArray());

                    // Single throws if a granted label id is missing from the returned labels or
                    // appears more than once. The catch below turns that into an error entry, just
                    // like the explicit ownership exception.
                    if (role.InventoryGrants.Any(g => g.LabelGrants.Any(l => labels.Single(x => x.Id == l.LabelId).InventoryId != g.InventoryId)))
                        throw new UnauthorizedAccessException("Een accesslabel hoort bij een andere inventory.");

                    // InventoryAccessLabel is cleared before the role is added, so it is never
                    // stored by this method.
                    role.InventoryAccessLabel = null;

                    context.SecurityRoles.Add(role);
                    await context.SaveChangesAsync();
                    res.Succeeded = true;
                }
            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError() { Description = exc.Message });
            }
            return res;
        }

        /// <summary>
        /// Adds the tenant as given, with no duplicate check; a store-level rejection comes back as
        /// an error entry.
        /// </summary>
        internal async Task<UpdateResult> CreateTenantAsync(Tenants org)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    context.Tenants.Add(org);
                    await context.SaveChangesAsync();
                    res.Succeeded = true;
                }
            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError() { Description = exc.Message });
            }
            return res;
        }

        /// <summary>
        /// Creates an external system with a hashed client secret and links it to the tenants named
        /// in newTenants.
        /// </summary>
        internal async Task<UpdateResult> CreateExternalSystemAsync(ExternalSystems externalSystem, List<string>? newTenants)
        {
            UpdateResult result = new UpdateResult();
            // The context is created outside the try, so a failure to create it is not converted
            // into an UpdateResult.
            using (SqlDbContext context = _factory.CreateDbContext())
            {
                try
                {

                    // Both sides are lowered before the LIKE comparison, so "Erp" and "ERP" count
                    // as the same name.
                    var esexists = await context.ExternalSystems.FirstOrDefaultAsync(es => EF.Functions.Like(es.Name.ToLower(), externalSystem.Name.ToLower()));
                    if (esexists != null)
                    {
                        result.Errors.Add(new UpdateError()
                        {
                            Code = "DuplicateName",
                            Description = "External System name already exists"
                        });
                        // A duplicate name returns a DuplicateName error before anything is
                        // changed or saved.
                        return result;
                    }

                    //Guard
                    if (externalSystem.Id == Guid.Empty)
                    {
                        // An empty Guid is replaced, so the stored system always has a non-empty
                        // Id.
                        externalSystem.Id = Guid.NewGuid();
                    }

                    //Hash the client secret
                    if (!string.IsNullOrEmpty(externalSystem.ClientSecret))
                    {
                        // The secret is replaced in place by a string form of its SHA-256 hash
                        // over its UTF-8 bytes, so the plain value on the passed object is
                        // overwritten. An empty or null secret is left untouched.
                        externalSystem.ClientSecret = HashHelper.BytesToString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(externalSystem.ClientSecret)));
                    }

                    if (newTenants == null)
                    {
                        throw new Exception("Tenant no longer exists");
                    }

                    context.ExternalSystems.Add(externalSystem);
                    // The system is saved first, and the tenant links are added and saved in a
                    // second step.
                    await context.SaveChangesAsync();

                    if (newTenants != null)
                    {
                        // Tenants are matched by exact name. Names with no matching tenant are
                        // skipped without an error.
                        var tenants = context.Tenants.Where(p => newTenants.Contains(p.Name));
                        // Creates the link collection when it is null, so the Add calls below have
                        // a list to add to.
                        externalSystem.ExternalSystemTenants ??= new List<ExternalSystemTenants>();
                        foreach (var tenant in tenants)
                        {
                            externalSystem.ExternalSystemTenants.Add(new ExternalSystemTenants()
                            {
                                ExternalSystem = externalSystem,
                                Tenant = tenant
                            });
                        }
                        await context.SaveChangesAsync();
                    }
                    else
                    {
                        // A null tenant list is reported as a failure; it is rejected before the
                        // system is saved.
                        throw new Exception("Tenant no longer exists");
                    }
                    await context.SaveChangesAsync();
                    result.Succeeded = true;
                }
                catch (Exception ex)
                {
                    // The failure is logged with the system name before it is returned as a
                    // CreateFailed error.
                    Log.Error(ex, "Error creating external system {Name}", externalSystem.Name);
                    result.Errors.Add(new UpdateError()
                    {
                        Code = "CreateFailed",
                        Description = ex.Message
                    });
                }
            }
            return result;
        }

        /// <summary>
        /// Adds a user only when no user with the same UserExtId exists; otherwise it returns a
        /// "User already exists" error and saves nothing.
        /// </summary>
        internal async Task<UpdateResult> AddUserAsync(SecurityUser newUser)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    var userexists = await context.SecurityUsers.Where(p => p.UserExtId == newUser.UserExtId).FirstOrDefaultAsync();
                    if (userexists == null)
                    {
                        //Add the new user
                        context.SecurityUsers.Add(newUser);
                        await context.SaveChangesAsync();
                        res.Succeeded = true;
                    }
                    else
                    {
                        res.Errors.Add(new UpdateError() { Description = "User already exists" });
                    }
                }
            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError() { Description = exc.Message });
            }
            return res;
        }

        internal Task<UpdateResult> AddGroupAsync(SecurityGroup newGroup)
            => AddGroupAsync(null, newGroup);

        /// <summary>
        /// Adds a group after requiring a name and external id, trimming both, settling its tenant
        /// and rejecting a duplicate external id.
        /// </summary>
        internal async Task<UpdateResult> AddGroupAsync(ClaimsGroup? cg, SecurityGroup newGroup)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                // Whitespace-only values count as missing and return before any database work.
                if (string.IsNullOrWhiteSpace(newGroup.Name) || string.IsNullOrWhiteSpace(newGroup.GroupExtId))
                {
                    res.Errors.Add(new UpdateError() { Description = "Group name and external object id are required" });
                    return res;
                }

                // Trimming happens before the duplicate lookup, so " abc " is compared as "abc".
                newGroup.Name = newGroup.Name.Trim();
                newGroup.GroupExtId = newGroup.GroupExtId.Trim();

                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    var tenant = await ResolveGroupTenantAsync(context, cg, newGroup.TenantIntId, newGroup.TenantId);
                    // Both tenant fields are overwritten from the resolved tenant, so whatever
                    // pair the caller sent is replaced by that tenant's values.
                    newGroup.TenantId = tenant.TenantId;
                    newGroup.TenantIntId = tenant.Id;

                    // The duplicate check uses GroupExtId only. Two groups may share a name but
                    // not an external id.
                    var groupexists = await context.SecurityGroups.Where(p => p.GroupExtId == newGroup.GroupExtId).FirstOrDefaultAsync();
                    if (groupexists == null)
                    {
                        //Add the new group
                        context.SecurityGroups.Add(newGroup);
                        await context.SaveChangesAsync();
                        res.Succeeded = true;
                    }
                    else
                    {
                        res.Errors.Add(new UpdateError() { Description = "Group already exists" });
                    }
                }

            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError() { Description = exc.Message });
            }
            return res;
        }

        /// <summary>
        /// Keeps the current name and external id by forwarding null for both, with no ClaimsGroup.
        /// </summary>
        internal Task<UpdateResult> UpdateGroupAsync(int groupId, bool isLocked, List<string> newRoles, List<string> newDepartments, string accessLabels)
            => UpdateGroupAsync(groupId, null, null, isLocked, newRoles, newDepartments, accessLabels);

        internal async Task<UpdateResult> UpdateGroupAsync(int groupId, string? newName, string? newGroupExtId, bool isLocked, List<string> newRoles, List<string> newDepartments, string accessLabels)
        {
            return await UpdateGroupAsync(null, groupId, newName, newGroupExtId, isLocked, newRoles, newDepartments, accessLabels, null);
        }

        /// <summary>
        /// Like the overload above, but passes the caller's ClaimsGroup through.
        /// </summary>
        internal Task<UpdateResult> UpdateGroupAsync(ClaimsGroup? cg, int groupId, bool isLocked, List<string> newRoles, List<string> newDepartments, string accessLabels)
            => UpdateGroupAsync(cg, groupId, null, null, isLocked, newRoles, newDepartments, accessLabels, null);

        /// <summary>
        /// Sets a user's lock, access labels and global admin flag, and replaces all of the user's
        /// role links with the roles and departments named in the lists.
        /// </summary>
        internal async Task<UpdateResult> UpdateUserAsync(int userId, bool isLocked, bool isGlobalAdmin, List<string> newRoles, List<string> newDepartments, string accessLabels)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    // UserRoles is loaded with the user so that Clear below removes the existing
                    // links rather than an empty, unloaded collection.
                    var user = await context.SecurityUsers.Include(p => p.UserRoles).FirstOrDefaultAsync(p => p.Id == userId);
                    if (user != null)
                    {
                        user.IsLocked = isLocked;
                        user.AccessLabels = accessLabels;
                        user.IsGlobalAdmin = isGlobalAdmin;

                        user.UserRoles.Clear();
                        if (newRoles is null)
                            return res;
                        // Roles and departments live in the same SecurityRoles table and are
                        // matched by exact name. Names that match nothing are ignored.
                        var roles = context.SecurityRoles.Where(p => newRoles.Contains(p.Name) || newDepartments.Contains(p.Name));
                        foreach (var role in roles)
                        {
                            user.UserRoles.Add(new SecurityUserRole()
                            {
                                User = user,
                                Role = role
                            });
                        }
                        await context.SaveChangesAsync();
                        res.Succeeded = true;
                    }
                    else
                    {
                        // A missing user is reported through the catch below as a "User no longer
                        // exists" error.
                        throw new Exception("User no longer exists");
                    }
                }
            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError(exc.Message));
            }
            return res;
        }

        internal Task<UpdateResult> UpdateDepartmentAsync(int roleId, string newName, string newProjects, string newAccounts, int? tenantId, Guid? externalSystemId = null)
            => UpdateDepartmentAsync(null, roleId, newName, newProjects, newAccounts, tenantId, externalSystemId);

        /// <summary>
        /// Renames a department role, sets its tenant and external system, and replaces its
        /// Projects and Accounts claims with new single values.
        /// </summary>
        internal async Task<UpdateResult> UpdateDepartmentAsync(ClaimsGroup? cg, int roleId, string newName, string newProjects, string newAccounts, int? tenantId, Guid? externalSystemId = null)
        {
            UpdateResult res = new UpdateResult();
            try
            {
                using (SqlDbContext context = _factory.CreateDbContext())
                {
                    // Tenant and Claims are loaded so the permission check and the claim
                    // replacement below work on the current data.
                    var role = await context.SecurityRoles.Include(p => p.Tenant).Include(p => p.Claims).FirstOrDefaultAsync(p => p.Id == roleId);
                    if (role != null)
                    {
                        EnsureCanManageRole(cg, role);

                        var tenant = await ResolveRoleTenantAsync(context, cg, tenantId);

                        // Only project and account claims are replaced. Claims of other types on
                        // the role are kept.
                        string[] claimTypes = new string[] { ClaimGroups.Projects.ToString(), ClaimGroups.Accounts.ToString() };

                        // Marks the matching claim rows for deletion. The reverse loop below also
                        // drops them from the loaded collection, so the collection and the tracked
                        // deletions agree before saving.
                        context.SecurityRoleClaims.RemoveRange(role.Claims.Where(p => claimTypes.Contains(p.ClaimType)));

                        // Runs from the end so that removing an element does not shift the
                        // positions still to be visited.
                        for (int i = role.Claims.Count - 1; i >= 0; i--)
                        {
                            if (claimTypes.Contains(role.Claims.ElementAt(i).ClaimType))
                            {
                                role.Claims.Remove(role.Claims.ElementAt(i));
                            }
                        }

                        role.Name = newName;
                        // The normalized name is upper-cased and trimmed, while Name keeps the
                        // value exactly as passed.
                        role.NormalizedName = newName.ToUpper().Trim();
                        role.TenantId = tenant?.Id;
                        // Only a null ClaimsGroup or a global admin may set the external system.
                        // Other callers always clear it.
                        role.ExternalSystemId = cg is null || cg.HasGlobalAdmin() ? externalSystemId : null;
                        // Saving here commits the claim deletions and the role changes before the
                        // new claims are added, so the old and new Projects and Accounts claims
                        // are never stored together.
                        await context.SaveChangesAsync();

                        // Each list arrives as one string and is stored as a single claim value.
                        // For example, newProjects "P1,P2" becomes one Projects claim with the
                        // value "P1,P2".
                        role.Claims.Add(new SecurityRoleClaim() { ClaimType = ClaimGroups.Projects.ToString(), ClaimValue = newProjects });
                        role.Claims.Add(new SecurityRoleClaim() { ClaimType = ClaimGroups.Accounts.ToString(), ClaimValue = newAccounts });
                        await context.SaveChangesAsync();

                        res.Succeeded = true;
                    }
                    else
                    {
                        throw new Exception("Department no longer exists");
                    }
                }
            }
            catch (Exception exc)
            {
                // The error description for this method contains the exception message followed by
                // its stack trace.
                res.Errors.Add(new UpdateError() { Description = exc.Message + " - " + exc.StackTrace });
            }
            return res;
        }

        /// <summary>
        /// Forwards with no ClaimsGroup and null for the three trailing arguments.
        /// </summary>
        internal Task<UpdateResult> UpdateRoleAsync(int roleId, string newName, string newWorkflows, List<string> newModules, List<string> newOther, int? tenantId, Guid? externalSystemId = null)
            => UpdateRoleAsync(null, roleId, newName, newWorkflows, newModules, newOther, tenantId, externalSystemId, null, null, null);
    }
}
