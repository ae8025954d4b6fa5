/*
 * Service contract for document enrichment writes. Its eight members match
 * IWorkflowEnrichmentRepository in name, parameters and defaults, so callers can depend on the
 * service layer instead of the repository.
 */
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Services;

public interface IDocumentEnrichmentService
{
    /// <summary>
    /// Returns long ids keyed by string, the only return value among these methods.
    /// </summary>
    Task<IReadOnlyDictionary<string, long>> UpsertCollectionsAsync(
        IReadOnlyCollection<DocumentCollectionUpsertRow> rows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Passing false for preserveExistingValuesWhenSourceIsNull overrides the true default; the
    /// same flag appears on UpsertDocumentExtractionCommonAsync and ApplyClassificationsAsync.
    /// </summary>
    Task UpsertDocumentPropertiesAsync(
        IReadOnlyCollection<DocumentPropertiesUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// documentIdsToReplace is optional and defaults to null.
    /// </summary>
    Task ReplaceDocumentExtractionsAsync(
        IReadOnlyCollection<DocumentExtractionWriteRow> rows,
        IReadOnlyCollection<long>? documentIdsToReplace = null,
        CancellationToken cancellationToken = default);

    Task UpsertDocumentExtractionCommonAsync(
        IReadOnlyCollection<DocumentExtractionCommonUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default);

    Task ApplyClassificationsAsync(
        IReadOnlyCollection<DocumentClassificationUpdateRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default);

    Task UpsertDocumentExportsAsync(
        IReadOnlyCollection<DocumentExportUpsertRow> rows,
        CancellationToken cancellationToken = default);

    Task UpsertDossierLinksAsync(
        IReadOnlyCollection<DocumentDossierLinkRow> rows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Named Append rather than Upsert, matching the repository method it mirrors.
    /// </summary>
    Task AppendStatusHistoryAsync(
        IReadOnlyCollection<DocumentStatusHistoryWriteRow> rows,
        CancellationToken cancellationToken = default);
}
