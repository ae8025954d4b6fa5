/*
 * Reads security users, groups, roles, tenants and external systems from the SQL database through
 * EF Core, and each query method opens its own context from the factory and disposes it before
 * returning. The caller's claims set the scope. Global admins see every row. Other users are
 * limited to rows matching their TenantId or, when present, their integer tenant id.
 * GetAllRolesAsync also stores its result in Roles and can then load inventory grants on the same
 * context.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Authorization;
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.IdentityModel.Tokens;
using ITfoxtec.Identity.Saml2;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services;

public partial class SecurityService
{
    public IEnumerable<SecurityUser> Users { get; internal set; }

    /// <summary>
    /// Replaced by each call to GetAllRolesAsync, so it holds the most recent caller's filtered
    /// result rather than a full role list.
    /// </summary>
    public IEnumerable<SecurityRole> Roles { get; internal set; }

    /// <summary>
    /// Each method creates a fresh context from this factory, so no context or change tracker is
    /// shared between calls.
    /// </summary>
    private readonly IDbContextFactory<SqlDbContext> _factory;
    private readonly IConfiguration _configuration;
    private readonly Data.Admin.ApplicationSettings _appSettings;

    public SecurityService(IDbContextFactory<SqlDbContext> factory, IConfiguration configuration, Data.Admin.ApplicationSettings appSettings)
    {
        this._factory = factory;
        this._configuration = configuration;
        this._appSettings = appSettings;
    }

    /// <summary>
    /// Global admins get every user, and other callers get only users with their own TenantId. With
    /// includeRoles, UserRoles and each Role are eager-loaded so they stay readable after the
    /// context is disposed.
    /// </summary>
    public async Task<IEnumerable<SecurityUser>> GetAllUsersAsync(ClaimsGroup? cg, bool includeRoles)
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            if (cg.HasGlobalAdmin())
            {
                if (includeRoles)
                {
                    return await context.SecurityUsers.Include(p => p.UserRoles).ThenInclude(p => p.Role).ToListAsync();
                }
                else
                {
                    return await context.SecurityUsers.ToListAsync();
                }
            }
            else
            {
                if (includeRoles)
                {
                    // Users are matched on TenantId only, unlike groups and roles, which can also
                    // match on the integer tenant id.
                    return await context.SecurityUsers.Where(p => p.TenantId == cg.User.TenantId).Include(p => p.UserRoles).ThenInclude(p => p.Role).ToListAsync();
                }
                else
                {
                    return await context.SecurityUsers.Where(p => p.TenantId == cg.User.TenantId).ToListAsync();
                }
            }
        }
    }

    /// <summary>
    /// TenantInt is always eager-loaded, whatever includeRoles is set to, so callers can read each
    /// group's tenant.
    /// </summary>
    public async Task<IEnumerable<SecurityGroup>> GetAllGroupsAsync(ClaimsGroup cg, bool includeRoles)
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            if (cg.HasGlobalAdmin())
            {
                if (includeRoles)
                {
                    return await context.SecurityGroups.Include(p => p.TenantInt).Include(p => p.GroupRoles).ThenInclude(p => p.Role).ToListAsync();
                }
                else
                {
                    return await context.SecurityGroups.Include(p => p.TenantInt).ToListAsync();
                }
            }
            else
            {
                if (includeRoles)
                {
                    // A group matches on the user's TenantId or on the user's TenantIntId. For
                    // example, a user with TenantId T and TenantIntId 5 gets groups with TenantId
                    // T or TenantIntId 5. If TenantIntId is null, only TenantId T matches.
                    return await context.SecurityGroups.Where(p => (p.TenantId == cg.User.TenantId) || 
                                                                                        (cg.User.TenantIntId.HasValue && p.TenantIntId == cg.User.TenantIntId.Value)).Include(p => p.TenantInt).Include(p => p.GroupRoles).ThenInclude(p => p.Role).ToListAsync();
                }
                else
                {
                    return await context.SecurityGroups.Where(p => (p.TenantId == cg.User.TenantId) || 
                                                                                         (cg.User.TenantIntId.HasValue && p.TenantIntId == cg.User.TenantIntId.Value)).Include(p => p.TenantInt).ToListAsync();
                }
            }
        }
    }

    /// <summary>
    /// Tenant and ExternalSystem are always loaded, and includeClaims adds Claims. The claim filter
    /// matches the group query's, except the role's own TenantId column is the one compared with
    /// the integer id.
    /// </summary>
    public async Task<IEnumerable<SecurityRole>> GetAllRolesAsync(ClaimsGroup? cg, bool includeClaims, bool includeInventories = false)
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            List<SecurityRole> res;

            if (cg.HasGlobalAdmin())
            {
                if (includeClaims)
                {
                    res = await context.SecurityRoles.Include(p => p.Claims)
                        .Include(p => p.Tenant)
                        .Include(p => p.ExternalSystem)
                        .ToListAsync();
                }
                else
                {
                    res = await context.SecurityRoles.Include(p => p.Tenant)
                        .Include(p => p.ExternalSystem)
                        .ToListAsync();
                }
            }
            else
            {
                // Non-GlobalAdmin must always be scoped by TenantId (and optionally TenantIntId when available).
                if (includeClaims)
                {
                    // The role's TenantId is compared with the user's TenantIntId, while the
                    // user's TenantId is compared through the Tenant navigation. A role with
                    // TenantId 5 therefore matches a user whose TenantIntId is 5.
                    res = await context.SecurityRoles.Where(p => (cg.User.TenantIntId.HasValue && p.TenantId == cg.User.TenantIntId.Value) || 
                                                                  (p.Tenant.TenantId == cg.User.TenantId))
                        .Include(p => p.Claims)
                        .Include(p => p.Tenant)
                        .Include(p => p.ExternalSystem)
                        .ToListAsync();
                }
                else
                {
                    res = await context.SecurityRoles.Where(p => (cg.User.TenantIntId.HasValue && p.TenantId == cg.User.TenantIntId.Value) || 
                                                                  (p.Tenant.TenantId == cg.User.TenantId))
                        .Include(p => p.Tenant)
                        .Include(p => p.ExternalSystem)
                        .ToListAsync();
                }
            }

            // Inventory grants are loaded role by role after the main query, so N roles cost N
            // extra queries. This must run before the using block disposes the context.
            if (includeInventories)
            {
                foreach (SecurityRole r in res)
                {
                    // The collection query includes LabelGrants and their Label, so the whole
                    // grant-to-label chain is filled in for each role.
                    await context.Entry(r).Collection(x => x.InventoryGrants!)
                        .Query()
                        .Include(x => x.LabelGrants!)
                        .ThenInclude(x => x.Label)
                        .LoadAsync();
                }
            }

            this.Roles = res;

            return res;
        }
    }

    /// <summary>
    /// Returns every tenant, unfiltered and ordered by Name, whatever the caller's claims.
    /// </summary>
    public async Task<List<Tenants>> GetAllTenantsAsync()
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            List<Tenants> res = await context.Tenants.OrderBy(p => p.Name).ToListAsync();

            return res;
        }
    }

    /// <summary>
    /// Scoped counterpart of the parameterless overload, with the same Name ordering.
    /// </summary>
    public async Task<List<Tenants>> GetAllTenantsAsync(ClaimsGroup cg)
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            IQueryable<Tenants> query = context.Tenants.AsQueryable();

            // Non-GlobalAdmin must only see their own tenant.
            // A tenant is considered "own" if either TenantId or the int Id
            // matches the user's corresponding claim.
            if (!cg.HasGlobalAdmin())
            {
                // Here the tenant's own Id is compared with the user's TenantIntId, which is the
                // same integer used against group and role tenant columns.
                query = query.Where(p => (p.TenantId == cg.User.TenantId) ||
                                         (cg.User.TenantIntId.HasValue && p.Id == cg.User.TenantIntId.Value));
            }

            List<Tenants> res = await query.OrderBy(p => p.Name).ToListAsync();

            return res;
        }
    }

    public async Task<List<ExternalSystems>> GetAllExternalSystemsAsync()
    {
        using (SqlDbContext context = this._factory.CreateDbContext())
        {
            // Each external system comes with its ExternalSystemTenants links, ordered by Name,
            // and no claim filter applies.
            List<ExternalSystems> res = await context.ExternalSystems.Include(p => p.ExternalSystemTenants).OrderBy(p => p.Name).ToListAsync();

            return res;
        }
    }

    /// <summary>
    /// Forwards to the two-argument overload, passing null as the first argument.
    /// </summary>
    internal Task<UpdateResult> CreateRoleAsync(SecurityRole role)
    {
        return this.CreateRoleAsync(null, role);
    }
}
