/*
 * Manages how inventory repositories from the server catalog are linked to tenants and validation
 * profiles, and edits access labels on folders inside each repository's own database. Every public
 * method first gets the caller's security state from the access service. ListForRolesAsync only
 * needs CanAdmin. The other methods require a global admin through RequireAdmin, either directly
 * or through RequireAdminRepository. Registrations, tenants, projects and access labels come from
 * the central SqlDbContext, while the catalog supplies repository names and connection strings.
 * SaveAsync calls OptionsAsync so that a saved profile must be one that the option list would
 * offer for that tenant.
 */
using System.Security.Claims;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Activities.Validation.Settings;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed class SelectionListInventoryAdminService
{
    private readonly IDbContextFactory<SqlDbContext> _factory;
    private readonly SelectionListAccessService _access;
    private readonly IInventoryRepositoryCatalog _repositories;

    public SelectionListInventoryAdminService(IDbContextFactory<SqlDbContext> factory, SelectionListAccessService access, IInventoryRepositoryCatalog repositories)
    { _factory = factory; _access = access; _repositories = repositories; }

    /// <summary>
    /// Returns one row per distinct catalog repository name in ordinal order, filled from its
    /// registration if one exists. For example, catalog names "b", "a", "a" with a registration
    /// only for "a" give two rows: "a" with its data, then "b" with an empty Id and "Niet
    /// gekoppeld" placeholders.
    /// </summary>
    public async Task<IReadOnlyList<SelectionListInventoryEdit>> ListAsync(ClaimsPrincipal principal, CancellationToken ct = default)
    {
        await RequireAdmin(principal, ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        // ToDictionaryAsync throws if two registrations share a repository name, so this depends
        // on the uniqueness check in SaveAsync.
        var registrations = await db.SelectionListInventories.AsNoTracking().Include(x => x.Tenant).ToDictionaryAsync(x => x.RepositoryName, StringComparer.Ordinal, ct);
        // A missing profile collection is treated as empty, so every registered row then shows
        // "Niet gekoppeld" as its profile name.
        var profiles = ProfilesCollection.SelectionListValidationSettingsProfiles ?? [];
        return _repositories.Repositories
            .Select(x => x.Name).Distinct(StringComparer.Ordinal).OrderBy(x => x, StringComparer.Ordinal)
            .Select(name => registrations.TryGetValue(name, out var registration)
                ? new SelectionListInventoryEdit { Id = registration.Id, RepositoryName = name, TenantId = registration.TenantId, TenantName = registration.Tenant.Name, ConfigId = registration.ConfigId, ProfileId = registration.ProfileId, IsEnabled = registration.IsEnabled, ProfileName = profiles.FirstOrDefault(p => p.Id == registration.ProfileId && p.ProjectId == registration.ConfigId)?.Name ?? "Niet gekoppeld" }
                : new SelectionListInventoryEdit { RepositoryName = name, TenantName = "Niet gekoppeld", ProfileName = "Niet gekoppeld" })
            .ToList();
    }

    /// <summary>
    /// Returns only registrations whose tenant the caller can manage, with identity and tenant
    /// fields but no profile or enabled data.
    /// </summary>
    public async Task<IReadOnlyList<SelectionListInventoryEdit>> ListForRolesAsync(ClaimsPrincipal principal, CancellationToken ct = default)
    {
        var state = await _access.GetStateAsync(principal, ct);
        if (!state.CanAdmin) throw new UnauthorizedAccessException();
        await using var db = await _factory.CreateDbContextAsync(ct);
        // The sort happens in the database before filtering, so the filtered result stays ordered
        // by repository name.
        var registrations = await db.SelectionListInventories.AsNoTracking().Include(x => x.Tenant).OrderBy(x => x.RepositoryName).ToListAsync(ct);
        return registrations.Where(x => state.CanManage(x.Tenant))
            .Select(x => new SelectionListInventoryEdit { Id = x.Id, RepositoryName = x.RepositoryName, TenantId = x.TenantId, TenantName = x.Tenant.Name })
            .ToList();
    }

    /// <summary>
    /// Builds the choices for the admin form, scoped to a single selected tenant.
    /// </summary>
    public async Task<SelectionListAdminOptions> OptionsAsync(ClaimsPrincipal principal, int? tenantId = null, CancellationToken ct = default)
    {
        var state = await RequireAdmin(principal, ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var allTenants = await db.Tenants.AsNoTracking().Where(x => x.IsActive).OrderBy(x => x.Name).ToListAsync(ct);
        var accessibleTenants = allTenants.Where(state.CanManage).ToArray();
        // An absent or unmanageable tenantId falls back to the first manageable tenant by name.
        var selectedTenant = accessibleTenants.FirstOrDefault(x => x.Id == tenantId) ?? accessibleTenants.FirstOrDefault();
        // With no manageable active tenant, every list in the result is empty.
        if (selectedTenant is null) return new SelectionListAdminOptions(state.User.IsGlobalAdmin, Array.Empty<string>(), Array.Empty<SelectionListTenantChoice>(), Array.Empty<SelectionListProfileChoice>());
        var registrations = await db.SelectionListInventories.AsNoTracking().Where(x => x.TenantId == selectedTenant.Id).ToListAsync(ct);
        var projects = await db.Projects.AsNoTracking().Include(x => x.Accounts).Include(x => x.Workflows).Where(x => x.IsActive).ToListAsync(ct);
        // A project counts as allowed for a global admin, when it is linked to the tenant through
        // accounts or workflows, or when a registration of this tenant already references it.
        var allowed = projects.Where(x => state.User.IsGlobalAdmin || x.Accounts.Any(a => a.TenantId == selectedTenant.Id) || x.Workflows.Any(w => w.TenantId == selectedTenant.Id) || registrations.Any(r => r.ConfigId == x.ProjectGuid)).Select(x => x.ProjectGuid).ToHashSet();
        // Default profiles are excluded, and each label reads "project name / profile name". The
        // First call always finds a project because allowed ids come from the loaded projects.
        var profiles = (ProfilesCollection.SelectionListValidationSettingsProfiles ?? [])
            .OfType<SelectionListValidationSettings>().Where(x => !x.IsDefault && allowed.Contains(x.ProjectId))
            .OrderBy(x => x.Name).Select(x => new SelectionListProfileChoice(x.ProjectId, x.Id, projects.First(p => p.ProjectGuid == x.ProjectId).Name + " / " + x.Name)).ToList();
        // Global admins see every catalog repository, and other users see only repositories
        // already registered to the selected tenant.
        var repositories = _repositories.Repositories.Where(x => state.User.IsGlobalAdmin || registrations.Any(r => r.RepositoryName == x.Name)).Select(x => x.Name).OrderBy(x => x, StringComparer.Ordinal).ToList();
        return new SelectionListAdminOptions(state.User.IsGlobalAdmin, repositories, accessibleTenants.Select(x => new SelectionListTenantChoice(x.Id, x.Name)).ToList(), profiles);
    }

    /// <summary>
    /// Creates a registration when edit.Id is Guid.Empty and otherwise updates the existing one,
    /// returning its Id. All checks run before any change is applied.
    /// </summary>
    public async Task<Guid> SaveAsync(ClaimsPrincipal principal, SelectionListInventoryEdit edit, CancellationToken ct = default)
    {
        var state = await RequireAdmin(principal, ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var current = edit.Id == Guid.Empty ? null : await db.SelectionListInventories.Include(x => x.Tenant).SingleOrDefaultAsync(x => x.Id == edit.Id, ct);
        if (edit.Id != Guid.Empty && current is null) throw new InvalidOperationException("De inventory bestaat niet meer.");
        // An existing registration keeps its repository, so renaming it means creating a new
        // registration.
        if (current is not null && !string.Equals(current.RepositoryName, edit.RepositoryName, StringComparison.Ordinal)) throw new InvalidOperationException("De repository van een bestaande koppeling kan niet worden gewijzigd.");
        var tenant = await db.Tenants.SingleOrDefaultAsync(x => x.Id == edit.TenantId && x.IsActive, ct);
        if (tenant is null || !state.CanManage(tenant)) throw new UnauthorizedAccessException("Tenant niet toegestaan.");
        if (!_repositories.Repositories.Any(x => string.Equals(x.Name, edit.RepositoryName, StringComparison.Ordinal))) throw new InvalidOperationException("Kies een repository uit de serverconfiguratie.");
        // Keeps repository names unique across registrations while ignoring the row being edited.
        if (await db.SelectionListInventories.AnyAsync(x => x.RepositoryName == edit.RepositoryName && x.Id != edit.Id, ct)) throw new InvalidOperationException("Deze repository is al geregistreerd.");
        var options = await OptionsAsync(principal, edit.TenantId, ct);
        // Profile validation runs only when the registration is enabled or either id is set. A
        // disabled registration with both ids empty is saved without a profile.
        if (edit.IsEnabled || edit.ProfileId != Guid.Empty || edit.ConfigId != Guid.Empty)
        {
            if (!options.Profiles.Any(x => x.ConfigId == edit.ConfigId && x.ProfileId == edit.ProfileId)) throw new UnauthorizedAccessException("Kies een toegestaan SelectionListValidation-profiel.");
            // Single throws when the pair matches zero or several profiles. The check above
            // guarantees at least one match among the offered profiles.
            var selectedProfile = (SelectionListValidationSettings)ProfilesCollection.SelectionListValidationSettingsProfiles!.Single(x => x.Id == edit.ProfileId && x.ProjectId == edit.ConfigId);
            var validationErrors = selectedProfile.ValidateConfiguration(selectedProfile.ValidationProfile);
            if (validationErrors.Count > 0)
                throw new InvalidOperationException(string.Join(" ", validationErrors));
        }
        // A new registration gets a fresh Guid and is added to the context. A loaded one is
        // already tracked in Local, so it is not added twice.
        current ??= new()
        {
            Id = Guid.NewGuid()
        };
        if (!db.SelectionListInventories.Local.Contains(current)) db.Add(current);
        current.RepositoryName = edit.RepositoryName;
        current.TenantId = tenant.Id;
        current.ConfigId = edit.ConfigId;
        current.ProfileId = edit.ProfileId;
        current.IsEnabled = edit.IsEnabled;
        await db.SaveChangesAsync(ct);
        return current.Id;
    }

    /// <summary>
    /// Returns pages of 20 folders ordered by path and then Id, which keeps paging stable. Page 3
    /// skips 60 rows, and a negative page is clamped to 0.
    /// </summary>
    public async Task<IReadOnlyList<SelectionListFolderLabel>> FindFoldersAsync(ClaimsPrincipal principal, Guid inventoryId, string pathPrefix, int page, CancellationToken ct = default)
    {
        var cs = await RequireAdminRepository(principal, inventoryId, ct);
        await using var db = Brateria.Enterprise.Repository.Data.InventoryDatabase.Create(cs);
        var query = db.DocumentFolders.AsNoTracking();
        // A null or empty prefix lists every folder.
        if (!string.IsNullOrEmpty(pathPrefix)) query = query.Where(x => x.RelativePath.StartsWith(pathPrefix));
        var pageSize = 20;
        var offset = Math.Clamp(page, 0, 1_000_000) * pageSize;
        return await query.OrderBy(x => x.RelativePath).ThenBy(x => x.Id).Skip(offset).Take(pageSize)
            .Select(x => new SelectionListFolderLabel(x.Id, x.InventorySource.Name, x.RelativePath, x.InventoryAccessLabel))
            .ToListAsync(ct);
    }

    /// <summary>
    /// Sets a folder's access label using a compare-and-set. The call fails if the stored label no
    /// longer equals expectedLabel. The length check runs before any authorization check.
    /// </summary>
    public async Task SaveFolderLabelAsync(ClaimsPrincipal principal, Guid inventoryId, long folderId, string? expectedLabel, string? label, CancellationToken ct = default)
    {
        if (label?.Length > 128) throw new InvalidOperationException("InventoryAccessLabel mag maximaal 128 tekens bevatten.");
        var cs = await RequireAdminRepository(principal, inventoryId, ct);
        await using var db = Brateria.Enterprise.Repository.Data.InventoryDatabase.Create(cs);
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        // The lock is taken inside the transaction and before the folder is read, so the
        // comparison and the write both come after it.
        await Brateria.Enterprise.Repository.Helpers.InventoryWriteLock.AcquireAsync(db, ct);
        // A blank or whitespace label skips the check and clears the folder label to null.
        if (!string.IsNullOrWhiteSpace(label))
        {
            await using var central = await _factory.CreateDbContextAsync(ct);
            // A non-blank label must exist as an access label for this inventory in the central
            // database.
            if (!await central.Set<Brateria.Enterprise.Common.Structures.InventoryAccessLabel>().AnyAsync(x => x.InventoryId == inventoryId && x.Name == label, ct))
                throw new InvalidOperationException("Selecteer een accesslabel uit deze repository.");
        }
        var folder = await db.DocumentFolders.SingleOrDefaultAsync(x => x.Id == folderId, ct) ?? throw new InvalidOperationException("De folder bestaat niet meer.");
        // The comparison is ordinal, and a null expectedLabel matches only a folder with no label.
        if (!string.Equals(folder.InventoryAccessLabel, expectedLabel, StringComparison.Ordinal)) throw new InvalidOperationException("Het folderlabel is intussen gewijzigd. Vernieuw de lijst.");
        folder.InventoryAccessLabel = string.IsNullOrWhiteSpace(label) ? null : label;
        folder.UpdatedAt = DateTime.UtcNow;
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
    }

    /// <summary>
    /// Maps an inventory id to its repository connection string. A missing inventory and an
    /// unmanageable tenant both raise the same UnauthorizedAccessException. SingleOrDefault throws
    /// if the catalog lists the name twice.
    /// </summary>
    private async Task<string> RequireAdminRepository(ClaimsPrincipal principal, Guid id, CancellationToken ct)
    {
        var state = await RequireAdmin(principal, ct);
        await using var db = await _factory.CreateDbContextAsync(ct);
        var inventory = await db.SelectionListInventories.AsNoTracking().Include(x => x.Tenant).SingleOrDefaultAsync(x => x.Id == id, ct);
        if (inventory is null || !state.CanManage(inventory.Tenant)) throw new UnauthorizedAccessException();
        return _repositories.Repositories.SingleOrDefault(x => string.Equals(x.Name, inventory.RepositoryName, StringComparison.Ordinal))?.ConnectionString ?? throw new InvalidOperationException("Repository niet geconfigureerd.");
    }

    /// <summary>
    /// Allows only global admins, and returns the state so callers can still check CanManage for
    /// each tenant.
    /// </summary>
    private async Task<SelectionListSecurityState> RequireAdmin(ClaimsPrincipal principal, CancellationToken ct)
    {
        var state = await _access.GetStateAsync(principal, ct);
        if (!state.User.IsGlobalAdmin) throw new UnauthorizedAccessException("Inventorybeheer vereist een global admin.");
        return state;
    }
}
