using System;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Npgsql.EntityFrameworkCore.PostgreSQL.Metadata;
using Brateria.Enterprise.Repository.Data;

#nullable disable

namespace Brateria.Enterprise.Repository.PostgreSqlMigrations
{
    [DbContext(typeof(SqlDbContext))]
    [Migration("20261014100000_InventoryBaseline")]
    partial class InventoryBaseline
    {
        /// <inheritdoc />
        protected override void BuildTargetModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            modelBuilder
                .HasAnnotation("Npgsql:CollationDefinition:inventory_ci", "und-u-ks-level2,und-u-ks-level2,icu,False")
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "pg_trgm");
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.CustomTag", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<bool>("IsActive").HasColumnType("boolean");
                b.Property<string>("Name").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");

                b.HasKey("Id");
                b.HasIndex("IsActive");
                b.HasIndex("Name").IsUnique();
                b.ToTable("CustomTags");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Document", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<long?>("CollectionId").HasColumnType("bigint");
                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("DMDocumentId").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("DMDossierId").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<DateTime?>("DateCreated").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("DateModified").HasColumnType("timestamp without time zone");
                b.Property<long?>("DocumentFolderId").HasColumnType("bigint");
                b.Property<long?>("DocumentSubTypeId").HasColumnType("bigint");
                b.Property<long?>("DocumentTypeId").HasColumnType("bigint");
                b.Property<string>("DocumentVersion").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("ErrorMessage").HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.Property<string>("Extension").IsRequired().HasMaxLength(32).HasColumnType("character varying(32)").UseCollation("inventory_ci");
                b.Property<Guid?>("ExternalId").HasColumnType("uuid");
                b.Property<string>("FileName").IsRequired().HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<long>("FileSize").HasColumnType("bigint");
                b.Property<byte[]>("Hash").HasColumnType("bytea");
                b.Property<long>("InventorySourceId").HasColumnType("bigint");
                b.Property<bool?>("IsDuplicate").HasColumnType("boolean");
                b.Property<long?>("IsExactDuplicateOfId").HasColumnType("bigint");
                b.Property<long?>("IsTextDuplicateOfId").HasColumnType("bigint");
                b.Property<byte[]>("NormalizedTextHash").HasColumnType("bytea");
                b.Property<long?>("ParentDocumentId").HasColumnType("bigint");
                b.Property<long?>("ProcessStepId").HasColumnType("bigint");
                b.Property<DateTime?>("ProcessedAt").HasColumnType("timestamp without time zone");
                b.Property<string>("SourceItemId").HasMaxLength(2048).HasColumnType("character varying(2048)").UseCollation("inventory_ci");
                b.Property<byte[]>("SourceItemIdHash").HasColumnType("bytea");
                b.Property<int>("State").HasColumnType("integer");
                b.Property<string>("Title").HasMaxLength(512).HasColumnType("text").UseCollation("inventory_ci");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");

                b.HasKey("Id");
                b.HasIndex("CollectionId");
                b.HasIndex("DMDocumentId");
                b.HasIndex("DMDossierId");
                b.HasIndex("DocumentFolderId");
                b.HasIndex("DocumentSubTypeId");
                b.HasIndex("ExternalId").IsUnique();
                b.HasIndex("Hash").IncludeProperties(new[] { "FileName", "FileSize", "CreatedAt" }).HasFilter("\"Hash\" IS NOT NULL");
                b.HasIndex("InventorySourceId");
                b.HasIndex("IsExactDuplicateOfId");
                b.HasIndex("IsTextDuplicateOfId");
                b.HasIndex("NormalizedTextHash").IncludeProperties(new[] { "FileName", "FileSize", "CreatedAt" }).HasFilter("\"NormalizedTextHash\" IS NOT NULL");
                b.HasIndex("ParentDocumentId");
                b.HasIndex("ProcessStepId");
                b.HasIndex("DocumentFolderId", "InventorySourceId");
                b.HasIndex("InventorySourceId", "SourceItemIdHash").IsUnique().HasDatabaseName("UX_Documents_InventorySourceId_SourceItemIdHash").HasFilter("\"ParentDocumentId\" IS NULL AND \"SourceItemIdHash\" IS NOT NULL");
                b.HasIndex("ParentDocumentId", "InventorySourceId");
                b.HasIndex("ParentDocumentId", "SourceItemIdHash").IsUnique().HasDatabaseName("UX_Documents_ParentDocumentId_SourceItemIdHash").HasFilter("\"ParentDocumentId\" IS NOT NULL");
                b.HasIndex("DocumentFolderId", "FileName", "Extension").IsUnique().HasDatabaseName("UX_Documents_DocumentFolderId_FileName_Extension").HasFilter("\"ParentDocumentId\" IS NULL AND \"DocumentFolderId\" IS NOT NULL");
                b.HasIndex("DocumentTypeId", "State", "CreatedAt").IncludeProperties(new[] { "FileName" });
                b.HasIndex("InventorySourceId", "SourceItemIdHash", "ParentDocumentId").HasDatabaseName("IX_Documents_ImportSource");
                b.HasIndex("ProcessStepId", "State", "CreatedAt").IncludeProperties(new[] { "DocumentTypeId", "FileName", "ProcessedAt" });
                b.HasIndex("ProcessStepId", "State", "Id").HasDatabaseName("IX_Documents_ClaimId");
                b.HasIndex("DocumentFolderId", "ProcessStepId", "State", "Id").HasDatabaseName("IX_Documents_SelectionListFolderQueue");
                b.HasIndex("ProcessStepId", "State", "FileSize", "Id").HasDatabaseName("IX_Documents_ClaimSize");

