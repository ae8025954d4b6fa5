/*
 * Exposes document enrichment writes as a thin pass-through. Each public method hands its rows,
 * flags and cancellation token unchanged to the single injected workflow enrichment repository. It
 * returns that repository's task without awaiting it. The service keeps no state beyond that
 * repository reference. So batching, transactions, ordering between calls and handling of empty
 * row collections are all decided by the repository, not here.
 */
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Services;

public sealed class DocumentEnrichmentService : IDocumentEnrichmentService
{
    /// <summary>
    /// The only dependency, and every method delegates to it.
    /// </summary>
    private readonly IWorkflowEnrichmentRepository _workflowEnrichmentRepository;

    public DocumentEnrichmentService(IWorkflowEnrichmentRepository workflowEnrichmentRepository)
    {
        _workflowEnrichmentRepository = workflowEnrichmentRepository;
    }

    /// <summary>
    /// Returns the repository's dictionary as is. The meaning of its string keys and long values is
    /// defined by the repository.
    /// </summary>
    public Task<IReadOnlyDictionary<string, long>> UpsertCollectionsAsync(
        IReadOnlyCollection<DocumentCollectionUpsertRow> rows,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.UpsertCollectionsAsync(rows, cancellationToken);

    /// <summary>
    /// The flag defaults to true, so callers that omit it pass true through. Whether null row
    /// values leave stored values untouched depends on how the repository handles that flag.
    /// </summary>
    public Task UpsertDocumentPropertiesAsync(
        IReadOnlyCollection<DocumentPropertiesUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.UpsertDocumentPropertiesAsync(
            rows,
            preserveExistingValuesWhenSourceIsNull,
            cancellationToken);

    /// <summary>
    /// Null is the default for documentIdsToReplace and is forwarded as null rather than turned
    /// into an empty collection, so the repository can tell the two cases apart.
    /// </summary>
    public Task ReplaceDocumentExtractionsAsync(
        IReadOnlyCollection<DocumentExtractionWriteRow> rows,
        IReadOnlyCollection<long>? documentIdsToReplace = null,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.ReplaceDocumentExtractionsAsync(
            rows,
            documentIdsToReplace,
            cancellationToken);

    public Task UpsertDocumentExtractionCommonAsync(
        IReadOnlyCollection<DocumentExtractionCommonUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.UpsertDocumentExtractionCommonAsync(
            rows,
            preserveExistingValuesWhenSourceIsNull,
            cancellationToken);

    /// <summary>
    /// As with the other upserts, the preserve flag defaults to true and is forwarded unchanged.
    /// </summary>
    public Task ApplyClassificationsAsync(
        IReadOnlyCollection<DocumentClassificationUpdateRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.ApplyClassificationsAsync(
            rows,
            preserveExistingValuesWhenSourceIsNull,
            cancellationToken);

    public Task UpsertDocumentExportsAsync(
        IReadOnlyCollection<DocumentExportUpsertRow> rows,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.UpsertDocumentExportsAsync(rows, cancellationToken);

    public Task UpsertDossierLinksAsync(
        IReadOnlyCollection<DocumentDossierLinkRow> rows,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.UpsertDossierLinksAsync(rows, cancellationToken);

    public Task AppendStatusHistoryAsync(
        IReadOnlyCollection<DocumentStatusHistoryWriteRow> rows,
        CancellationToken cancellationToken = default)
        => _workflowEnrichmentRepository.AppendStatusHistoryAsync(rows, cancellationToken);
}
