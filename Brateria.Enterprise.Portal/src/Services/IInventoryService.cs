/*
 * Declares the inventory reads and saves, all asynchronous with an optional cancellation token.
 * Reads give a dashboard summary and read-only lists of process step definitions, collections,
 * saved queries, custom tags and the history of one document by its long id. Each Save method
 * takes one item and returns an item of the same type. GetSavedQueriesAsync takes an activeOnly
 * flag that is false by default.
 */
using Brateria.Enterprise.Portal.Data.Inventory;

namespace Brateria.Enterprise.Portal.Services;

public interface IInventoryService {
    Task<InventoryDashboardSummary> GetDashboardAsync(CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryProcessStepDefinitionItem>> GetProcessStepsAsync(CancellationToken cancellationToken = default);

    Task<InventoryProcessStepDefinitionItem> SaveProcessStepAsync(
        InventoryProcessStepDefinitionItem item,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryCollectionItem>> GetCollectionsAsync(CancellationToken cancellationToken = default);

    Task<InventoryCollectionItem> SaveCollectionAsync(
        InventoryCollectionItem item,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventorySavedQueryItem>> GetSavedQueriesAsync(
        bool activeOnly = false,
        CancellationToken cancellationToken = default);

    Task<InventorySavedQueryItem> SaveSavedQueryAsync(
        InventorySavedQueryItem item,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryCustomTagItem>> GetCustomTagsAsync(
        CancellationToken cancellationToken = default);

    Task<InventoryCustomTagItem> SaveCustomTagAsync(
        InventoryCustomTagItem item,
        CancellationToken cancellationToken = default);

    Task<IReadOnlyList<InventoryDocumentHistoryItem>> GetDocumentHistoryAsync(
        long documentId,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Runs query text for one page, 100 rows per page unless another size is given, with optional
    /// parameter values that may be null, and returns the rows as an InventoryQueryResult.
    /// </summary>
    Task<InventoryQueryResult> ExecuteSelectQueryPageAsync(
        string queryText,
        int page,
        int pageSize = 100,
        IReadOnlyCollection<InventoryQueryParameterValue>? parameters = null,
        CancellationToken cancellationToken = default);
}
