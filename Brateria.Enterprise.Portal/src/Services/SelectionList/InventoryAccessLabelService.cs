/*
 * Keeps a central list of access label names for each inventory and applies those names to folder
 * rows in that inventory's own repository database, where each folder stores its label as plain
 * text. Every entry point first passes Require, which checks the caller against the inventory's
 * tenant. The first time an inventory is used, the distinct labels already on its folders are
 * imported into the central list. Writes open a transaction on the repository, call
 * InventoryWriteLock.AcquireAsync inside it, run Require again, save central changes in a fresh
 * context, and commit the repository transaction last. Folder labelling takes two calls:
 * PrepareAsync records the current labels, and ApplyAsync refuses to continue if they have changed
 * since.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data.Inventory;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Helpers;
using System.Security.Claims;
using SqlDbContext = Brateria.Enterprise.Structures.DbContexts.SqlDbContext;
using RepositoryDbContext = Brateria.Enterprise.Repository.Data.SqlDbContext;
namespace Brateria.Enterprise.Portal.Services.SelectionList;

public sealed partial class InventoryAccessLabelService
{
    /// <summary>
    /// Creates a short-lived central context per operation. Every method disposes its own context
    /// and never keeps one on the instance.
    /// </summary>
    private IDbContextFactory<SqlDbContext> contextFactory;

    private SelectionListAccessService accessService;

    /// <summary>
    /// Maps repository names to connection strings. Open and ValidateBulkAsync look entries up here
    /// by name.
    /// </summary>
    private IInventoryRepositoryCatalog repositoryCatalog;

    public InventoryAccessLabelService(
      IDbContextFactory<SqlDbContext> factory,
      SelectionListAccessService access,
      IInventoryRepositoryCatalog repositories)
    {
        contextFactory = factory;
        accessService = access;
        repositoryCatalog = repositories;
    }

    /// <summary>
    /// Returns an untracked copy of the inventory with its Tenant loaded, or throws
    /// UnauthorizedAccessException. Locked users are always rejected, and global=true also requires
    /// a global admin. Otherwise access needs a global admin, a user who can manage the tenant, or
    /// the Administration module. For example, a non-admin with the Administration module and
    /// global=false passes for any existing inventory. A missing id throws the same exception as a
    /// refusal.
    /// </summary>
    private async Task<SelectionListInventory> Require(
      ClaimsPrincipal principal,
      Guid id,
      bool global,
      CancellationToken ct)
    {
        SelectionListSecurityState state = await accessService.GetStateAsync(principal, ct);
        if (state.User.IsLocked || (global && !state.User.IsGlobalAdmin))
            throw new UnauthorizedAccessException();
        SqlDbContext db = await contextFactory.CreateDbContextAsync(ct);
        SelectionListInventory selectionListInventory;
        try
        {
            SelectionListInventory inventory = await db.SelectionListInventories.AsNoTracking()
          .Include(x => x.Tenant)
          .SingleOrDefaultAsync(x => x.Id == id, ct);
            // When global is true, the user has already been checked as a global admin, so this
            // condition fails only for a missing inventory.
            if (inventory == null || (!state.User.IsGlobalAdmin && !state.CanManage(inventory.Tenant) && !state.HasModule(Modules.Administration)))
                throw new UnauthorizedAccessException();
            selectionListInventory = inventory;
        }
        finally
        {
            if (db != null)
                await db.DisposeAsync();
        }
        return selectionListInventory;
    }

    /// <summary>
    /// Matches the repository name exactly (ordinal). If no entry matches or its connection string
    /// is null, it throws. If two entries share a name, SingleOrDefault throws. The caller owns and
    /// must dispose the returned context.
    /// </summary>
    private RepositoryDbContext Open(SelectionListInventory inventory)
    {
        string connectionString = repositoryCatalog.Repositories.SingleOrDefault(x => string.Equals(x.Name, inventory.RepositoryName, StringComparison.Ordinal))?.ConnectionString;
        return InventoryDatabase.Create(connectionString ?? throw new InvalidOperationException("Repository niet geconfigureerd."));
    }

    private static async Task Import(
      SqlDbContext central,
      SelectionListInventory inventory,
      RepositoryDbContext repository,
      CancellationToken ct)
    {
        // Reads the inventory again through the tracked central context, so the flag reflects the
        // database now and not the caller's earlier snapshot.
        SelectionListInventory current = await central.SelectionListInventories.SingleAsync(x => x.Id == inventory.Id, ct);
        if (current.AccessLabelsInitialized)
            return;
        // Null and empty labels are filtered in the database. Whitespace-only labels are dropped
        // in memory in the loop below.
        List<string> values = await repository.DocumentFolders.Where(x => x.InventoryAccessLabel != null && x.InventoryAccessLabel != "").Select(x => x.InventoryAccessLabel).Distinct().ToListAsync(ct);
        List<string> existing = await central.Set<InventoryAccessLabel>().Where(x => x.InventoryId == inventory.Id).Select(x => x.Name).ToListAsync(ct);
        // The names already stored go into an ordinal set, so only new names are added. For
        // example, folders labelled "A", "B", "A" with "B" already stored add only "A".
        HashSet<string> set = existing.ToHashSet(StringComparer.Ordinal);
        foreach (string str in values.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            if (set.Add(str))
                central.Add(new InventoryAccessLabel()
                {
                    Id = Guid.NewGuid(),
                    InventoryId = inventory.Id,
                    Name = str
                });
        }
        // The new labels and the flag are written in one SaveChangesAsync, so they are stored
        // together.
        current.AccessLabelsInitialized = true;
        await central.SaveChangesAsync(ct);
    }

    /// <summary>
    /// A set flag on the caller's snapshot skips all database work. If the snapshot is stale,
    /// Import re-reads the flag after the lock is taken and adds nothing.
    /// </summary>
    private async Task EnsureImported(SelectionListInventory inventory, CancellationToken ct)
    {
        if (!inventory.AccessLabelsInitialized)
        {
            RepositoryDbContext repository = this.Open(inventory);
            try
            {
                IDbContextTransaction tx = await repository.Database.BeginTransactionAsync(ct);
                try
                {
                    await InventoryWriteLock.AcquireAsync(repository, ct);
                    SqlDbContext central = await this.contextFactory.CreateDbContextAsync(ct);
                    try
                    {
                        await InventoryAccessLabelService.Import(central, inventory, repository, ct);
                        // Import only reads from the repository, so this commit ends the
                        // transaction that held the lock. The central changes were already saved
                        // inside Import.
                        await tx.CommitAsync(ct);
                    }
                    finally
                    {
                        if (central != null)
                            await central.DisposeAsync();
                    }
                }
                finally
                {
                    if (tx != null)
                        await tx.DisposeAsync();
                }
            }
            finally
            {
                if (repository != null)
                    await repository.DisposeAsync();
            }
        }
    }

    /// <summary>
    /// Lists the labels of every inventory whose tenant the caller can manage, importing each
    /// inventory first. The caller needs CanAdmin. If no inventory qualifies, Choices gets an empty
    /// array and the result is empty.
    /// </summary>
    public async Task<IReadOnlyList<InventoryAccessLabelChoice>> OptionsForRolesAsync(
      ClaimsPrincipal principal,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListSecurityState securityState = await this.accessService.GetStateAsync(principal, ct);
        SelectionListSecurityState state = securityState;
        if (!state.CanAdmin)
            throw new UnauthorizedAccessException();
        SqlDbContext db = await this.contextFactory.CreateDbContextAsync(ct);
        try
        {
            List<SelectionListInventory> inventories = 
                await db.SelectionListInventories
                .AsNoTracking()
                .Include(x => x.Tenant)
                .ToListAsync(ct);
            // Tenant filtering runs in memory because CanManage is a method on the security state
            // and cannot be translated to a database query.
            List<SelectionListInventory> list = inventories.Where(x => state.CanManage(x.Tenant)).ToList();
            foreach (SelectionListInventory current in list)
            {
                await EnsureImported(current, ct);
            }
            Guid[] array = list.Select(x => x.Id).ToArray();
            return await Choices(db, array, ct);
        }
        finally
        {
            if (db != null)
                await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Resolves the inventory by repository name. If none exists, it returns Guid.Empty with an
    /// empty list before any access check. If several inventories share the name,
    /// SingleOrDefaultAsync throws.
    /// </summary>
    public async Task<ValueTuple<Guid, IReadOnlyList<InventoryAccessLabelChoice>>> OptionsForRepositoryAsync(
      ClaimsPrincipal principal,
      string repositoryName,
      CancellationToken ct = default(CancellationToken))
    {
        SqlDbContext db = await this.contextFactory.CreateDbContextAsync(ct);
        try
        {
            Guid? nullable = await db.SelectionListInventories.Where(x => x.RepositoryName == repositoryName).Select(x => (Guid?)x.Id).SingleOrDefaultAsync(ct);
            if (!nullable.HasValue)
                return new ValueTuple<Guid, IReadOnlyList<InventoryAccessLabelChoice>>(Guid.Empty, Array.Empty<InventoryAccessLabelChoice>());
            SelectionListInventory inventory = await this.Require(principal, nullable.Value, false, ct);
            await this.EnsureImported(inventory, ct);
            Guid valueOrDefault = nullable.GetValueOrDefault();
            // This query runs after EnsureImported has committed, so it includes labels that were
            // just imported.
            IReadOnlyList<InventoryAccessLabelChoice> readOnlyList = await InventoryAccessLabelService.Choices(db, new Guid[1]
            {
        nullable.Value
            }, ct);
            return new ValueTuple<Guid, IReadOnlyList<InventoryAccessLabelChoice>>(valueOrDefault, readOnlyList);
        }
        finally
        {
            if (db != null)
                await db.DisposeAsync();
        }
    }

    /// <summary>
    /// Global admins only. For each central label, returns the number of folders carrying that
    /// exact name and the sorted names of the roles granted it.
    /// </summary>
    public async Task<IReadOnlyList<InventoryAccessLabelUsage>> ListAsync(
      ClaimsPrincipal principal,
      Guid id,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, id, true, ct);
        await this.EnsureImported(inventory, ct);
        RepositoryDbContext repository = this.Open(inventory);
        try
        {
            // Counts are grouped by the stored text and keyed by ordinal name. A label with no
            // folders gets 0 from GetValueOrDefault below.
            Dictionary<string, int> counts = await repository.DocumentFolders
                .Where(x => x.InventoryAccessLabel != null)
                .GroupBy(x => x.InventoryAccessLabel)
                .Select(x => new { Name = x.Key, Count = x.Count() })
                .ToDictionaryAsync(x => x.Name, x => x.Count, StringComparer.Ordinal, ct);
            SqlDbContext central = await this.contextFactory.CreateDbContextAsync(ct);
            try
            {
                List<InventoryAccessLabel> labels = await central.Set<InventoryAccessLabel>().AsNoTracking().Where(x => x.InventoryId == id).OrderBy(x => x.Name).ToListAsync(ct);
                // All grants for the inventory are loaded once and matched to labels in memory.
                // For example, label "A" on 3 folders with roles "Z" and "B" becomes ("A", 3,
                // ["B", "Z"]).
                var grants = await central.Set<SecurityRoleInventoryLabel>().Where(x => x.InventoryId == id).Select(x => new { LabelId = x.LabelId, Name = x.Grant.Role.Name }).ToListAsync(ct);
                return labels.Select(x => new InventoryAccessLabelUsage(x.Id, x.Name, counts.GetValueOrDefault(x.Name), grants.Where(g => g.LabelId == x.Id).Select(g => g.Name).OrderBy(n => n).ToArray())).ToArray();
            }
            finally
            {
                if (central != null)
                    await central.DisposeAsync();
            }
        }
        finally
        {
            if (repository != null)
                await repository.DisposeAsync();
        }
    }

    public async Task AddAsync(
      ClaimsPrincipal principal,
      Guid id,
      string name,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, id, true, ct);
        // The name is trimmed before validation, so it must have 1 to 128 characters after
        // trimming.
        name = name?.Trim();
        if (string.IsNullOrWhiteSpace(name) || name.Length > 128)
            throw new InvalidOperationException("Een accesslabel bevat 1 tot 128 tekens.");
        RepositoryDbContext repository = this.Open(inventory);
        try
        {
            IDbContextTransaction tx = await repository.Database.BeginTransactionAsync(ct);
            try
            {
                await InventoryWriteLock.AcquireAsync(repository, ct);
                // Checking access again after the lock catches rights revoked while this call was
                // waiting.
                await Require(principal, id, true, ct);
                SqlDbContext central = await contextFactory.CreateDbContextAsync(ct);
                try
                {
                    // Importing first means the duplicate check below also sees names taken from
                    // existing folders.
                    await Import(central, inventory, repository, ct);
                    bool exists = await central.Set<InventoryAccessLabel>().AnyAsync(x => x.InventoryId == id && x.Name == name, ct);
                    if (exists)
                        throw new InvalidOperationException("Dit accesslabel bestaat al in deze repository.");
                    central.Add(new InventoryAccessLabel
                    {
                        Id = Guid.NewGuid(),
                        InventoryId = id,
                        Name = name
                    });
                    await central.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                }
                finally
                {
                    if (central != null)
                        await central.DisposeAsync();
                }
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }
        }
        finally
        {
            if (repository != null)
                await repository.DisposeAsync();
        }
    }

    /// <summary>
    /// Removes a label only when no folder carries its exact name and no role grant refers to it.
    /// This method does not import.
    /// </summary>
    public async Task DeleteAsync(
      ClaimsPrincipal principal,
      Guid id,
      Guid labelId,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, id, true, ct);
        RepositoryDbContext repository = this.Open(inventory);
        try
        {
            IDbContextTransaction tx = await repository.Database.BeginTransactionAsync(ct);
            try
            {
                await InventoryWriteLock.AcquireAsync(repository, ct);
                await Require(principal, id, true, ct);
                SqlDbContext central = await contextFactory.CreateDbContextAsync(ct);
                try
                {
                    InventoryAccessLabel label = await FindLabel(central, id, labelId, ct);
                    List<string> roles = await central.Set<SecurityRoleInventoryLabel>().Where(x => x.LabelId == labelId).Select(x => x.Grant.Role.Name).ToListAsync(ct);
                    int count = await repository.DocumentFolders.CountAsync(x => x.InventoryAccessLabel == label.Name, ct);
                    if (roles.Count > 0 || count > 0)
                        throw new InvalidOperationException($"Label wordt gebruikt door {count} folder(s) en {roles.Count} rol(len){(roles.Count == 0 ? "." : ": " + string.Join(", ", roles))}");
                    central.Remove(label);
                    try
                    {
                        await central.SaveChangesAsync(ct);
                    }
                    catch (DbUpdateException)
                    {
                        // A save failure here is reported as a role link added in the meantime,
                        // and the repository transaction is not committed.
                        throw new InvalidOperationException("Het label is intussen aan een rol gekoppeld. Vernieuw de lijst.");
                    }
                    await tx.CommitAsync(ct);
                }
                finally
                {
                    if (central != null)
                        await central.DisposeAsync();
                }
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }
        }
        finally
        {
            if (repository != null)
                await repository.DisposeAsync();
        }
    }

    private static async Task<InventoryAccessLabel> FindLabel(
      SqlDbContext db,
      Guid id,
      Guid labelId,
      CancellationToken ct)
    {
        // Matching on both ids makes a label from another inventory fail the same way as a missing
        // one.
        InventoryAccessLabel inventoryAccessLabel = await db.Set<InventoryAccessLabel>().SingleOrDefaultAsync(x => x.Id == labelId && x.InventoryId == id, ct);
        return inventoryAccessLabel ?? throw new InvalidOperationException("Het accesslabel bestaat niet in deze repository. Vernieuw de lijst.");
    }

    /// <summary>
    /// Needs only non-global access. Ids with no folder are left out of the result instead of
    /// raising an error.
    /// </summary>
    public async Task<IReadOnlyList<FolderAccessLabelValue>> ReadFoldersAsync(
      ClaimsPrincipal principal,
      Guid id,
      IReadOnlyCollection<long> folderIds,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, id, false, ct);
        long[] ids = InventoryAccessLabelService.ValidateIds(folderIds);
        RepositoryDbContext repository = this.Open(inventory);
        try
        {
            return await InventoryAccessLabelService.ReadFolders(repository, ids, ct);
        }
        finally
        {
            if (repository != null)
                await repository.DisposeAsync();
        }
    }

    /// <summary>
    /// The access labels of the given inventories, by repository and name.
    /// </summary>
    private static async Task<IReadOnlyList<InventoryAccessLabelChoice>> Choices(SqlDbContext db, Guid[] inventoryIds, CancellationToken ct)
    {
        // An empty id array matches no rows.
        return await db.Set<InventoryAccessLabel>().AsNoTracking()
            .Where(x => inventoryIds.Contains(x.InventoryId))
            .OrderBy(x => x.Inventory.RepositoryName).ThenBy(x => x.Name)
            .Select(x => new InventoryAccessLabelChoice(x.Id, x.InventoryId, x.Inventory.TenantId, x.Inventory.RepositoryName, x.Name))
            .ToListAsync(ct);
    }

    /// <summary>
    /// The access label of each of the given folders that exists.
    /// </summary>
    private static async Task<IReadOnlyList<FolderAccessLabelValue>> ReadFolders(RepositoryDbContext repository, long[] folderIds, CancellationToken ct)
    {
        // The results are untracked, so PrepareAsync can keep them as a snapshot for ApplyAsync to
        // compare against.
        return await repository.DocumentFolders.AsNoTracking()
            .Where(x => folderIds.Contains(x.Id))
            .OrderBy(x => x.Id)
            .Select(x => new FolderAccessLabelValue(x.Id, x.InventoryAccessLabel))
            .ToListAsync(ct);
    }

    private static long[] ValidateIds(IReadOnlyCollection<long> ids)
    {
        // The limit applies to the raw count before duplicates are removed, so 101 copies of one
        // id are rejected. Every id must be positive.
        if (ids == null || ids.Count == 0 || ids.Count > 100 || ids.Any(x => x <= 0L))
            throw new InvalidOperationException("Selecteer 1 tot 100 folders.");
        // Duplicates are dropped here. For example, [5, 5, 7] passes and becomes [5, 7].
        return ids.Distinct().ToArray();
    }

    /// <summary>
    /// Read-only and without the write lock. It checks that the label exists and records each found
    /// folder's current label. Folders that were not found are dropped, so the change may list
    /// fewer folders than were requested.
    /// </summary>
    public async Task<FolderAccessLabelChange> PrepareAsync(
      ClaimsPrincipal principal,
      Guid id,
      Guid labelId,
      IReadOnlyCollection<long> folderIds,
      bool remove,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, id, true, ct);
        SqlDbContext central = await this.contextFactory.CreateDbContextAsync(ct);
        try
        {
            InventoryAccessLabel label = await FindLabel(central, id, labelId, ct);
            RepositoryDbContext repository = this.Open(inventory);
            try
            {
                IReadOnlyList<FolderAccessLabelValue> folders = await InventoryAccessLabelService.ReadFolders(repository, InventoryAccessLabelService.ValidateIds(folderIds), ct);
                // Replacements counts folders that already carry a different non-blank label. For
                // example, null, "A" and "B" with target "B" gives 1. When removing, it is always
                // 0.
                return new FolderAccessLabelChange(id, labelId, remove, folders, remove ? 0 : folders.Count(x => !string.IsNullOrWhiteSpace(x.Label) && x.Label != label.Name));
            }
            finally
            {
                if (repository != null)
                    await repository.DisposeAsync();
            }
        }
        finally
        {
            if (central != null)
                await central.DisposeAsync();
        }
    }

    /// <summary>
    /// Sets the label on the folders of a prepared change, or takes it off them, and returns how many folders changed.
    /// The folders must still carry the labels the change was prepared with; replacing another label needs the user's
    /// confirmation.
    /// </summary>
    public async Task<int> ApplyAsync(
      ClaimsPrincipal principal,
      FolderAccessLabelChange change,
      bool confirmed,
      CancellationToken ct = default(CancellationToken))
    {
        SelectionListInventory inventory = await this.Require(principal, change.InventoryId, true, ct);
        RepositoryDbContext repository = this.Open(inventory);
        try
        {
            IDbContextTransaction tx = await repository.Database.BeginTransactionAsync(ct);
            try
            {
                await InventoryWriteLock.AcquireAsync(repository, ct);
                // Access is checked again after the lock, as in AddAsync.
                await Require(principal, change.InventoryId, true, ct);
                SqlDbContext central = await contextFactory.CreateDbContextAsync(ct);
                try
                {
                    InventoryAccessLabel label = await FindLabel(central, change.InventoryId, change.LabelId, ct);
                    long[] ids = change.Folders.Select(x => x.Id).ToArray();
                    List<DocumentFolder> folders = await repository.DocumentFolders.Where(x => ids.Contains(x.Id)).ToListAsync(ct);
                    // The change is stale if any prepared folder is missing now or its label
                    // differs by ordinal comparison from the snapshot. For example, null in the
                    // snapshot and "" in the database counts as different.
                    if (folders.Count != change.Folders.Count || folders.Any(f => !string.Equals(f.InventoryAccessLabel, change.Folders.Single(x => x.Id == f.Id).Label, StringComparison.Ordinal)))
                        throw new InvalidOperationException("De folderlabels zijn intussen gewijzigd. Voer de actie opnieuw uit.");
                    // Confirmation is checked only after the staleness check, so the replacement
                    // count still matches the data being written.
                    if (change.Replacements > 0 && !confirmed)
                        throw new InvalidOperationException("Bevestig het vervangen van de bestaande accesslabels.");
                    int changed = 0;
                    foreach (DocumentFolder folder in folders)
                    {
                        // Removing clears only folders that carry this label and leaves other
                        // labels alone. Adding always sets the label.
                        string value = change.Remove ? (folder.InventoryAccessLabel == label.Name ? null : folder.InventoryAccessLabel) : label.Name;
                        // Folders whose value stays the same are not counted and keep their
                        // UpdatedAt. For example, removing "A" from folders "A", "B" and null
                        // changes 1.
                        if (value != folder.InventoryAccessLabel)
                        {
                            folder.InventoryAccessLabel = value;
                            folder.UpdatedAt = DateTime.UtcNow;
                            changed++;
                        }
                    }
                    await repository.SaveChangesAsync(ct);
                    await tx.CommitAsync(ct);
                    return changed;
                }
                finally
                {
                    if (central != null)
                        await central.DisposeAsync();
                }
            }
            finally
            {
                if (tx != null)
                    await tx.DisposeAsync();
            }
        }
        finally
        {
            if (repository != null)
                await repository.DisposeAsync();
        }
    }

    /// <summary>
    /// Global admins only. Returns the label's current name, after optional checks that it still
    /// has the expected name and belongs to a repository whose connection string is equivalent to
    /// the given one.
    /// </summary>
    public async Task<string> ValidateBulkAsync(
      ClaimsPrincipal principal,
      Guid id,
      Guid labelId,
      string expectedName,
      CancellationToken ct = default(CancellationToken),
      string expectedConnection = null)
    {
        SelectionListInventory inventory = await this.Require(principal, id, true, ct);
        if (expectedConnection != null)
        {
            string connectionString = repositoryCatalog.Repositories.SingleOrDefault(x => x.Name == inventory.RepositoryName)?.ConnectionString;
            // EquivalentTo compares the parsed key/value pairs, so key order and spacing in the
            // two strings make no difference.
            if (connectionString == null || !new NpgsqlConnectionStringBuilder(connectionString).EquivalentTo(new NpgsqlConnectionStringBuilder(expectedConnection)))
                throw new UnauthorizedAccessException("Het accesslabel hoort bij een andere repository.");
        }
        SqlDbContext central = await this.contextFactory.CreateDbContextAsync(ct);
        try
        {
            InventoryAccessLabel inventoryAccessLabel = await FindLabel(central, id, labelId, ct);
            string name = inventoryAccessLabel.Name;
            // A null expectedName skips the name check.
            if (expectedName != null && !string.Equals(expectedName, name, StringComparison.Ordinal))
                throw new InvalidOperationException("Het accesslabel is intussen gewijzigd. Bevestig de actie opnieuw.");
            return name;
        }
        finally
        {
            if (central != null)
                await central.DisposeAsync();
        }
    }
}
