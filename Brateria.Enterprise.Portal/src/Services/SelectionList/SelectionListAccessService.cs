/*
 * Resolves a signed-in principal into security state and uses it to gate access to selection-list
 * inventories and their documents. GetStateAsync loads the user with direct roles, adds roles from
 * matching groups, and then loads those roles with tenant, claims and inventory label grants.
 * ListAsync and RequireAsync both start from that state: an inventory is usable only when
 * LabelsFor grants it labels and its repository name resolves through Find. RequireDocumentAsync
 * builds on RequireAsync and checks the document's folder label against the granted labels. Each
 * method opens and disposes its own context.
 */
using System.Globalization;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Options;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using EFDb = Brateria.Enterprise.Repository.Data;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListAccessService(
    IDbContextFactory<SqlDbContext> factory, ISelectionListIdentitySource identities,
    IInventoryRepositoryCatalog repositories)
{
    public async Task<SelectionListSecurityState> GetStateAsync(
        System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct = default) {
        // Unauthenticated principals are rejected before any identity lookup or database work.
        if (principal.Identity?.IsAuthenticated != true) throw new UnauthorizedAccessException();
        var identity = await identities.ResolveAsync(principal);
        await using var db = await factory.CreateDbContextAsync(ct);
        var user = await db.SecurityUsers.AsNoTracking().Include(x => x.UserRoles)
            .SingleOrDefaultAsync(x => x.Id == identity.UserId, ct);
        // A missing user and a locked user fail in the same way as an unauthenticated one.
        if (user is null || user.IsLocked) throw new UnauthorizedAccessException();
        // Only unlocked groups whose external id is among the identity's group ids are loaded;
        // tenant matching happens in memory below.
        var groups = await db.SecurityGroups.AsNoTracking().Include(x => x.GroupRoles).Include(x => x.TenantInt)
            .Where(x => !x.IsLocked && identity.GroupIds.Contains(x.GroupExtId)).ToListAsync(ct);
        // Null UserRoles counts as empty; the set also collapses role ids that appear both
        // directly and through groups.
        var roleIds = (user.UserRoles ?? new List<SecurityUserRole>()).Select(x => x.RoleId).ToHashSet();
        // Integer tenant ids decide when user and group both have one, so user 5 matches group 5
        // whatever their string ids are; otherwise string tenant ids are compared ignoring case.
        foreach (var group in groups.Where(x => user.TenantIntId.HasValue && x.TenantIntId.HasValue
                 ? x.TenantIntId == user.TenantIntId
                 : string.Equals(x.TenantId, user.TenantId, StringComparison.OrdinalIgnoreCase)))
            roleIds.UnionWith(group.GroupRoles.Select(x => x.RoleId));
        var roles = await db.SecurityRoles.AsNoTracking().Include(x => x.Tenant).Include(x => x.Claims)
            .Include(x => x.InventoryGrants).ThenInclude(x => x.LabelGrants).ThenInclude(x => x.Label)
            .Where(x => roleIds.Contains(x.Id)).ToListAsync(ct);
        return new(user, roles);
    }

    public async Task<IReadOnlyList<SelectionListInventoryChoice>> ListAsync(System.Security.Claims.ClaimsPrincipal principal, CancellationToken ct = default) {
        var state = await GetStateAsync(principal, ct);
        await using var db = await factory.CreateDbContextAsync(ct);
        // All enabled inventories are loaded first, because LabelsFor and Find run in memory.
        var rows = await db.SelectionListInventories.AsNoTracking().Include(x => x.Tenant).Where(x => x.IsEnabled).ToListAsync(ct);
        // Inventories are kept only if they have at least one granted label and a catalog
        // repository, then sorted by ordinal name.
        return rows.Where(x => state.LabelsFor(x).Length > 0 && Find(x.RepositoryName) is not null)
            .OrderBy(x => x.RepositoryName, StringComparer.Ordinal).Select(x => new SelectionListInventoryChoice(x.Id, x.RepositoryName)).ToList();
    }

    public async Task<SelectionListRepositoryAccess> RequireAsync(
        System.Security.Claims.ClaimsPrincipal principal, Guid inventoryId, CancellationToken ct = default) {
        var state = await GetStateAsync(principal, ct);
        await using var db = await factory.CreateDbContextAsync(ct);
        var row = await db.SelectionListInventories.AsNoTracking().Include(x => x.Tenant).SingleOrDefaultAsync(x => x.Id == inventoryId, ct);
        // An unknown inventory id yields no labels and takes the same denial path as a missing
        // grant or an unknown repository.
        var labels = row is null ? [] : state.LabelsFor(row);
        var repository = row is null ? null : Find(row.RepositoryName);
        if (labels.Length == 0 || repository is null) throw new UnauthorizedAccessException("Geen toegang tot deze inventory.");
        // The user id is passed both as is and as an invariant-culture string.
        return new SelectionListRepositoryAccess(row, repository.ConnectionString, state.User.Id,
            state.User.Id.ToString(CultureInfo.InvariantCulture), labels);
    }

    public async Task<SelectionListRepositoryAccess> RequireDocumentAsync(
        System.Security.Claims.ClaimsPrincipal principal, Guid inventoryId, long documentId, CancellationToken ct = default) {
        var access = await RequireAsync(principal, inventoryId, ct);
        // The context targets the inventory repository's own database and is disposed when the
        // method returns.
        await using EFDb.SqlDbContext db = access.Open();
        // Documents without a folder are filtered out, so they give a null label just like unknown
        // ids do, and Allows decides the result.
        var label = await db.Documents.Where(x => x.Id == documentId && x.DocumentFolderId != null)
            .Select(x => x.DocumentFolder.InventoryAccessLabel).SingleOrDefaultAsync(ct);
        if (!access.Allows(label)) throw new UnauthorizedAccessException("Geen toegang tot dit document.");
        return access;
    }

    /// <summary>
    /// Matching is case-sensitive. SingleOrDefault throws if two catalog entries share the exact
    /// name.
    /// </summary>
    private InventoryRepositoryItem? Find(string name)
        => repositories.Repositories.SingleOrDefault(x => string.Equals(x.Name, name, StringComparison.Ordinal));
}
