/*
 * Maps the document-inventory model onto a PostgreSQL database through Entity Framework Core. The
 * DbSet properties expose the tables, and OnModelCreating sets each entity's keys, column types,
 * lengths, indexes, check constraints and delete behaviour. Model building runs in one pass.
 * Shared JSON options and value comparers come first, then each entity is mapped, then a loop
 * gives every DateTime and string property already in the model a timestamp converter and a
 * case-insensitive collation. Entities mapped after that loop, such as the processing lease, set
 * those column details themselves. Composite alternate keys on folders and documents let foreign
 * keys force a child folder or document into the same inventory source as its parent.
 */
namespace Brateria.Enterprise.Repository.Data;

using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.EntityFrameworkCore.Storage.ValueConversion;
using System.Collections.Generic;
using System.Text.Json;
using Brateria.Enterprise.Repository.Entities;

/// <summary>
/// Implements ISqlDbContext. The mapping depends on a PostgreSQL provider because it uses
/// PostgreSQL SQL functions, bytea and text column types, filtered indexes and an ICU collation.
/// </summary>
public class SqlDbContext : DbContext, ISqlDbContext
{
    /// <summary>
    /// The options are typed to this context, so the provider and connection are whatever the
    /// registration of SqlDbContext configured.
    /// </summary>
    public SqlDbContext(DbContextOptions<SqlDbContext> options) : base(options)
    {
    }

    public DbSet<ExactMatchDocument> ExactMatchDocuments { get; set; }
    public DbSet<DocumentCollection> Collections { get; set; }
    public DbSet<Dossier> Dossiers { get; set; }
    public DbSet<DossierCustomField> DossierCustomFields { get; set; }
    public DbSet<DossierDocument> DossierDocuments { get; set; }
    public DbSet<DossierFolder> DossierFolders { get; set; }
    public DbSet<Document> Documents { get; set; }
    public DbSet<DocumentFolder> DocumentFolders { get; set; }
    public DbSet<DocumentProperties> DocumentProperties { get; set; }
    public DbSet<InventorySource> InventorySources { get; set; }
    public DbSet<CustomTag> CustomTags { get; set; }
    public DbSet<DocumentCustomTag> DocumentCustomTags { get; set; }
    public DbSet<DocumentFolderCustomTag> DocumentFolderCustomTags { get; set; }
    public DbSet<DocumentType> DocumentTypes { get; set; }
    public DbSet<DocumentSubType> DocumentSubTypes { get; set; }
    public DbSet<DocumentExport> DocumentExports { get; set; }
    public DbSet<DocumentExtraction> DocumentExtractions { get; set; }
    public DbSet<DocumentExtractionCommon> DocumentExtractionsCommon { get; set; }
    public DbSet<DocumentStatusHistory> DocumentStatusHistories { get; set; }
    public DbSet<ProcessStepDefinition> ProcessStepDefinitions { get; set; }
    public DbSet<InventoryQueryDefinition> InventoryQueries { get; set; }
    public DbSet<SelectionListConfigurationSnapshot> SelectionListConfigurationSnapshots { get; set; }
    public DbSet<SelectionListValidationInput> SelectionListValidationInputs { get; set; }
    public DbSet<SelectionListValidationArtifact> SelectionListValidationArtifacts { get; set; }
    public DbSet<SelectionListValidationResult> SelectionListValidationResults { get; set; }

