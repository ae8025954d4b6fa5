/*
 * Exposes the inventory database as an Entity Framework Core context contract: twenty-five DbSet
 * properties covering documents, folders, dossiers, tags, extractions, exports, status history and
 * selection-list validation, plus SaveChangesAsync. Callers query and stage changes through the
 * sets, then call SaveChangesAsync once to write everything staged.
 */
using Microsoft.EntityFrameworkCore;

using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Data;

/// <summary>
/// SaveChangesAsync has the same signature as DbContext's own, so a DbContext subclass that
/// declares these sets meets the contract without extra code.
/// </summary>
public interface ISqlDbContext
{
    DbSet<ExactMatchDocument> ExactMatchDocuments { get; set; }
    DbSet<DocumentCollection> Collections { get; set; }
    DbSet<Dossier> Dossiers { get; set; }
    DbSet<DossierCustomField> DossierCustomFields { get; set; }
    DbSet<DossierDocument> DossierDocuments { get; set; }
    DbSet<DossierFolder> DossierFolders { get; set; }
    DbSet<Document> Documents { get; set; }
    DbSet<DocumentFolder> DocumentFolders { get; set; }
    DbSet<DocumentProperties> DocumentProperties { get; set; }
    DbSet<InventorySource> InventorySources { get; set; }
    DbSet<CustomTag> CustomTags { get; set; }
    DbSet<DocumentCustomTag> DocumentCustomTags { get; set; }
    DbSet<DocumentFolderCustomTag> DocumentFolderCustomTags { get; set; }
    DbSet<DocumentType> DocumentTypes { get; set; }
    DbSet<DocumentSubType> DocumentSubTypes { get; set; }
    DbSet<DocumentExport> DocumentExports { get; set; }
    DbSet<DocumentExtraction> DocumentExtractions { get; set; }
    DbSet<DocumentExtractionCommon> DocumentExtractionsCommon { get; set; }
    DbSet<DocumentStatusHistory> DocumentStatusHistories { get; set; }
    DbSet<ProcessStepDefinition> ProcessStepDefinitions { get; set; }
    /// <summary>
    /// The set name InventoryQueries differs from its entity type InventoryQueryDefinition, as
    /// DocumentExtractionsCommon does from DocumentExtractionCommon.
    /// </summary>
    DbSet<InventoryQueryDefinition> InventoryQueries { get; set; }
    DbSet<SelectionListConfigurationSnapshot> SelectionListConfigurationSnapshots { get; set; }
    DbSet<SelectionListValidationInput> SelectionListValidationInputs { get; set; }
    DbSet<SelectionListValidationArtifact> SelectionListValidationArtifacts { get; set; }
    DbSet<SelectionListValidationResult> SelectionListValidationResults { get; set; }

    /// <summary>
    /// Nothing staged through the sets reaches the database until this is awaited, and the result
    /// is the count of entries EF Core wrote.
    /// </summary>
    Task<int> SaveChangesAsync(CancellationToken cancellationToken = default);
}
