/*
 * Builds the Entity Framework Core model for selection list validation. It covers configuration
 * snapshots, validation inputs keyed by document and revision, the artifacts and result tied to
 * each input, and extra columns and indexes on the existing folder, lease and document entities.
 * Configure runs each private step once on the same ModelBuilder. Inputs reference snapshots, and
 * artifacts and results reference inputs through the composite DocumentId and Revision key. The
 * jsonb columns, collations and the pg_trgm extension bind this model to PostgreSQL.
 */
using Microsoft.EntityFrameworkCore;

using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Data;

internal static class SelectionListValidationModel
{
    public static void Configure(ModelBuilder modelBuilder)
    {
        ConfigureSnapshot(modelBuilder);
        ConfigureInput(modelBuilder);
        ConfigureArtifact(modelBuilder);
        ConfigureResult(modelBuilder);
        ConfigureClassification(modelBuilder);
    }

    private static void ConfigureSnapshot(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<SelectionListConfigurationSnapshot>();
        entity.ToTable("SelectionListConfigurationSnapshots");
        entity.HasKey(x => x.Id);
        // The database never generates this Id, so the caller must assign it before inserting.
        entity.Property(x => x.Id).ValueGeneratedNever();
        // Unlike the other text columns, which use C, this one uses the inventory_ci collation;
        // the database default applies when EF sends no value.
        entity.Property(x => x.ProcessStepName)
            .HasMaxLength(128)
            .HasDefaultValue("SelectionListValidation")
            .UseCollation("inventory_ci");
        entity.Property(x => x.ProfileVersion).HasMaxLength(64).UseCollation("C");
        entity.Property(x => x.CatalogId).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.CatalogVersion).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.CatalogSha256).HasMaxLength(64).UseCollation("C");
        entity.Property(x => x.ConfigurationXml).HasColumnType("text").UseCollation("C");
        entity.Property(x => x.CatalogJson).HasColumnType("jsonb");
        // A second snapshot with the same ConfigId, ProfileId and ProfileVersion fails on insert.
        entity.HasIndex(x => new { x.ConfigId, x.ProfileId, x.ProfileVersion }).IsUnique();
    }

    private static void ConfigureInput(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<SelectionListValidationInput>();
        entity.ToTable("SelectionListValidationInputs",
            table => table.HasCheckConstraint("CK_SelectionListInput_Revision", "\"Revision\" > 0"));
        // The check constraint above rejects a Revision of 0 or below, so revisions start at 1.
        entity.HasKey(x => new { x.DocumentId, x.Revision });
        entity.Property(x => x.SourceRevision).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.CandidatesJson).HasColumnType("jsonb");
        // Rows inserted without a fingerprint get "legacy" from the database default.
        entity.Property(x => x.PublicationFingerprint)
            .HasMaxLength(64)
            .HasDefaultValue("legacy")
            .UseCollation("C");
        entity.Property(x => x.PublicationManifestJson).HasColumnType("jsonb");
        // This index is not unique, so several inputs can share the same publication tuple.
        entity.HasIndex(x => new
        {
            x.DocumentId,
            x.SourceRevision,
            x.ConfigurationSnapshotId,
            x.PublicationFingerprint
        }).HasDatabaseName("IX_SelectionListInputs_Publication");
        // Restrict means deleting a document or snapshot that an input still references fails
        // instead of cascading.
        entity.HasOne(x => x.Document)
            .WithMany()
            .HasForeignKey(x => x.DocumentId)
            .OnDelete(DeleteBehavior.Restrict);
        entity.HasOne(x => x.ConfigurationSnapshot)
            .WithMany()
            .HasForeignKey(x => x.ConfigurationSnapshotId)
            .OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureArtifact(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<SelectionListValidationArtifact>();
        entity.ToTable("SelectionListValidationArtifacts", table =>
        {
            // Kind 0 requires page 0, Kind 1 requires a page above 0, and Kinds 2 to 5 accept any
            // page from 0 up; any other Kind fails, so Kind 1 with page 0 is rejected.
            table.HasCheckConstraint("CK_SelectionListArtifact_Page",
                "(\"Kind\" = 0 AND \"PageNumber\" = 0) OR (\"Kind\" = 1 AND \"PageNumber\" > 0) OR (\"Kind\" IN (2, 3, 4, 5) AND \"PageNumber\" >= 0)");
            table.HasCheckConstraint("CK_SelectionListArtifact_Length", "\"ByteLength\" >= 0");
        });
        // Because PageNumber is part of the key, an input holds at most one artifact per kind per
        // page.
        entity.HasKey(x => new
        {
            x.DocumentId,
            x.Revision,
            x.Kind,
            x.PageNumber
        });
        entity.Property(x => x.StoragePath).HasColumnType("text").UseCollation("C");
        entity.Property(x => x.Sha256).HasMaxLength(64).UseCollation("C");
        entity.Property(x => x.ContentType).HasMaxLength(128).UseCollation("C");
        entity.HasOne(x => x.Input)
            .WithMany(x => x.Artifacts)
            .HasForeignKey(x => new { x.DocumentId, x.Revision })
            .OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureResult(ModelBuilder modelBuilder)
    {
        var entity = modelBuilder.Entity<SelectionListValidationResult>();
        entity.ToTable("SelectionListValidationResults", table =>
            table.HasCheckConstraint("CK_SelectionListResult_Outcome",
                "(\"ClassKey\" IS NOT NULL AND \"ValuationRuleId\" IS NOT NULL AND \"OtherOutcomeCode\" IS NULL) " +
                "OR (\"OtherOutcomeCode\" IS NOT NULL AND \"ClassKey\" IS NULL AND \"SubclassKey\" IS NULL AND \"ValuationRuleId\" IS NULL)"));
        entity.HasKey(x => x.ConfirmationId);
        entity.Property(x => x.ConfirmationId).ValueGeneratedNever();
        // The key is a caller-assigned ConfirmationId, but this unique index still allows at most
        // one result per input revision.
        entity.HasIndex(x => new { x.DocumentId, x.Revision }).IsUnique();
        entity.Property(x => x.ClassKey).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.SubclassKey).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.ValuationRuleId).HasMaxLength(256).UseCollation("C");
        entity.Property(x => x.OtherOutcomeCode).HasMaxLength(128).UseCollation("C");
        entity.Property(x => x.OutcomeExplanation).HasMaxLength(4000).UseCollation("C");
        entity.Property(x => x.MdtoJson).HasColumnType("jsonb");
        entity.Property(x => x.ConfirmedBy).HasMaxLength(256).UseCollation("C");
        entity.HasOne(x => x.Input)
            .WithMany()
            .HasForeignKey(x => new { x.DocumentId, x.Revision })
            .OnDelete(DeleteBehavior.Restrict);
    }

    private static void ConfigureClassification(ModelBuilder modelBuilder)
    {
        var folder = modelBuilder.Entity<DocumentFolder>();
        folder.Property(x => x.InventoryAccessLabel).HasMaxLength(128).UseCollation("C");
        folder.HasIndex(x => new { x.InventoryAccessLabel, x.Id });

        // The gin_trgm_ops operator class on the trigram index below needs this extension.
        modelBuilder.HasPostgresExtension("pg_trgm");
        // The stored computed column turns backslashes (chr 92) into slashes, trims trailing
        // slashes, keeps the last path segment and lowercases it; for example "Archive\2020\Box
        // A\" becomes "box a".
        folder.Property(x => x.SelectionListSearchName)
            .HasColumnType("text")
            .UseCollation("C")
            .HasComputedColumnSql(
                "lower(regexp_replace(rtrim(replace(\"RelativePath\" COLLATE \"C\", chr(92), '/'), '/'), '^.*/', '') COLLATE \"inventory_ci\")",
                stored: true);
        // The first index serves lookups by label and exact name ordered by Id; the GIN trigram
        // index serves partial-match searches on the name.
        folder.HasIndex(x => new { x.InventoryAccessLabel, x.SelectionListSearchName, x.Id })
            .HasDatabaseName("IX_Folders_SelectionListLabelName");
        folder.HasIndex(x => x.SelectionListSearchName)
            .HasMethod("gin")
            .HasOperators("gin_trgm_ops")
            .HasDatabaseName("IX_Folders_SelectionListNameTrigram");
        modelBuilder.Entity<DocumentProcessingLease>().HasIndex(x => x.Owner)
            .HasDatabaseName("IX_DocumentProcessingLeases_Owner");
        // The column order lets lookups that fix folder, process step and state walk the matching
        // documents by Id.
        modelBuilder.Entity<Document>().HasIndex(x => new
        {
            x.DocumentFolderId,
            x.ProcessStepId,
            x.State,
            x.Id
        }).HasDatabaseName("IX_Documents_SelectionListFolderQueue");
    }
}
