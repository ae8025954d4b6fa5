/*
 * Contract for bulk enrichment writes on documents: collections, properties, extractions, common
 * extraction fields, classifications, exports, dossier links and status history, each taking a
 * read-only collection of row objects. IDocumentEnrichmentService declares the same eight methods
 * with identical parameters and defaults.
 */
using Microsoft.EntityFrameworkCore;

using Npgsql;

using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Repository.Repositories;

public interface IWorkflowEnrichmentRepository
{
    /// <summary>
    /// This is the only method here that returns data: a map from string keys to long ids.
    /// </summary>
    Task<IReadOnlyDictionary<string, long>> UpsertCollectionsAsync(
        IReadOnlyCollection<DocumentCollectionUpsertRow> rows,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// preserveExistingValuesWhenSourceIsNull defaults to true here, in
    /// UpsertDocumentExtractionCommonAsync and in ApplyClassificationsAsync.
    /// </summary>
    Task UpsertDocumentPropertiesAsync(
        IReadOnlyCollection<DocumentPropertiesUpsertRow> rows,
        bool preserveExistingValuesWhenSourceIsNull = true,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// documentIdsToReplace is a separate, optional id list, null by default, passed alongside the
    /// rows.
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

    Task AppendStatusHistoryAsync(
        IReadOnlyCollection<DocumentStatusHistoryWriteRow> rows,
        CancellationToken cancellationToken = default);
}