    /// <summary>
    /// Passes straight to the base implementation. The base overload that also takes
    /// acceptAllChangesOnSuccess is not overridden, so logic added here would not run for callers
    /// of that overload.
    /// </summary>
    public override Task<int> SaveChangesAsync(CancellationToken cancellationToken = default)
    {
        return base.SaveChangesAsync(cancellationToken);
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Web defaults use camelCase property names, case-insensitive reads and numbers readable
        // from strings. The JSON converters and the comparers below share this instance, so column
        // text and change-tracking snapshots have the same format.
        var jsonSerializerOptions = new JsonSerializerOptions(JsonSerializerDefaults.Web);
        // EF Core needs this comparer because a List<string> changed in place keeps the same
        // reference. The snapshot is a deep copy made by a JSON round trip, and equality compares
        // serialized text. If Tags grows from ["a"] to ["a","x"] via Add, the texts differ and the
        // column is marked modified. Two nulls both serialize to "null" and compare equal, and a
        // null list hashes to 0.
        var stringListComparer = new ValueComparer<List<string>>(
            (left, right) => JsonSerializer.Serialize(left, jsonSerializerOptions) == JsonSerializer.Serialize(right, jsonSerializerOptions),
            value => value == null ? 0 : JsonSerializer.Serialize(value, jsonSerializerOptions).GetHashCode(),
            value => value == null ? null : JsonSerializer.Deserialize<List<string>>(JsonSerializer.Serialize(value, jsonSerializerOptions), jsonSerializerOptions));
        // Same scheme for dictionaries. After the round trip, object values come back as
        // JsonElement, but both sides are compared as serialized JSON, so a dictionary and its
        // snapshot still match when their contents match.
        var metadataComparer = new ValueComparer<Dictionary<string, object>>(
            (left, right) => JsonSerializer.Serialize(left, jsonSerializerOptions) == JsonSerializer.Serialize(right, jsonSerializerOptions),
            value => value == null ? 0 : JsonSerializer.Serialize(value, jsonSerializerOptions).GetHashCode(),
            value => value == null ? null : JsonSerializer.Deserialize<Dictionary<string, object>>(JsonSerializer.Serialize(value, jsonSerializerOptions), jsonSerializerOptions));

        // Lives in the "dup" schema. DocumentId is the key and is never generated, so the caller
        // supplies it and each document has at most one row.
        var exactMatchDocument = modelBuilder.Entity<ExactMatchDocument>();
        exactMatchDocument.ToTable("ExactMatchDocuments", "dup");
        exactMatchDocument.HasKey(s => s.DocumentId);
        exactMatchDocument.Property(s => s.DocumentId).ValueGeneratedNever();
        // clock_timestamp() gives the wall-clock time when it is evaluated, not the transaction
        // start. timezone('UTC', ...) turns it into a UTC timestamp without time zone. The same
        // default is used for every timestamp default below, and EF Core only leaves it to the
        // database when the property still holds its CLR default.
        exactMatchDocument.Property(s => s.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        exactMatchDocument.Property(s => s.NormalizedTextHash).HasColumnType("bytea").IsRequired();
        exactMatchDocument.Property(s => s.RawTextHash).HasColumnType("bytea").IsRequired();
        // Within one dossier a given normalized-text hash may be recorded once, so a second insert
        // with the same pair fails with a unique violation. The same hash in another dossier is
        // allowed.
        exactMatchDocument.HasIndex(s => new { s.DossierId, s.NormalizedTextHash })
            .IsUnique()
            .HasDatabaseName("IX_ExactMatches_DossierNormalizedHash_Unique");
        // The same one-per-dossier rule for the raw-text hash, enforced independently of the
        // normalized one.
        exactMatchDocument.HasIndex(s => new { s.DossierId, s.RawTextHash })
            .IsUnique()
            .HasDatabaseName("IX_ExactMatches_DossierRawHash_Unique");
        // Covering index: a lookup by DossierId can read both lengths and CreatedAt from the index
        // alone.
        exactMatchDocument.HasIndex(s => s.DossierId)
            .IncludeProperties(s => new { s.OriginalTextLength, s.NormalizedTextLength, s.CreatedAt });

        var dossier = modelBuilder.Entity<Dossier>();
        dossier.HasKey(d => d.Id);
        // The database assigns Id on insert, and EF Core reads it back into the entity after
        // SaveChanges.
        dossier.Property(d => d.Id).ValueGeneratedOnAdd();
        dossier.Property(d => d.Name).HasMaxLength(256).IsRequired();
        dossier.Property(d => d.ExternalId).HasMaxLength(128);
        dossier.Property(d => d.FolderRootId).HasMaxLength(128);
        dossier.Property(d => d.FolderOtherId).HasMaxLength(128);
        dossier.Property(d => d.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // In PostgreSQL a unique index treats NULLs as distinct, so dossiers without an ExternalId
        // do not collide with each other.
        dossier.HasIndex(d => d.ExternalId).IsUnique();
        dossier.HasIndex(d => d.Name);

        var collection = modelBuilder.Entity<DocumentCollection>();
        collection.ToTable("Collections");
        collection.HasKey(c => c.Id);
        collection.Property(c => c.Id).ValueGeneratedOnAdd();
        collection.Property(c => c.SourceId).HasMaxLength(256).IsRequired();
        collection.Property(c => c.Name).HasMaxLength(256).IsRequired();
        collection.Property(c => c.Description).HasMaxLength(4000).IsRequired();
        collection.Property(c => c.Language).HasMaxLength(16);
        collection.Property(c => c.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Tags are stored as JSON array text, so ["x","y"] becomes the text ["x","y"]. A null list
        // is written as SQL NULL, and empty or whitespace-only column text reads back as null
        // rather than failing to parse. The trailing .Metadata is EF Core's property metadata, not
        // the entity's Metadata column.
        collection.Property(c => c.Tags)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : JsonSerializer.Serialize(value, jsonSerializerOptions),
                value => string.IsNullOrWhiteSpace(value)
                    ? null
                    : JsonSerializer.Deserialize<List<string>>(value, jsonSerializerOptions))
            .Metadata.SetValueComparer(stringListComparer);
        // Stored as JSON object text with the same null and blank handling as Tags. Values read
        // back as JsonElement, not as their original CLR types.
        collection.Property(c => c.Metadata)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : JsonSerializer.Serialize(value, jsonSerializerOptions),
                value => string.IsNullOrWhiteSpace(value)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(value, jsonSerializerOptions))
            .Metadata.SetValueComparer(metadataComparer);
        // SourceId identifies a collection across imports. A second collection with the same
        // SourceId is rejected.
        collection.HasIndex(c => c.SourceId).IsUnique();
        collection.HasIndex(c => c.Name);

        var dossierCustomField = modelBuilder.Entity<DossierCustomField>();
        dossierCustomField.HasKey(dcf => dcf.Id);
        dossierCustomField.Property(dcf => dcf.Id).ValueGeneratedOnAdd();
        dossierCustomField.Property(dcf => dcf.FieldName).HasMaxLength(128).IsRequired();
        dossierCustomField.Property(dcf => dcf.FieldValue).HasMaxLength(2048);
        dossierCustomField.Property(dcf => dcf.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Deleting a dossier deletes its custom fields.
        dossierCustomField
            .HasOne(dcf => dcf.Dossier)
            .WithMany(d => d.CustomFields)
            .HasForeignKey(dcf => dcf.DossierId)
            .OnDelete(DeleteBehavior.Cascade);
        // Not unique, so the database allows the same FieldName to appear more than once for one
        // dossier.
        dossierCustomField.HasIndex(dcf => new { dcf.DossierId, dcf.FieldName });

        var inventorySource = modelBuilder.Entity<InventorySource>();
        inventorySource.HasKey(source => source.Id);
        inventorySource.Property(source => source.Id).ValueGeneratedOnAdd();
        // SourceType is saved in its string form, limited to 32 characters, instead of as a
        // number.
        inventorySource.Property(source => source.SourceType)
            .HasConversion<string>()
            .HasMaxLength(32)
            .IsRequired();
        inventorySource.Property(source => source.SourceIdentifier)
            .HasColumnType("text")
            .IsRequired();
        inventorySource.Property(source => source.SourceIdentifierHash)
            .HasColumnType("bytea")
            .IsRequired();
        inventorySource.Property(source => source.Name)
            .HasMaxLength(256)
            .IsRequired();
        inventorySource.Property(source => source.Location)
            .HasColumnType("text");
        inventorySource.Property(source => source.Description)
            .HasMaxLength(512);
        inventorySource.Property(source => source.IsActive)
            .IsRequired();
        inventorySource.Property(source => source.CreatedAt)
            .HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        inventorySource.HasIndex(source => source.Name);
        inventorySource.HasIndex(source => source.IsActive);
        // Uniqueness is enforced on the hash, not on the unbounded text identifier. The same
        // identifier hash may exist under two source types, but twice under one type it is
        // rejected.
        inventorySource.HasIndex(source => new { source.SourceType, source.SourceIdentifierHash })
            .IsUnique()
            .HasDatabaseName("UX_InventorySources_Type_IdentifierHash");

        var documentFolder = modelBuilder.Entity<DocumentFolder>();
        documentFolder.HasKey(df => df.Id);
        // The alternate key (Id, InventorySourceId) is what the composite foreign keys below point
        // at. It makes a parent folder or a document's folder belong to the same inventory source
        // as the row referencing it.
        documentFolder.HasAlternateKey(df => new { df.Id, df.InventorySourceId });
        documentFolder.Property(df => df.Id).ValueGeneratedOnAdd();
        documentFolder.Property(df => df.SourceItemId).HasMaxLength(2048);
        documentFolder.Property(df => df.SourceItemIdHash).HasColumnType("bytea");
        documentFolder.Property(df => df.RelativePath).HasColumnType("text").IsRequired();
        documentFolder.Property(df => df.PathHash).HasColumnType("bytea").IsRequired();
        documentFolder.Property(df => df.ContentHash).HasColumnType("bytea");
        documentFolder.Property(df => df.Status).HasConversion<int>().IsRequired();
        documentFolder.Property(df => df.ErrorMessage).HasMaxLength(4000);
        documentFolder.Property(df => df.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // One folder per path hash within each inventory source.
        documentFolder.HasIndex(df => new { df.InventorySourceId, df.PathHash })
            .IsUnique()
            .HasDatabaseName("UX_DocumentFolders_InventorySourceId_PathHash");
        // Filtered on a non-null hash, so any number of folders without a SourceItemIdHash may
        // share a source. Those that have one must be unique within it.
        documentFolder.HasIndex(df => new { df.InventorySourceId, df.SourceItemIdHash })
            .IsUnique()
            .HasFilter("\"SourceItemIdHash\" IS NOT NULL")
            .HasDatabaseName("UX_DocumentFolders_InventorySourceId_SourceItemIdHash");
        // Supports finding a source's folders by Status and ordering or filtering them by
        // LastCheckedAt.
        documentFolder.HasIndex(df => new { df.InventorySourceId, df.Status, df.LastCheckedAt });
        documentFolder.HasIndex(df => new { df.InventorySourceId, df.Id })
            .HasDatabaseName("IX_DocumentFolders_Source_Id");
        // Only folders with a content hash are indexed, which keeps rows without one out of this
        // index.
        documentFolder.HasIndex(df => df.ContentHash)
            .HasFilter("\"ContentHash\" IS NOT NULL");
        // Deleting an inventory source cascades to its folders.
        documentFolder
            .HasOne(df => df.InventorySource)
            .WithMany(source => source.DocumentFolders)
            .HasForeignKey(df => df.InventorySourceId)
            .OnDelete(DeleteBehavior.Cascade);
        // The parent is matched on both Id and InventorySourceId, so a parent folder must be in
        // the same source. When ParentDocumentFolderId is null, PostgreSQL's default MATCH SIMPLE
        // leaves the composite key unchecked. NoAction means deleting a folder that still has
        // child folders is rejected.
        documentFolder
            .HasOne(df => df.ParentDocumentFolder)
            .WithMany(df => df.ChildDocumentFolders)
            .HasForeignKey(df => new { df.ParentDocumentFolderId, df.InventorySourceId })
            .HasPrincipalKey(df => new { df.Id, df.InventorySourceId })
            .OnDelete(DeleteBehavior.NoAction);
        // The check only stops a folder from naming itself as its parent. Longer chains between
        // several folders are not examined here.
        documentFolder.ToTable(table =>
            table.HasCheckConstraint("CK_DocumentFolders_ParentNotSelf", "\"ParentDocumentFolderId\" IS NULL OR \"ParentDocumentFolderId\" <> \"Id\""));

        var documentType = modelBuilder.Entity<DocumentType>();
        documentType.HasKey(dt => dt.Id);
        documentType.Property(dt => dt.Id).ValueGeneratedOnAdd();
        documentType.Property(dt => dt.Name).HasMaxLength(128).IsRequired();
        documentType.Property(dt => dt.Description).HasMaxLength(512);
        documentType.Property(dt => dt.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Document type names are unique across the table.
        documentType.HasIndex(dt => dt.Name).IsUnique();

        var documentSubType = modelBuilder.Entity<DocumentSubType>();
        documentSubType.HasKey(dst => dst.Id);
        documentSubType.Property(dst => dst.Id).ValueGeneratedOnAdd();
        documentSubType.Property(dst => dst.Name).HasMaxLength(128).IsRequired();
        documentSubType.Property(dst => dst.Description).HasMaxLength(512);
        documentSubType.Property(dst => dst.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Deleting a document type deletes its subtypes.
        documentSubType
            .HasOne(dst => dst.DocumentType)
            .WithMany(dt => dt.SubTypes)
            .HasForeignKey(dst => dst.DocumentTypeId)
            .OnDelete(DeleteBehavior.Cascade);
        // Subtype names are unique within their document type. The same name under two types is
        // allowed.
        documentSubType.HasIndex(dst => new { dst.DocumentTypeId, dst.Name }).IsUnique();

        var processStepDefinition = modelBuilder.Entity<ProcessStepDefinition>();
        processStepDefinition.HasKey(ps => ps.Id);
        processStepDefinition.Property(ps => ps.Id).ValueGeneratedOnAdd();
        processStepDefinition.Property(ps => ps.StepName).HasMaxLength(128).IsRequired();
        processStepDefinition.Property(ps => ps.Description).HasMaxLength(512);
        processStepDefinition.Property(ps => ps.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Step names are unique, and the second index serves listing steps by IsActive in
        // SortOrder.
        processStepDefinition.HasIndex(ps => ps.StepName).IsUnique();
        processStepDefinition.HasIndex(ps => new { ps.IsActive, ps.SortOrder });

        var inventoryQuery = modelBuilder.Entity<InventoryQueryDefinition>();
        inventoryQuery.ToTable("InventoryQueries");
        inventoryQuery.HasKey(q => q.Id);
        inventoryQuery.Property(q => q.Id).ValueGeneratedOnAdd();
        inventoryQuery.Property(q => q.Name).HasMaxLength(256).IsRequired();
        inventoryQuery.Property(q => q.Description).HasMaxLength(4000).IsRequired();
        // QueryText is unbounded text and is not indexed. Name is the unique handle.
        inventoryQuery.Property(q => q.QueryText).HasColumnType("text").IsRequired();
        inventoryQuery.Property(q => q.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        inventoryQuery.HasIndex(q => q.Name).IsUnique();
        inventoryQuery.HasIndex(q => q.IsActive);

        var document = modelBuilder.Entity<Document>();
        document.HasKey(d => d.Id);
        // Alternate key used as the principal for the parent-document foreign key below, for the
        // same same-source rule as folders.
        document.HasAlternateKey(d => new { d.Id, d.InventorySourceId });
        document.Property(d => d.Id).ValueGeneratedOnAdd();
        document.Property(d => d.ExternalId).IsRequired(false);
        document.Property(d => d.SourceItemId).HasMaxLength(2048);
        document.Property(d => d.SourceItemIdHash).HasColumnType("bytea");
        document.Property(d => d.DocumentVersion).HasMaxLength(128);
        document.Property(d => d.Hash).HasColumnType("bytea").IsRequired(false);
        document.Property(d => d.NormalizedTextHash).HasColumnType("bytea").IsRequired(false);
        document.Property(d => d.FileName).HasMaxLength(512).IsRequired();
        document.Property(d => d.Extension).HasMaxLength(32).IsRequired();
        // Title is written through InventoryTitleStorage.Encode and read back through Decode, so
        // the column holds the encoded form. A null passes through unchanged in both directions.
        document.Property(d => d.Title)
            .HasMaxLength(512)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : Helpers.InventoryTitleStorage.Encode(value),
                value => value == null ? null : Helpers.InventoryTitleStorage.Decode(value));
        document.Property(d => d.DMDossierId).HasMaxLength(128);
        document.Property(d => d.DMDocumentId).HasMaxLength(128);
        // The State enum is stored as its integer value, so reordering its members changes the
        // meaning of stored rows.
        document.Property(d => d.State).HasConversion<int>();
        document.Property(d => d.ErrorMessage).HasMaxLength(4000);
        document.Property(d => d.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");

        // Constrain
        document.HasIndex(d => d.ExternalId).IsUnique();
        // Among top-level documents in a folder, name plus extension must be unique. Child
        // documents and documents without a folder are excluded. Because the loop below gives
        // these columns the case-insensitive collation, "Report"+"pdf" and "REPORT"+"pdf" in one
        // folder collide.
        document.HasIndex(d => new { d.DocumentFolderId, d.FileName, d.Extension })
            .IsUnique()
            .HasFilter("\"ParentDocumentId\" IS NULL AND \"DocumentFolderId\" IS NOT NULL")
            .HasDatabaseName("UX_Documents_DocumentFolderId_FileName_Extension");

        // A top-level document's source item hash must be unique within its inventory source.
        // Documents without a hash are exempt.
        document.HasIndex(d => new { d.InventorySourceId, d.SourceItemIdHash })
            .IsUnique()
            .HasFilter("\"ParentDocumentId\" IS NULL AND \"SourceItemIdHash\" IS NOT NULL")
            .HasDatabaseName("UX_Documents_InventorySourceId_SourceItemIdHash");

        // For child documents, the source item hash must be unique within the parent.
        // CK_Documents_ChildHasSourceItemId guarantees every child has one.
        document.HasIndex(d => new { d.ParentDocumentId, d.SourceItemIdHash })
            .IsUnique()
            .HasFilter("\"ParentDocumentId\" IS NOT NULL")
            .HasDatabaseName("UX_Documents_ParentDocumentId_SourceItemIdHash");

        // Covering indexes for looking up documents by file hash or by normalized-text hash. Rows
        // without the hash are left out.
        document.HasIndex(d => d.Hash)
            .HasFilter("\"Hash\" IS NOT NULL")
            .IncludeProperties(d => new { d.FileName, d.FileSize, d.CreatedAt });
        document.HasIndex(d => d.NormalizedTextHash)
            .HasFilter("\"NormalizedTextHash\" IS NOT NULL")
            .IncludeProperties(d => new { d.FileName, d.FileSize, d.CreatedAt });
        // Serves filtering by process step and state ordered by creation time. The included
        // columns can be returned without reading the table row.
        document.HasIndex(d => new { d.ProcessStepId, d.State, d.CreatedAt })
            .IncludeProperties(d => new { d.DocumentTypeId, d.FileName, d.ProcessedAt });
        document.HasIndex(d => new { d.DocumentTypeId, d.State, d.CreatedAt })
            .IncludeProperties(d => new { d.FileName });

        // Index
        document.HasIndex(d => d.DocumentFolderId);
        document.HasIndex(d => d.InventorySourceId);
        document.HasIndex(d => d.ParentDocumentId);
        document.HasIndex(d => d.CollectionId);
        document.HasIndex(d => d.DMDossierId);
        document.HasIndex(d => d.DMDocumentId);
        document.HasIndex(d => d.ProcessStepId);
        // Explicitly non-unique: many documents may point at the same original as exact or text
        // duplicates.
        document.HasIndex(d => d.IsExactDuplicateOfId).IsUnique(false);
        document.HasIndex(d => d.IsTextDuplicateOfId).IsUnique(false);
        // One-way self-reference with no inverse collection. NoAction means a document cannot be
        // deleted while another still marks it as its exact duplicate source.
        document.HasOne(d => d.IsExactDuplicateOf)
            .WithMany()
            .HasForeignKey(d => d.IsExactDuplicateOfId)
            .OnDelete(DeleteBehavior.NoAction);
        // Same rule for text duplicates: the referenced original must outlive every document
        // pointing at it.
        document.HasOne(d => d.IsTextDuplicateOf)
            .WithMany()
            .HasForeignKey(d => d.IsTextDuplicateOfId)
            .OnDelete(DeleteBehavior.NoAction);

        // Relationships
        document.HasOne(d => d.InventorySource)
            .WithMany(source => source.Documents)
            .HasForeignKey(d => d.InventorySourceId)
            .OnDelete(DeleteBehavior.NoAction);
        // Matched on (DocumentFolderId, InventorySourceId), so a document's folder must belong to
        // the document's own source.
        document.HasOne(d => d.DocumentFolder)
            .WithMany(df => df.Documents)
            .HasForeignKey(d => new { d.DocumentFolderId, d.InventorySourceId })
            .HasPrincipalKey(df => new { df.Id, df.InventorySourceId })
            .OnDelete(DeleteBehavior.NoAction);
        // Parent and child documents must share an inventory source. NoAction means a parent
        // cannot be deleted while it still has children.
        document.HasOne(d => d.ParentDocument)
            .WithMany(d => d.ChildDocuments)
            .HasForeignKey(d => new { d.ParentDocumentId, d.InventorySourceId })
            .HasPrincipalKey(d => new { d.Id, d.InventorySourceId })
            .OnDelete(DeleteBehavior.NoAction);
        document.ToTable(table =>
        {
            // A document cannot be its own parent.
            table.HasCheckConstraint("CK_Documents_ParentNotSelf", "\"ParentDocumentId\" IS NULL OR \"ParentDocumentId\" <> \"Id\"");
            // Every child document must carry a SourceItemIdHash, which gives the per-parent
            // uniqueness index a value to compare for each child.
            table.HasCheckConstraint("CK_Documents_ChildHasSourceItemId", "\"ParentDocumentId\" IS NULL OR \"SourceItemIdHash\" IS NOT NULL");
        });
        // Deleting a collection keeps its documents and clears their CollectionId.
        document.HasOne(d => d.Collection)
            .WithMany(c => c.Documents)
            .HasForeignKey(d => d.CollectionId)
            .OnDelete(DeleteBehavior.SetNull);
        // A document type, subtype or process step still referenced by documents cannot be
        // deleted.
        document.HasOne(d => d.DocumentType)
            .WithMany(dt => dt.Documents)
            .HasForeignKey(d => d.DocumentTypeId)
            .OnDelete(DeleteBehavior.NoAction);
        document.HasOne(d => d.DocumentSubType)
            .WithMany(dst => dst.Documents)
            .HasForeignKey(d => d.DocumentSubTypeId)
            .OnDelete(DeleteBehavior.NoAction);
        document
            .HasOne(d => d.ProcessStep)
            .WithMany(ps => ps.Documents)
            .HasForeignKey(d => d.ProcessStepId)
            .OnDelete(DeleteBehavior.NoAction);

        var dossierDocument = modelBuilder.Entity<DossierDocument>();
        // The composite key allows a document only once per dossier.
        dossierDocument.HasKey(dd => new { dd.DossierId, dd.DocumentId });
        dossierDocument.Property(dd => dd.AddedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        dossierDocument
            .HasOne(dd => dd.Dossier)
            .WithMany(d => d.DossierDocuments)
            .HasForeignKey(dd => dd.DossierId)
            .OnDelete(DeleteBehavior.Cascade);
        dossierDocument
            .HasOne(dd => dd.Document)
            .WithMany(d => d.DossierDocuments)
            .HasForeignKey(dd => dd.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        // The primary key leads with DossierId, so this index serves the reverse lookup of all
        // dossiers holding a document.
        dossierDocument.HasIndex(dd => dd.DocumentId);

        var documentExport = modelBuilder.Entity<DocumentExport>();
        documentExport.HasKey(de => de.Id);
        documentExport.Property(de => de.Id).ValueGeneratedOnAdd();
        documentExport.Property(de => de.ExternalSystem).HasMaxLength(128).IsRequired();
        documentExport.Property(de => de.ExternalDocumentId).HasMaxLength(256);
        documentExport.Property(de => de.ExportLocation).HasMaxLength(1024);
        documentExport.Property(de => de.ErrorMessage).HasMaxLength(4000);
        documentExport.Property(de => de.ExportedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Export records, extractions, common extraction, properties, tag links and status history
        // are all deleted along with their document.
        documentExport
            .HasOne(de => de.Document)
            .WithMany(d => d.Exports)
            .HasForeignKey(de => de.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        documentExport.HasIndex(de => new { de.DocumentId, de.ExternalSystem });
        // Serves finding exports by external system and external id and returns the document,
        // success flag and time from the index.
        documentExport.HasIndex(de => new { de.ExternalSystem, de.ExternalDocumentId })
            .IncludeProperties(de => new { de.DocumentId, de.IsSuccessful, de.ExportedAt });

        var documentExtraction = modelBuilder.Entity<DocumentExtraction>();
        documentExtraction.HasKey(de => de.Id);
        documentExtraction.Property(de => de.Id).ValueGeneratedOnAdd();
        documentExtraction.Property(de => de.FieldName).HasMaxLength(256).IsRequired();
        documentExtraction.Property(de => de.FieldValue).HasMaxLength(4000);
        documentExtraction.Property(de => de.FieldType).HasMaxLength(64);
        documentExtraction.Property(de => de.ExtractedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        documentExtraction
            .HasOne(de => de.Document)
            .WithMany(d => d.Extractions)
            .HasForeignKey(de => de.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        // Not unique: the database allows several values for the same field on one document.
        documentExtraction.HasIndex(de => new { de.DocumentId, de.FieldName });
        documentExtraction.HasIndex(de => de.FieldName)
            .IncludeProperties(de => new { de.DocumentId, de.Confidence, de.ExtractedAt });

        var documentExtractionCommon = modelBuilder.Entity<DocumentExtractionCommon>();
        // DocumentId is both key and foreign key, so at most one row exists per document even
        // though the relationship is declared from the many side.
        documentExtractionCommon.HasKey(dec => dec.DocumentId);
        documentExtractionCommon.Property(dec => dec.DocumentId).ValueGeneratedNever();
        documentExtractionCommon.Property(dec => dec.DocumentNumber).HasMaxLength(256);
        documentExtractionCommon.Property(dec => dec.CaseNumber).HasMaxLength(256);
        documentExtractionCommon.Property(dec => dec.Subject).HasMaxLength(512);
        documentExtractionCommon.Property(dec => dec.Sender).HasMaxLength(256);
        documentExtractionCommon.Property(dec => dec.Recipient).HasMaxLength(256);
        documentExtractionCommon.Property(dec => dec.ExtractedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        documentExtractionCommon
            .HasOne(dec => dec.Document)
            .WithMany()
            .HasForeignKey(dec => dec.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        documentExtractionCommon.HasIndex(dec => dec.DocumentDate);
        documentExtractionCommon.HasIndex(dec => dec.DocumentNumber);
        documentExtractionCommon.HasIndex(dec => dec.CaseNumber);

        var documentProperties = modelBuilder.Entity<DocumentProperties>();
        // One-to-one with Document, sharing its key. The Id is never generated and must match an
        // existing document.
        documentProperties.HasKey(dp => dp.DocumentId);
        documentProperties.Property(dp => dp.DocumentId).ValueGeneratedNever();
        documentProperties.Property(dp => dp.ContentType).HasMaxLength(256);
        documentProperties.Property(dp => dp.SourceUrl).HasMaxLength(2048);
        documentProperties.Property(dp => dp.Language).HasMaxLength(16);
        documentProperties.Property(dp => dp.Author).HasMaxLength(256);
        documentProperties.Property(dp => dp.Tags)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : JsonSerializer.Serialize(value, jsonSerializerOptions),
                value => string.IsNullOrWhiteSpace(value)
                    ? null
                    : JsonSerializer.Deserialize<List<string>>(value, jsonSerializerOptions))
            .Metadata.SetValueComparer(stringListComparer);
        documentProperties.Property(dp => dp.Metadata)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : JsonSerializer.Serialize(value, jsonSerializerOptions),
                value => string.IsNullOrWhiteSpace(value)
                    ? null
                    : JsonSerializer.Deserialize<Dictionary<string, object>>(value, jsonSerializerOptions))
            .Metadata.SetValueComparer(metadataComparer);
        documentProperties.Property(dp => dp.MetaLastSavedBy).HasMaxLength(256);
        documentProperties.Property(dp => dp.MetaAuthor).HasMaxLength(256);
        // MetaTitle uses the same encoded storage as Document.Title.
        documentProperties.Property(dp => dp.MetaTitle)
            .HasMaxLength(512)
            .HasColumnType("text")
            .HasConversion(
                value => value == null ? null : Helpers.InventoryTitleStorage.Encode(value),
                value => value == null ? null : Helpers.InventoryTitleStorage.Decode(value));
        documentProperties.Property(dp => dp.OrfFileName).HasMaxLength(1024);
        documentProperties.Property(dp => dp.MarkdownFileName).HasMaxLength(1024);
        documentProperties.Property(dp => dp.PageCount);
        documentProperties
            .HasOne(dp => dp.Document)
            .WithOne(d => d.Properties)
            .HasForeignKey<DocumentProperties>(dp => dp.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);

        var customTag = modelBuilder.Entity<CustomTag>();
        customTag.HasKey(tag => tag.Id);
        customTag.Property(tag => tag.Id).ValueGeneratedOnAdd();
        customTag.Property(tag => tag.Name).HasMaxLength(128).IsRequired();
        customTag.Property(tag => tag.Description).HasMaxLength(512);
        customTag.Property(tag => tag.CreatedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        // Tag names are unique.
        customTag.HasIndex(tag => tag.Name).IsUnique();
        customTag.HasIndex(tag => tag.IsActive);

        var documentCustomTag = modelBuilder.Entity<DocumentCustomTag>();
        documentCustomTag.HasKey(link => new { link.DocumentId, link.CustomTagId });
        documentCustomTag.Property(link => link.AssignedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        documentCustomTag.Property(link => link.AssignedBy).HasMaxLength(256);
        documentCustomTag
            .HasOne(link => link.Document)
            .WithMany(document => document.CustomTags)
            .HasForeignKey(link => link.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        // Restrict: a tag still assigned to any document cannot be deleted. Deleting a document
        // removes only its link rows.
        documentCustomTag
            .HasOne(link => link.CustomTag)
            .WithMany(tag => tag.Documents)
            .HasForeignKey(link => link.CustomTagId)
            .OnDelete(DeleteBehavior.Restrict);
        documentCustomTag.HasIndex(link => link.CustomTagId);

        var documentFolderCustomTag = modelBuilder.Entity<DocumentFolderCustomTag>();
        documentFolderCustomTag.HasKey(link => new { link.DocumentFolderId, link.CustomTagId });
        documentFolderCustomTag.Property(link => link.AssignedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        documentFolderCustomTag.Property(link => link.AssignedBy).HasMaxLength(256);
        documentFolderCustomTag
            .HasOne(link => link.DocumentFolder)
            .WithMany(folder => folder.CustomTags)
            .HasForeignKey(link => link.DocumentFolderId)
            .OnDelete(DeleteBehavior.Cascade);
        // The same rule for folders: assigned tags block their own deletion, and deleting a folder
        // removes its links.
        documentFolderCustomTag
            .HasOne(link => link.CustomTag)
            .WithMany(tag => tag.DocumentFolders)
            .HasForeignKey(link => link.CustomTagId)
            .OnDelete(DeleteBehavior.Restrict);
        documentFolderCustomTag.HasIndex(link => link.CustomTagId);

        var documentStatusHistory = modelBuilder.Entity<DocumentStatusHistory>();
        documentStatusHistory.HasKey(dsh => dsh.Id);
        documentStatusHistory.Property(dsh => dsh.Id).ValueGeneratedOnAdd();
        // FromState is nullable, so a history entry can record a state with no previous one. Both
        // states are stored as integers.
        documentStatusHistory.Property(dsh => dsh.FromState).HasConversion<int?>();
        documentStatusHistory.Property(dsh => dsh.ToState).HasConversion<int>();
        documentStatusHistory.Property(dsh => dsh.Note).HasMaxLength(2048);
        documentStatusHistory.Property(dsh => dsh.ChangedBy).HasMaxLength(256);
        documentStatusHistory.Property(dsh => dsh.ChangedAt).HasDefaultValueSql("timezone('UTC',clock_timestamp())");
        documentStatusHistory
            .HasOne(dsh => dsh.Document)
            .WithMany(d => d.StatusHistory)
            .HasForeignKey(dsh => dsh.DocumentId)
            .OnDelete(DeleteBehavior.Cascade);
        // Gives a document's history in ChangedAt order. The other indexes serve lookups by
        // StatsProcessId, by state transitions and by process-step transitions over time.
        documentStatusHistory.HasIndex(dsh => new { dsh.DocumentId, dsh.ChangedAt });
        documentStatusHistory.HasIndex(dsh => dsh.StatsProcessId);
        documentStatusHistory.HasIndex(dsh => new { dsh.FromState, dsh.ToState, dsh.ChangedAt })
            .IncludeProperties(dsh => new { dsh.DocumentId, dsh.ChangedBy, dsh.FromProcessStepId, dsh.ToProcessStepId });
        documentStatusHistory.HasIndex(dsh => new { dsh.FromProcessStepId, dsh.ToProcessStepId, dsh.ChangedAt });

        var dossierFolder = modelBuilder.Entity<DossierFolder>();
        dossierFolder.HasKey(df => df.Id);
        dossierFolder.Property(df => df.Id).ValueGeneratedOnAdd();
        dossierFolder.Property(df => df.NodeId).HasMaxLength(256).IsRequired();
        dossierFolder.Property(df => df.Name).HasMaxLength(512).IsRequired();
        dossierFolder
            .HasOne(df => df.Dossier)
            .WithMany(d => d.Folders)
            .HasForeignKey(df => df.DossierId)
            .OnDelete(DeleteBehavior.Cascade);
        // Dossier folders form a tree through ParentFolderId. NoAction means a folder with
        // children cannot be deleted directly.
        dossierFolder
            .HasOne(df => df.ParentFolder)
            .WithMany(df => df.Children)
            .HasForeignKey(df => df.ParentFolderId)
            .OnDelete(DeleteBehavior.NoAction);
        // NodeId is unique within a dossier.
        dossierFolder.HasIndex(df => new { df.DossierId, df.NodeId }).IsUnique();
        dossierFolder.HasIndex(df => df.ParentFolderId);

        // Declares a nondeterministic ICU collation. Level 2 strength ignores case but keeps
        // accents, so "Akte" equals "AKTE" but not "Äkte".
        modelBuilder.HasCollation("inventory_ci", "und-u-ks-level2", "icu", deterministic: false);

        // Both directions only set Kind to Unspecified and never shift the clock value. A Utc or
        // Local value is written with its wall-clock reading unchanged, and every value read back
        // has Unspecified kind.
        var utcDateTimeConverter = new ValueConverter<DateTime, DateTime>(
            value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified),
            value => DateTime.SpecifyKind(value, DateTimeKind.Unspecified));

        // Covers only the entity types and properties in the model at this point. Anything mapped
        // afterwards must set its column type and converter itself, as the lease below does.
        foreach (var entityType in modelBuilder.Model.GetEntityTypes())
        {
            foreach (var property in entityType.GetProperties())
            {
                // The check matches nullable DateTime properties as well as plain ones.
                if (property.ClrType == typeof(DateTime) || property.ClrType == typeof(DateTime?))
                {
                    property.SetColumnType("timestamp without time zone");
                    property.SetValueConverter(utcDateTimeConverter);
                }

                if (property.ClrType == typeof(string))
                {
                    // Every string column gets the case-insensitive collation, so equality, unique
                    // indexes and sorting on those columns ignore case.
                    property.SetCollation("inventory_ci");
                }
            }
        }

        // Added after the loop, so ExpiresAt is given the timestamp type and converter explicitly.
        // The key is the document id, so each document has at most one lease row.
        var documentProcessingLease = modelBuilder.Entity<DocumentProcessingLease>();
        documentProcessingLease.ToTable("DocumentProcessingLeases");
        documentProcessingLease.HasKey(x => x.DocumentId);
        documentProcessingLease.Property(x => x.DocumentId).ValueGeneratedNever();
        documentProcessingLease.Property(x => x.Owner).HasMaxLength(256);
        documentProcessingLease.Property(x => x.ExpiresAt)
            .HasColumnType("timestamp without time zone")
            .HasConversion(utcDateTimeConverter);
        // Ordered by ExpiresAt, which serves scanning for expired leases.
        documentProcessingLease.HasIndex(x => new { x.ExpiresAt, x.DocumentId });
        // A one-to-one link with no navigation on either side. Deleting a document deletes its
        // lease.
        documentProcessingLease.HasOne<Document>().WithOne().HasForeignKey<DocumentProcessingLease>(x => x.DocumentId).OnDelete(DeleteBehavior.Cascade);

        // These calls return the same Document builder as above. The index supports selecting
        // documents by step and state in Id order.
        modelBuilder.Entity<Document>()
            .HasIndex(d => new { d.ProcessStepId, d.State, d.Id })
            .HasDatabaseName("IX_Documents_ClaimId");

        // Adds FileSize before Id, so the same selection can also filter or order by file size.
        modelBuilder.Entity<Document>()
            .HasIndex(d => new { d.ProcessStepId, d.State, d.FileSize, d.Id })
            .HasDatabaseName("IX_Documents_ClaimSize");

        // Serves import lookups by source and source item hash, with or without a parent.
        modelBuilder.Entity<Document>()
            .HasIndex(d => new { d.InventorySourceId, d.SourceItemIdHash, d.ParentDocumentId })
            .HasDatabaseName("IX_Documents_ImportSource");

        // Selection-list entities are configured elsewhere. Whatever that call adds comes after
        // the DateTime and collation loop.
        SelectionListValidationModel.Configure(modelBuilder);

        // Called last, after all mapping above has been applied.
        base.OnModelCreating(modelBuilder);
    }
}