                b.ToTable("Documents", t =>
                {
                    t.HasCheckConstraint("CK_Documents_ChildHasSourceItemId", "\"ParentDocumentId\" IS NULL OR \"SourceItemIdHash\" IS NOT NULL");
                    t.HasCheckConstraint("CK_Documents_ParentNotSelf", "\"ParentDocumentId\" IS NULL OR \"ParentDocumentId\" <> \"Id\"");
                });
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCollection", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").IsRequired().HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.Property<string>("Language").HasMaxLength(16).HasColumnType("character varying(16)").UseCollation("inventory_ci");
                b.Property<string>("Metadata").HasColumnType("text");
                b.Property<string>("Name").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("SourceId").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("Tags").HasColumnType("text");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");

                b.HasKey("Id");
                b.HasIndex("Name");
                b.HasIndex("SourceId").IsUnique();
                b.ToTable("Collections");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCustomTag", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<long>("CustomTagId").HasColumnType("bigint");
                b.Property<DateTime>("AssignedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("AssignedBy").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.HasKey("DocumentId", "CustomTagId");
                b.HasIndex("CustomTagId");
                b.ToTable("DocumentCustomTags");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExport", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<string>("ErrorMessage").HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.Property<string>("ExportLocation").HasMaxLength(1024).HasColumnType("character varying(1024)").UseCollation("inventory_ci");
                b.Property<DateTime>("ExportedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("ExternalDocumentId").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("ExternalSystem").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<bool>("IsSuccessful").HasColumnType("boolean");
                b.HasKey("Id");
                b.HasIndex(new[] { "DocumentId", "ExternalSystem" });
                b.HasIndex(new[] { "ExternalSystem", "ExternalDocumentId" }).IncludeProperties(new[] { "DocumentId", "IsSuccessful", "ExportedAt" });
                b.ToTable("DocumentExports");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtraction", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<double?>("Confidence").HasColumnType("double precision");
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<DateTime>("ExtractedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("FieldName").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("FieldType").HasMaxLength(64).HasColumnType("character varying(64)").UseCollation("inventory_ci");
                b.Property<string>("FieldValue").HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.HasKey("Id");
                b.HasIndex("FieldName");
                b.HasIndex("FieldName").IncludeProperties(new[] { "DocumentId", "Confidence", "ExtractedAt" });
                b.HasIndex(new[] { "DocumentId", "FieldName" });
                b.ToTable("DocumentExtractions");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtractionCommon", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<string>("CaseNumber").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<DateTime?>("DocumentDate").HasColumnType("timestamp without time zone");
                b.Property<string>("DocumentNumber").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<DateTime>("ExtractedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Recipient").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("Sender").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("Subject").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.HasKey("DocumentId");
                b.HasIndex("CaseNumber");
                b.HasIndex("DocumentDate");
                b.HasIndex("DocumentNumber");
                b.ToTable("DocumentExtractionsCommon");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolder", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<byte[]>("ContentHash").HasColumnType("bytea");
                b.Property<DateTime?>("ContentHashCalculatedAt").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("DateCreated").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("DateModified").HasColumnType("timestamp without time zone");
                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("ErrorMessage").HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.Property<string>("InventoryAccessLabel").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("C");
                b.Property<long>("InventorySourceId").HasColumnType("bigint");
                b.Property<DateTime?>("LastCheckedAt").HasColumnType("timestamp without time zone");
                b.Property<long?>("ParentDocumentFolderId").HasColumnType("bigint");
                b.Property<byte[]>("PathHash").IsRequired().HasColumnType("bytea");
                b.Property<DateTime?>("ProcessedAt").HasColumnType("timestamp without time zone");
                b.Property<string>("RelativePath").IsRequired().HasColumnType("text").UseCollation("inventory_ci");
                b.Property<string>("SelectionListSearchName")
                    .IsRequired()
                    .ValueGeneratedOnAddOrUpdate()
                    .HasColumnType("text")
                    .HasComputedColumnSql("lower(regexp_replace(rtrim(replace(\"RelativePath\" COLLATE \"C\", chr(92), '/'), '/'), '^.*/', '') COLLATE \"inventory_ci\")", stored: true)
                    .UseCollation("C");
                b.Property<string>("SourceItemId").HasMaxLength(2048).HasColumnType("character varying(2048)").UseCollation("inventory_ci");
                b.Property<byte[]>("SourceItemIdHash").HasColumnType("bytea");
                b.Property<int>("Status").HasColumnType("integer");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");
                b.HasKey("Id");
                b.HasIndex("ContentHash").HasFilter("\"ContentHash\" IS NOT NULL");
                b.HasIndex("SelectionListSearchName").HasMethod("gin").HasOperators(new[] { "gin_trgm_ops" }).HasDatabaseName("IX_Folders_SelectionListNameTrigram");
                b.HasIndex("InventoryAccessLabel", "Id");
                b.HasIndex("InventorySourceId", "Id").HasDatabaseName("IX_DocumentFolders_Source_Id");
                b.HasIndex("InventorySourceId", "PathHash").IsUnique().HasDatabaseName("UX_DocumentFolders_InventorySourceId_PathHash");
                b.HasIndex("InventorySourceId", "SourceItemIdHash").IsUnique().HasDatabaseName("UX_DocumentFolders_InventorySourceId_SourceItemIdHash").HasFilter("\"SourceItemIdHash\" IS NOT NULL");
                b.HasIndex("ParentDocumentFolderId", "InventorySourceId");
                b.HasIndex("InventoryAccessLabel", "SelectionListSearchName", "Id").HasDatabaseName("IX_Folders_SelectionListLabelName");
                b.HasIndex("InventorySourceId", "Status", "LastCheckedAt");
                b.ToTable("DocumentFolders", t =>
                {
                    t.HasCheckConstraint("CK_DocumentFolders_ParentNotSelf", "\"ParentDocumentFolderId\" IS NULL OR \"ParentDocumentFolderId\" <> \"Id\"");
                });
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolderCustomTag", b =>
            {
                b.Property<long>("DocumentFolderId").HasColumnType("bigint");
                b.Property<long>("CustomTagId").HasColumnType("bigint");
                b.Property<DateTime>("AssignedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("AssignedBy").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.HasKey("DocumentFolderId", "CustomTagId");
                b.HasIndex("CustomTagId");
                b.ToTable("DocumentFolderCustomTags");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<DateTime>("ExpiresAt").HasColumnType("timestamp without time zone");
                b.Property<string>("Owner").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)");
                b.Property<long>("SourceProcessStepId").HasColumnType("bigint");
                b.Property<int>("SourceState").HasColumnType("integer");
                b.Property<long>("TargetProcessStepId").HasColumnType("bigint");
                b.Property<Guid>("Token").HasColumnType("uuid");
                b.HasKey("DocumentId");
                b.HasIndex("Owner").HasDatabaseName("IX_DocumentProcessingLeases_Owner");
                b.HasIndex("ExpiresAt", "DocumentId");
                b.ToTable("DocumentProcessingLeases");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProperties", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<string>("Author").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("ContentType").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<DateTime?>("DateCreated").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("DateLastAccessed").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("DateModified").HasColumnType("timestamp without time zone");
                b.Property<string>("Language").HasMaxLength(16).HasColumnType("character varying(16)").UseCollation("inventory_ci");
                b.Property<string>("MarkdownFileName").HasMaxLength(1024).HasColumnType("character varying(1024)").UseCollation("inventory_ci");
                b.Property<string>("MetaAuthor").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<DateTime?>("MetaDateCreated").HasColumnType("timestamp without time zone");
                b.Property<DateTime?>("MetaDateLastSaved").HasColumnType("timestamp without time zone");
                b.Property<string>("MetaLastSavedBy").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("MetaTitle").HasMaxLength(512).HasColumnType("text").UseCollation("inventory_ci");
                b.Property<string>("Metadata").HasColumnType("text");
                b.Property<string>("OrfFileName").HasMaxLength(1024).HasColumnType("character varying(1024)").UseCollation("inventory_ci");
                b.Property<int?>("PageCount").HasColumnType("integer");
                b.Property<string>("SourceUrl").HasMaxLength(2048).HasColumnType("character varying(2048)").UseCollation("inventory_ci");
                b.Property<string>("Tags").HasColumnType("text");
                b.HasKey("DocumentId");
                b.ToTable("DocumentProperties");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentStatusHistory", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("ChangedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("ChangedBy").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<long?>("FromProcessStepId").HasColumnType("bigint");
                b.Property<int?>("FromState").HasColumnType("integer");
                b.Property<string>("Note").HasMaxLength(2048).HasColumnType("character varying(2048)").UseCollation("inventory_ci");
                b.Property<int?>("StatsProcessId").HasColumnType("integer");
                b.Property<long?>("ToProcessStepId").HasColumnType("bigint");
                b.Property<int>("ToState").HasColumnType("integer");
                b.HasKey("Id");
                b.HasIndex("StatsProcessId");
                b.HasIndex("DocumentId", "ChangedAt");
                b.HasIndex("FromProcessStepId", "ToProcessStepId", "ChangedAt");
                b.HasIndex("FromState", "ToState", "ChangedAt").IncludeProperties(new[] { "DocumentId", "ChangedBy", "FromProcessStepId", "ToProcessStepId" });
                b.ToTable("DocumentStatusHistories");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentSubType", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<long>("DocumentTypeId").HasColumnType("bigint");
                b.Property<string>("Name").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.HasKey("Id");
                b.HasIndex("DocumentTypeId", "Name").IsUnique();
                b.ToTable("DocumentSubTypes");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentType", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<string>("Name").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.HasKey("Id");
                b.HasIndex("Name").IsUnique();
                b.ToTable("DocumentTypes");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Dossier", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("ExternalId").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("FolderOtherId").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("FolderRootId").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("Name").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");
                b.HasKey("Id");
                b.HasIndex("ExternalId").IsUnique();
                b.HasIndex("Name");
                b.ToTable("Dossiers");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierCustomField", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<long>("DossierId").HasColumnType("bigint");
                b.Property<string>("FieldName").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.Property<string>("FieldValue").HasMaxLength(2048).HasColumnType("character varying(2048)").UseCollation("inventory_ci");
                b.HasKey("Id");
                b.HasIndex("DossierId", "FieldName");
                b.ToTable("DossierCustomFields");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierDocument", b =>
            {
                b.Property<long>("DossierId").HasColumnType("bigint");
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<DateTime>("AddedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.HasKey("DossierId", "DocumentId");
                b.HasIndex("DocumentId");
                b.ToTable("DossierDocuments");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierFolder", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<long>("DossierId").HasColumnType("bigint");
                b.Property<string>("Name").IsRequired().HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<string>("NodeId").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<long?>("ParentFolderId").HasColumnType("bigint");
                b.HasKey("Id");
                b.HasIndex("ParentFolderId");
                b.HasIndex("DossierId", "NodeId").IsUnique();
                b.ToTable("DossierFolders");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.ExactMatchDocument", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<long>("DossierId").HasColumnType("bigint");
                b.Property<byte[]>("NormalizedTextHash").IsRequired().HasColumnType("bytea");
                b.Property<int>("NormalizedTextLength").HasColumnType("integer");
                b.Property<int>("OriginalTextLength").HasColumnType("integer");
                b.Property<byte[]>("RawTextHash").IsRequired().HasColumnType("bytea");
                b.HasKey("DocumentId");
                b.HasIndex("DossierId");
                b.HasIndex("DossierId").IncludeProperties(new[] { "OriginalTextLength", "NormalizedTextLength", "CreatedAt" });
                b.HasIndex("DossierId", "NormalizedTextHash").IsUnique().HasDatabaseName("IX_ExactMatches_DossierNormalizedHash_Unique");
                b.HasIndex("DossierId", "RawTextHash").IsUnique().HasDatabaseName("IX_ExactMatches_DossierRawHash_Unique");
                b.ToTable("ExactMatchDocuments", "dup");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.InventoryQueryDefinition", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").IsRequired().HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("inventory_ci");
                b.Property<bool>("IsActive").HasColumnType("boolean");
                b.Property<string>("Name").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("QueryText").IsRequired().HasColumnType("text").UseCollation("inventory_ci");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");
                b.HasKey("Id");
                b.HasIndex("IsActive");
                b.HasIndex("Name").IsUnique();
                b.ToTable("InventoryQueries");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.InventorySource", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<bool>("IsActive").HasColumnType("boolean");
                b.Property<string>("Location").HasColumnType("text").UseCollation("inventory_ci");
                b.Property<string>("Name").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("inventory_ci");
                b.Property<string>("SourceIdentifier").IsRequired().HasColumnType("text").UseCollation("inventory_ci");
                b.Property<byte[]>("SourceIdentifierHash").IsRequired().HasColumnType("bytea");
                b.Property<string>("SourceType").IsRequired().HasMaxLength(32).HasColumnType("character varying(32)");
                b.Property<DateTime?>("UpdatedAt").HasColumnType("timestamp without time zone");
                b.HasKey("Id");
                b.HasIndex("IsActive");
                b.HasIndex("Name");
                b.HasIndex("SourceType", "SourceIdentifierHash").IsUnique().HasDatabaseName("UX_InventorySources_Type_IdentifierHash");
                b.ToTable("InventorySources");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.ProcessStepDefinition", b =>
            {
                b.Property<long>("Id").ValueGeneratedOnAdd().HasColumnType("bigint");
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<DateTime>("CreatedAt").ValueGeneratedOnAdd().HasColumnType("timestamp without time zone").HasDefaultValueSql("timezone('UTC',clock_timestamp())");
                b.Property<string>("Description").HasMaxLength(512).HasColumnType("character varying(512)").UseCollation("inventory_ci");
                b.Property<bool>("IsActive").HasColumnType("boolean");
                b.Property<int>("SortOrder").HasColumnType("integer");
                b.Property<string>("StepName").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("inventory_ci");
                b.HasKey("Id");
                b.HasIndex("StepName").IsUnique();
                b.HasIndex("IsActive", "SortOrder");
                b.ToTable("ProcessStepDefinitions");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListConfigurationSnapshot", b =>
            {
                b.Property<Guid>("Id").HasColumnType("uuid");
                b.Property<string>("CatalogId").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.Property<string>("CatalogJson").IsRequired().HasColumnType("jsonb");
                b.Property<string>("CatalogSha256").IsRequired().HasMaxLength(64).HasColumnType("character varying(64)").UseCollation("C");
                b.Property<string>("CatalogVersion").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.Property<Guid>("ConfigId").HasColumnType("uuid");
                b.Property<string>("ConfigurationXml").IsRequired().HasColumnType("text").UseCollation("C");
                b.Property<DateTime>("CreatedAt").HasColumnType("timestamp without time zone");
                b.Property<string>("ProcessStepName").IsRequired().ValueGeneratedOnAdd().HasMaxLength(128).HasColumnType("character varying(128)").HasDefaultValue("SelectionListValidation").UseCollation("inventory_ci");
                b.Property<Guid>("ProfileId").HasColumnType("uuid");
                b.Property<string>("ProfileVersion").IsRequired().HasMaxLength(64).HasColumnType("character varying(64)").UseCollation("C");
                b.HasKey("Id");
                b.HasIndex("ConfigId", "ProfileId", "ProfileVersion").IsUnique();
                b.ToTable("SelectionListConfigurationSnapshots");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationArtifact", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<long>("Revision").HasColumnType("bigint");
                b.Property<int>("Kind").HasColumnType("integer");
                b.Property<int>("PageNumber").HasColumnType("integer");
                b.Property<long>("ByteLength").HasColumnType("bigint");
                b.Property<string>("ContentType").IsRequired().HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("C");
                b.Property<string>("Sha256").IsRequired().HasMaxLength(64).HasColumnType("character varying(64)").UseCollation("C");
                b.Property<string>("StoragePath").IsRequired().HasColumnType("text").UseCollation("C");
                b.HasKey("DocumentId", "Revision", "Kind", "PageNumber");
                b.ToTable("SelectionListValidationArtifacts", t =>
                {
                    t.HasCheckConstraint("CK_SelectionListArtifact_Length", "\"ByteLength\" >= 0");
                    t.HasCheckConstraint("CK_SelectionListArtifact_Page", "(\"Kind\" = 0 AND \"PageNumber\" = 0) OR (\"Kind\" = 1 AND \"PageNumber\" > 0) OR (\"Kind\" IN (2, 3, 4, 5) AND \"PageNumber\" >= 0)");
                });
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<long>("Revision").HasColumnType("bigint");
                b.Property<string>("CandidatesJson").IsRequired().HasColumnType("jsonb");
                b.Property<Guid>("ConfigurationSnapshotId").HasColumnType("uuid");
                b.Property<DateTime>("CreatedAt").HasColumnType("timestamp without time zone");
                b.Property<string>("PublicationFingerprint").IsRequired().ValueGeneratedOnAdd().HasMaxLength(64).HasColumnType("character varying(64)").HasDefaultValue("legacy").UseCollation("C");
                b.Property<string>("PublicationManifestJson").HasColumnType("jsonb");
                b.Property<string>("SourceRevision").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.HasKey("DocumentId", "Revision");
                b.HasIndex("ConfigurationSnapshotId");
                b.HasIndex("DocumentId", "SourceRevision", "ConfigurationSnapshotId", "PublicationFingerprint").HasDatabaseName("IX_SelectionListInputs_Publication");
                b.ToTable("SelectionListValidationInputs", t => t.HasCheckConstraint("CK_SelectionListInput_Revision", "\"Revision\" > 0"));
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationResult", b =>
            {
                b.Property<Guid>("ConfirmationId").HasColumnType("uuid");
                b.Property<string>("ClassKey").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.Property<DateTime>("ConfirmedAt").HasColumnType("timestamp without time zone");
                b.Property<string>("ConfirmedBy").IsRequired().HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.Property<long>("DocumentId").HasColumnType("bigint");
                b.Property<string>("MdtoJson").IsRequired().HasColumnType("jsonb");
                b.Property<string>("OtherOutcomeCode").HasMaxLength(128).HasColumnType("character varying(128)").UseCollation("C");
                b.Property<string>("OutcomeExplanation").HasMaxLength(4000).HasColumnType("character varying(4000)").UseCollation("C");
                b.Property<long>("Revision").HasColumnType("bigint");
                b.Property<string>("SubclassKey").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.Property<string>("ValuationRuleId").HasMaxLength(256).HasColumnType("character varying(256)").UseCollation("C");
                b.HasKey("ConfirmationId");
                b.HasIndex("DocumentId", "Revision").IsUnique();
                b.ToTable("SelectionListValidationResults", t => t.HasCheckConstraint("CK_SelectionListResult_Outcome", "(\"ClassKey\" IS NOT NULL AND \"ValuationRuleId\" IS NOT NULL AND \"OtherOutcomeCode\" IS NULL) OR (\"OtherOutcomeCode\" IS NOT NULL AND \"ClassKey\" IS NULL AND \"SubclassKey\" IS NULL AND \"ValuationRuleId\" IS NULL)"));
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Document", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentCollection", "Collection").WithMany("Documents").HasForeignKey("CollectionId").OnDelete(DeleteBehavior.SetNull);
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentSubType", "DocumentSubType").WithMany("Documents").HasForeignKey("DocumentSubTypeId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentType", "DocumentType").WithMany("Documents").HasForeignKey("DocumentTypeId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.InventorySource", "InventorySource").WithMany("Documents").HasForeignKey("InventorySourceId").OnDelete(DeleteBehavior.NoAction).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "IsExactDuplicateOf").WithMany().HasForeignKey("IsExactDuplicateOfId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "IsTextDuplicateOf").WithMany().HasForeignKey("IsTextDuplicateOfId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.ProcessStepDefinition", "ProcessStep").WithMany("Documents").HasForeignKey("ProcessStepId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "DocumentFolder").WithMany("Documents").HasForeignKey("DocumentFolderId", "InventorySourceId").HasPrincipalKey("Id", "InventorySourceId").OnDelete(DeleteBehavior.NoAction);
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "ParentDocument").WithMany("ChildDocuments").HasForeignKey("ParentDocumentId", "InventorySourceId").HasPrincipalKey("Id", "InventorySourceId").OnDelete(DeleteBehavior.NoAction);
                b.Navigation("Collection");
                b.Navigation("DocumentFolder");
                b.Navigation("DocumentSubType");
                b.Navigation("DocumentType");
                b.Navigation("InventorySource");
                b.Navigation("IsExactDuplicateOf");
                b.Navigation("IsTextDuplicateOf");
                b.Navigation("ParentDocument");
                b.Navigation("ProcessStep");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCustomTag", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.CustomTag", "CustomTag").WithMany("Documents").HasForeignKey("CustomTagId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany("CustomTags").HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("CustomTag");
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExport", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany("Exports").HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtraction", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany("Extractions").HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtractionCommon", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany().HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolder", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.InventorySource", "InventorySource").WithMany("DocumentFolders").HasForeignKey("InventorySourceId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "ParentDocumentFolder").WithMany("ChildDocumentFolders").HasForeignKey("ParentDocumentFolderId", "InventorySourceId").HasPrincipalKey("Id", "InventorySourceId").OnDelete(DeleteBehavior.NoAction);
                b.Navigation("InventorySource");
                b.Navigation("ParentDocumentFolder");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolderCustomTag", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.CustomTag", "CustomTag").WithMany("DocumentFolders").HasForeignKey("CustomTagId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "DocumentFolder").WithMany("CustomTags").HasForeignKey("DocumentFolderId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("CustomTag");
                b.Navigation("DocumentFolder");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", null).WithOne().HasForeignKey("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", "DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProperties", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithOne("Properties").HasForeignKey("Brateria.Enterprise.Repository.Entities.DocumentProperties", "DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentStatusHistory", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany("StatusHistory").HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentSubType", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentType", "DocumentType").WithMany("SubTypes").HasForeignKey("DocumentTypeId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("DocumentType");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierCustomField", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier").WithMany("CustomFields").HasForeignKey("DossierId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Dossier");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierDocument", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany("DossierDocuments").HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier").WithMany("DossierDocuments").HasForeignKey("DossierId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.Navigation("Document");
                b.Navigation("Dossier");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierFolder", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier").WithMany("Folders").HasForeignKey("DossierId").OnDelete(DeleteBehavior.Cascade).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.DossierFolder", "ParentFolder").WithMany("Children").HasForeignKey("ParentFolderId").OnDelete(DeleteBehavior.NoAction);
                b.Navigation("Dossier");
                b.Navigation("ParentFolder");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationArtifact", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", "Input").WithMany("Artifacts").HasForeignKey("DocumentId", "Revision").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.Navigation("Input");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListConfigurationSnapshot", "ConfigurationSnapshot").WithMany().HasForeignKey("ConfigurationSnapshotId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document").WithMany().HasForeignKey("DocumentId").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.Navigation("ConfigurationSnapshot");
                b.Navigation("Document");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationResult", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", "Input").WithMany().HasForeignKey("DocumentId", "Revision").OnDelete(DeleteBehavior.Restrict).IsRequired();
                b.Navigation("Input");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.CustomTag", b =>
            {
                b.Navigation("DocumentFolders");
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Document", b =>
            {
                b.Navigation("ChildDocuments");
                b.Navigation("CustomTags");
                b.Navigation("DossierDocuments");
                b.Navigation("Exports");
                b.Navigation("Extractions");
                b.Navigation("Properties");
                b.Navigation("StatusHistory");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCollection", b =>
            {
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolder", b =>
            {
                b.Navigation("ChildDocumentFolders");
                b.Navigation("CustomTags");
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentSubType", b =>
            {
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentType", b =>
            {
                b.Navigation("Documents");
                b.Navigation("SubTypes");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Dossier", b =>
            {
                b.Navigation("CustomFields");
                b.Navigation("DossierDocuments");
                b.Navigation("Folders");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierFolder", b =>
            {
                b.Navigation("Children");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.InventorySource", b =>
            {
                b.Navigation("DocumentFolders");
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.ProcessStepDefinition", b =>
            {
                b.Navigation("Documents");
            });

            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.Navigation("Artifacts");
            });
#pragma warning restore 612, 618
        }
    }
}
