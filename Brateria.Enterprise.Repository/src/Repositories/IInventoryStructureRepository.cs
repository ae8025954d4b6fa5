/*
 * Contract for writing inventory structure: sources, folders and custom tags by upsert row, bulk
 * tag changes, and recalculation of folder content hashes.
 */
using Microsoft.EntityFrameworkCore;

using Npgsql;

using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public interface IInventoryStructureRepository
{
    Task<InventorySource> UpsertSourceAsync(InventorySourceUpsertRow row, CancellationToken cancellationToken = default);

    Task<DocumentFolder> UpsertFolderAsync(DocumentFolderUpsertRow row, CancellationToken cancellationToken = default);

    /// <summary>
    /// includeInactive defaults to true, so a call without arguments also asks for inactive tags.
    /// </summary>
    Task<IReadOnlyList<CustomTag>> GetCustomTagsAsync(
        bool includeInactive = true,
        CancellationToken cancellationToken = default);

    Task<CustomTag> UpsertCustomTagAsync(CustomTagUpsertRow row, CancellationToken cancellationToken = default);

    Task<int> MutateCustomTagsAsync(
        CustomTagMutationRequest request,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Run-wide overload: FolderHashCalculationMode picks missing-only or all hashes, progress
    /// receives FolderHashRunResult values and log receives text, and both callbacks are optional.
    /// </summary>
    Task<FolderHashRunResult> RecalculateFolderContentHashesAsync(
        FolderHashCalculationMode mode,
        Action<FolderHashRunResult>? progress = null,
        Action<string>? log = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Scoped overload: it is limited to one inventory source, and to the given folder ids when
    /// folderIds is not null.
    /// </summary>
    Task<FolderHashRecalculationResult> RecalculateFolderContentHashesAsync(
        long inventorySourceId,
        IReadOnlyCollection<long>? folderIds = null,
        CancellationToken cancellationToken = default);
}
