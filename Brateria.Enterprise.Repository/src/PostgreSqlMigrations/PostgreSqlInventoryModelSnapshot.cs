/*
 * Records the whole PostgreSQL model that SqlDbContext maps to, using EF Core's fluent API:
 * tables, column types, collations, defaults, indexes, check constraints and foreign keys. EF
 * Core's migration tooling runs BuildModel to get the model as of the latest migration. It
 * compares that model with the current DbContext model to decide what the next migration changes,
 * so a hand edit here changes that comparison. BuildModel sets database-wide settings first, then
 * each entity's columns, keys, indexes and table, then every relationship, and last the inverse
 * collection navigations. Most text columns use the case-insensitive inventory_ci collation, while
 * hashes, checksums and some identifiers use byte-wise C.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Brateria.Enterprise.Repository.Data;

#nullable disable

namespace Brateria.Enterprise.Repository.PostgreSqlMigrations
{
    /// <summary>
    /// The tooling uses the snapshot whose DbContext attribute names the context being migrated.
    /// This attribute therefore has to name SqlDbContext exactly, or the tooling will not find this
    /// snapshot for that context.
    /// </summary>
    [DbContext(typeof(SqlDbContext))]
    internal class PostgreSqlInventoryModelSnapshot : ModelSnapshot
    {
        /// <summary>
        /// Entity types are named by full type-name strings rather than CLR types. The method
        /// therefore builds the same model even if entity classes are later changed, because it
        /// describes the schema and does not read the classes.
        /// </summary>
        protected override void BuildModel(ModelBuilder modelBuilder)
        {
#pragma warning disable 612, 618
            // The collation annotation makes migrations create an ICU collation called
            // inventory_ci. Its fields are the collate locale, the ctype locale, the provider, and
            // deterministic=False. Strength ks-level2 compares letters and accents but ignores
            // case, so 'Report' equals 'REPORT' while 'resume' and 'résumé' stay different.
            // Because the collation is nondeterministic, unique indexes on inventory_ci columns
            // also treat case variants as duplicates. MaxIdentifierLength 63 matches PostgreSQL's
            // identifier limit, so EF shortens any longer index or constraint name it builds.
            modelBuilder
                .HasAnnotation("Npgsql:CollationDefinition:inventory_ci", "und-u-ks-level2,und-u-ks-level2,icu,False")
                .HasAnnotation("ProductVersion", "10.0.10")
                .HasAnnotation("Relational:MaxIdentifierLength", 63);

            // pg_trgm supplies the gin_trgm_ops operator class used by the trigram index on
            // DocumentFolders.SelectionListSearchName, so the extension has to exist before that
            // index is created.
            NpgsqlModelBuilderExtensions.HasPostgresExtension(modelBuilder, "pg_trgm");
            // Makes bigint keys GENERATED BY DEFAULT AS IDENTITY, so the database fills Id when
            // none is given but still accepts an explicit Id. An explicitly inserted Id does not
            // advance the identity sequence, so a later default value can collide with it.
            NpgsqlModelBuilderExtensions.UseIdentityByDefaultColumns(modelBuilder);

            // Labels that attach to documents and folders through DocumentCustomTags and
            // DocumentFolderCustomTags. Both links delete a tag with Restrict, so a tag still
            // linked to anything cannot be removed.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.CustomTag", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                // Sets, for this column, the same identity strategy the model-wide call set above.
                // Every table here with a surrogate bigint Id repeats this call.
                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                // clock_timestamp() is read at the moment of the insert, whereas now() returns the
                // transaction start. timezone('UTC', …) converts it to UTC wall-clock time that
                // fits a timestamp without time zone column. ValueGeneratedOnAdd lets EF leave the
                // column out of the INSERT while the entity still holds the CLR default, so the
                // database value is used and read back.
                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                // Optional text, capped at 512 characters and compared case-insensitively.
                b.Property<string>("Description")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                // Required and unique under inventory_ci (see the index below). Adding 'Urgent'
                // when 'urgent' already exists therefore fails with a unique violation.
                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                // Nullable and without a default. It stays null until the writer sets it.
                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                // Surrogate identity key; the name is a separate unique key.
                b.HasKey("Id");

                // B-tree index for filtering tags by IsActive.
                b.HasIndex("IsActive");

                // Uniqueness follows the column's inventory_ci collation rather than exact bytes.
                b.HasIndex("Name")
                    .IsUnique();

                b.ToTable("CustomTags");
            });

            // Central table that most other entities reference. A row is either top-level
            // (ParentDocumentId null) or a child of another document from the same inventory
            // source. The filtered unique indexes and the check constraints below apply different
            // identity rules to those two kinds of row.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Document", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                // Optional link to Collections. Deleting the collection sets this to null and
                // keeps the document, because the relationship below uses SetNull.
                b.Property<long?>("CollectionId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                // Optional identifier, indexed below but not unique, so several documents may
                // carry the same value.
                b.Property<string>("DMDocumentId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<string>("DMDossierId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                // Nullable and separate from the row's own CreatedAt/UpdatedAt columns. No default
                // fills it, so it holds only what the writer supplies.
                b.Property<System.DateTime?>("DateCreated")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("DateModified")
                    .HasColumnType("timestamp without time zone");

                // Together with InventorySourceId, this forms a composite foreign key to
                // DocumentFolders(Id, InventorySourceId), so a document can only sit in a folder
                // of its own source. When DocumentFolderId is null, PostgreSQL's default MATCH
                // SIMPLE skips the check entirely.
                b.Property<long?>("DocumentFolderId")
                    .HasColumnType("bigint");

                // Both type columns are optional foreign keys with NoAction. A type or subtype
                // that documents still point to cannot be deleted.
                b.Property<long?>("DocumentSubTypeId")
                    .HasColumnType("bigint");

                b.Property<long?>("DocumentTypeId")
                    .HasColumnType("bigint");

                b.Property<string>("DocumentVersion")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                // Capped at 4000 characters; longer text is rejected by the varchar type rather
                // than truncated.
                b.Property<string>("ErrorMessage")
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                // Required. FileName and Extension together form the per-folder unique key of
                // top-level documents, under inventory_ci.
                b.Property<string>("Extension")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)")
                    .UseCollation("inventory_ci");

                // Optional uuid, unique when present. PostgreSQL treats NULLs as distinct in a
                // unique index, so any number of documents may lack it.
                b.Property<System.Guid?>("ExternalId")
                    .HasColumnType("uuid");

                // Required; compared case-insensitively in the folder/file-name unique index.
                b.Property<string>("FileName")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                // Non-null byte size. It is the third key column of IX_Documents_ClaimSize.
                b.Property<long>("FileSize")
                    .HasColumnType("bigint");

                // Optional binary hash. Only rows where it is set enter the partial index below.
                b.Property<byte[]>("Hash")
                    .HasColumnType("bytea");

                // Required. It is the second column of both composite foreign keys (folder and
                // parent document), which ties a document, its folder and its parent to one
                // source.
                b.Property<long>("InventorySourceId")
                    .HasColumnType("bigint");

                // Nullable bool, so it has three states: null, true and false.
                b.Property<bool?>("IsDuplicate")
                    .HasColumnType("boolean");

                // Optional self-references to another document. Both are indexed, so deleting a
                // document can check quickly whether others still point to it; NoAction blocks
                // that delete while they do.
                b.Property<long?>("IsExactDuplicateOfId")
                    .HasColumnType("bigint");

                b.Property<long?>("IsTextDuplicateOfId")
                    .HasColumnType("bigint");

                // Optional hash, indexed only where present, like Hash.
                b.Property<byte[]>("NormalizedTextHash")
                    .HasColumnType("bytea");

                // Null for a top-level document. When set, it must differ from Id and pair with
                // InventorySourceId to match an existing document of the same source.
                b.Property<long?>("ParentDocumentId")
                    .HasColumnType("bigint");

                // ProcessStepId and State lead the claim-related indexes further down; State is
                // stored as a plain integer.
                b.Property<long?>("ProcessStepId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime?>("ProcessedAt")
                    .HasColumnType("timestamp without time zone");

                // Text up to 2048 characters. Uniqueness is enforced on SourceItemIdHash, not on
                // this text.
                b.Property<string>("SourceItemId")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)")
                    .UseCollation("inventory_ci");

                // Key column of both source-item unique indexes. For child rows it is mandatory,
                // through CK_Documents_ChildHasSourceItemId.
                b.Property<byte[]>("SourceItemIdHash")
                    .HasColumnType("bytea");

                b.Property<int>("State")
                    .HasColumnType("integer");

                b.Property<string>("Title")
                    .HasMaxLength(512)
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                // Single surrogate key. The composite foreign keys from children and folders
                // reference (Id, InventorySourceId) instead.
                b.HasKey("Id");

                // Single-column indexes on foreign-key and lookup columns. PostgreSQL does not
                // index the referencing side of a foreign key by itself, so without these, deletes
                // on the principal side and joins from it would scan Documents.
                b.HasIndex("CollectionId");

                b.HasIndex("DMDocumentId");

                b.HasIndex("DMDossierId");

                b.HasIndex("DocumentFolderId");

                b.HasIndex("DocumentSubTypeId");

                // Unique only among non-null ExternalId values.
                b.HasIndex("ExternalId")
                    .IsUnique();

                // Partial index, so rows without a hash add nothing to it. The IncludeProperties
                // call below reuses this same index, because HasIndex with an identical column
                // list returns the existing builder. It stores FileName, FileSize and CreatedAt in
                // the index leaves, so a lookup by Hash can return them without reading the table.
                b.HasIndex("Hash")
                    .HasFilter("\"Hash\" IS NOT NULL");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("Hash"), new[] { "FileName", "FileSize", "CreatedAt" });

                b.HasIndex("InventorySourceId");

                b.HasIndex("IsExactDuplicateOfId");

                b.HasIndex("IsTextDuplicateOfId");

                // Same pattern as the Hash index: partial on non-null values, with the following
                // call adding FileName, FileSize and CreatedAt as included columns.
                b.HasIndex("NormalizedTextHash")
                    .HasFilter("\"NormalizedTextHash\" IS NOT NULL");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("NormalizedTextHash"), new[] { "FileName", "FileSize", "CreatedAt" });

                b.HasIndex("ParentDocumentId");

                b.HasIndex("ProcessStepId");

                // Matches the column pair of the composite foreign key to DocumentFolders, so
                // checks and joins on that pair are indexed.
                b.HasIndex("DocumentFolderId", "InventorySourceId");

                // Unique source-item identity for top-level rows only. For example, two top-level
                // rows with InventorySourceId 7 and the same SourceItemIdHash conflict, but a
                // child row with that pair is outside the filter and allowed. Rows with a null
                // hash are excluded as well.
                b.HasIndex("InventorySourceId", "SourceItemIdHash")
                    .IsUnique()
                    .HasDatabaseName("UX_Documents_InventorySourceId_SourceItemIdHash")
                    .HasFilter("\"ParentDocumentId\" IS NULL AND \"SourceItemIdHash\" IS NOT NULL");

                // Matches the composite foreign key to the parent document, (ParentDocumentId,
                // InventorySourceId).
                b.HasIndex("ParentDocumentId", "InventorySourceId");

                // Within one parent, each child's SourceItemIdHash is unique: parent 42 can hold
                // one child per hash, and parent 43 may reuse that hash. NULLs do not conflict in
                // a PostgreSQL unique index, so this relies on the check constraint that forces
                // every child to carry a hash.
                b.HasIndex("ParentDocumentId", "SourceItemIdHash")
                    .IsUnique()
                    .HasDatabaseName("UX_Documents_ParentDocumentId_SourceItemIdHash")
                    .HasFilter("\"ParentDocumentId\" IS NOT NULL");

                // One file name and extension per folder among top-level rows. Because both
                // columns use inventory_ci, 'Report'+'PDF' and 'report'+'pdf' in folder 5 collide.
                // Child rows and rows without a folder fall outside the filter and never conflict
                // here.
                b.HasIndex("DocumentFolderId", "FileName", "Extension")
                    .IsUnique()
                    .HasDatabaseName("UX_Documents_DocumentFolderId_FileName_Extension")
                    .HasFilter("\"ParentDocumentId\" IS NULL AND \"DocumentFolderId\" IS NOT NULL");

                // Serves equality on DocumentTypeId and State followed by a CreatedAt range or
                // ordering. The next call adds FileName as an included column to this same index,
                // so such a listing can be read from the index alone.
                b.HasIndex("DocumentTypeId", "State", "CreatedAt");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("DocumentTypeId", "State", "CreatedAt"), new[] { "FileName" });

                // Non-unique and unfiltered, so unlike the two unique indexes above it covers
                // top-level and child rows alike. It supports lookups by source and item hash with
                // or without a parent.
                b.HasIndex("InventorySourceId", "SourceItemIdHash", "ParentDocumentId")
                    .HasDatabaseName("IX_Documents_ImportSource");

                // Equality on ProcessStepId and State, then CreatedAt order. The next call
                // includes DocumentTypeId, FileName and ProcessedAt in the same index.
                b.HasIndex("ProcessStepId", "State", "CreatedAt");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("ProcessStepId", "State", "CreatedAt"), new[] { "DocumentTypeId", "FileName", "ProcessedAt" });

                // Lets a query with equality on ProcessStepId and State read matching rows in Id
                // order straight from the index, for example step 3 and state 1 ordered by Id with
                // a LIMIT.
                b.HasIndex("ProcessStepId", "State", "Id")
                    .HasDatabaseName("IX_Documents_ClaimId");

                // The same step/state/Id walk, narrowed to one DocumentFolderId first.
                b.HasIndex("DocumentFolderId", "ProcessStepId", "State", "Id")
                    .HasDatabaseName("IX_Documents_SelectionListFolderQueue");

                // Within a step and state, rows come in FileSize order, with Id breaking ties
                // between equal sizes.
                b.HasIndex("ProcessStepId", "State", "FileSize", "Id")
                    .HasDatabaseName("IX_Documents_ClaimSize");

                b.ToTable("Documents", t =>
                {
                    // A child row must carry SourceItemIdHash, while top-level rows may leave it
                    // null. For example, ParentDocumentId 42 with a null SourceItemIdHash is
                    // rejected.
                    t.HasCheckConstraint("CK_Documents_ChildHasSourceItemId", "\"ParentDocumentId\" IS NULL OR \"SourceItemIdHash\" IS NOT NULL");

                    // Rejects a row that names its own Id as parent, for example Id 10 with
                    // ParentDocumentId 10. The check sees only the one row being written.
                    t.HasCheckConstraint("CK_Documents_ParentNotSelf", "\"ParentDocumentId\" IS NULL OR \"ParentDocumentId\" <> \"Id\"");
                });
            });

            // Stored in table Collections. Documents reference it optionally and lose the link,
            // not the row, when a collection is deleted.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCollection", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                // Required: an empty string is allowed, but null is not.
                b.Property<string>("Description")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Language")
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)")
                    .UseCollation("inventory_ci");

                // Unbounded text with no collation set, so it uses the database default collation
                // rather than inventory_ci.
                b.Property<string>("Metadata")
                    .HasColumnType("text");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                // Required and unique under inventory_ci, so SourceId values differing only in
                // case collide.
                b.Property<string>("SourceId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Tags")
                    .HasColumnType("text");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                b.HasKey("Id");

                b.HasIndex("Name");

                b.HasIndex("SourceId")
                    .IsUnique();

                // A null schema places the table in the connection's default schema.
                b.ToTable("Collections", (string)null);
            });

            // Link table between documents and custom tags. The composite key allows each tag at
            // most once per document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCustomTag", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<long>("CustomTagId")
                    .HasColumnType("bigint");

                // Set by the database at insert time from clock_timestamp() in UTC.
                b.Property<System.DateTime>("AssignedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("AssignedBy")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                // The key leads with DocumentId, so lookups by document use it. Lookups by tag
                // alone need the separate CustomTagId index below.
                b.HasKey("DocumentId", "CustomTagId");

                b.HasIndex("CustomTagId");

                b.ToTable("DocumentCustomTags");
            });

            // One row per export attempt. Nothing here makes (DocumentId, ExternalSystem) unique,
            // so repeated exports of a document to one system each add a row.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExport", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<string>("ErrorMessage")
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                b.Property<string>("ExportLocation")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)")
                    .UseCollation("inventory_ci");

                // Default UTC insert time, read back by EF after the insert.
                b.Property<System.DateTime>("ExportedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("ExternalDocumentId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("ExternalSystem")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<bool>("IsSuccessful")
                    .HasColumnType("boolean");

                b.HasKey("Id");

                // Finds a document's exports to one external system.
                b.HasIndex("DocumentId", "ExternalSystem");

                // Looks up by external system and that system's document id. The next call
                // includes DocumentId, IsSuccessful and ExportedAt, so the reverse lookup needs no
                // table read.
                b.HasIndex("ExternalSystem", "ExternalDocumentId");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("ExternalSystem", "ExternalDocumentId"), new[] { "DocumentId", "IsSuccessful", "ExportedAt" });

                b.ToTable("DocumentExports");
            });

            // Field/value pairs per document. The key is a surrogate Id, so a document may hold
            // the same FieldName more than once.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtraction", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                // Nullable double; null and 0 are distinct values.
                b.Property<double?>("Confidence")
                    .HasColumnType("double precision");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime>("ExtractedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("FieldName")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("FieldType")
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .UseCollation("inventory_ci");

                b.Property<string>("FieldValue")
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                b.HasKey("Id");

                // Searches by field name across documents. The next call includes DocumentId,
                // Confidence and ExtractedAt in this same index.
                b.HasIndex("FieldName");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("FieldName"), new[] { "DocumentId", "Confidence", "ExtractedAt" });

                // Finds the values of one field for one document.
                b.HasIndex("DocumentId", "FieldName");

                b.ToTable("DocumentExtractions");
            });

            // One row per document, because DocumentId is both the key and the foreign key to
            // Documents. It is declared as one-to-many without an inverse navigation, but the
            // shared key still limits each document to at most one row.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtractionCommon", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<string>("CaseNumber")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                // Nullable and indexed below, so range queries on DocumentDate can use the index.
                b.Property<System.DateTime?>("DocumentDate")
                    .HasColumnType("timestamp without time zone");

                b.Property<string>("DocumentNumber")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime>("ExtractedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Recipient")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Sender")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Subject")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                // Shares its key with Documents, so inserting a second row for the same document
                // fails.
                b.HasKey("DocumentId");

                b.HasIndex("CaseNumber");

                b.HasIndex("DocumentDate");

                b.HasIndex("DocumentNumber");

                b.ToTable("DocumentExtractionsCommon");
            });

            // Folder tree per inventory source. The parent link uses the composite (Id,
            // InventorySourceId), so a folder and its parent always belong to the same source.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolder", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                // Optional content hash, recorded with ContentHashCalculatedAt and indexed only
                // where present.
                b.Property<byte[]>("ContentHash")
                    .HasColumnType("bytea");

                b.Property<System.DateTime?>("ContentHashCalculatedAt")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("DateCreated")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("DateModified")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("ErrorMessage")
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                // C collation compares bytes exactly, so labels differing only in case are
                // different values here, unlike inventory_ci columns.
                b.Property<string>("InventoryAccessLabel")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("C");

                b.Property<long>("InventorySourceId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime?>("LastCheckedAt")
                    .HasColumnType("timestamp without time zone");

                b.Property<long?>("ParentDocumentFolderId")
                    .HasColumnType("bigint");

                // Required, and unique per source through
                // UX_DocumentFolders_InventorySourceId_PathHash. Every folder therefore takes part
                // in that uniqueness.
                b.Property<byte[]>("PathHash")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<System.DateTime?>("ProcessedAt")
                    .HasColumnType("timestamp without time zone");

                // Required, unbounded and case-insensitive. It is the input to the computed
                // SelectionListSearchName.
                b.Property<string>("RelativePath")
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                // Stored computed column holding the lower-cased last path segment. The steps are:
                // backslashes (chr(92)) become '/', trailing '/' are trimmed, everything up to the
                // last '/' is removed, and the result is lowered. For example,
                // 'Archive\Legal\Contracts\' becomes 'contracts', a path without any separator is
                // kept whole, and a path of only slashes becomes ''. The path is cast to C for
                // these steps because PostgreSQL does not run regular expressions under a
                // nondeterministic collation. EF never writes the column and re-reads it after
                // inserts and updates.
                b.Property<string>("SelectionListSearchName")
                    .ValueGeneratedOnAddOrUpdate()
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("C")
                    .HasComputedColumnSql("lower(regexp_replace(rtrim(replace(\"RelativePath\" COLLATE \"C\", chr(92), '/'), '/'), '^.*/', '') COLLATE \"inventory_ci\")", true);

                b.Property<string>("SourceItemId")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)")
                    .UseCollation("inventory_ci");

                b.Property<byte[]>("SourceItemIdHash")
                    .HasColumnType("bytea");

                b.Property<int>("Status")
                    .HasColumnType("integer");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                b.HasKey("Id");

                // Partial index on ContentHash, skipping folders whose hash is not yet set.
                b.HasIndex("ContentHash")
                    .HasFilter("\"ContentHash\" IS NOT NULL");

                // GIN index using pg_trgm's gin_trgm_ops, which splits each value into
                // three-character groups. This lets LIKE patterns with a leading wildcard and
                // similarity searches on the folder's last segment use an index. The two calls
                // that follow set the method and operator class on this same index.
                b.HasIndex("SelectionListSearchName")
                    .HasDatabaseName("IX_Folders_SelectionListNameTrigram");

                NpgsqlIndexBuilderExtensions.HasMethod(b.HasIndex("SelectionListSearchName"), "gin");

                NpgsqlIndexBuilderExtensions.HasOperators(b.HasIndex("SelectionListSearchName"), new[] { "gin_trgm_ops" });

                // Equality on InventoryAccessLabel, then Id order within one label.
                b.HasIndex("InventoryAccessLabel", "Id");

                // Equality on source, then Id order within one source.
                b.HasIndex("InventorySourceId", "Id")
                    .HasDatabaseName("IX_DocumentFolders_Source_Id");

                // No two folders of one source may share a PathHash. Since PathHash is required,
                // this covers every folder row.
                b.HasIndex("InventorySourceId", "PathHash")
                    .IsUnique()
                    .HasDatabaseName("UX_DocumentFolders_InventorySourceId_PathHash");

                // At most one folder per source for each SourceItemIdHash; folders with a null
                // hash are outside the filter and never conflict.
                b.HasIndex("InventorySourceId", "SourceItemIdHash")
                    .IsUnique()
                    .HasDatabaseName("UX_DocumentFolders_InventorySourceId_SourceItemIdHash")
                    .HasFilter("\"SourceItemIdHash\" IS NOT NULL");

                // Matches the composite parent foreign key, so child lookups and parent-delete
                // checks are indexed.
                b.HasIndex("ParentDocumentFolderId", "InventorySourceId");

                // B-tree on C-collated columns: equality on the label, then a search-name range or
                // prefix (LIKE 'abc%' can use a C-collated B-tree), with Id as the final order.
                b.HasIndex("InventoryAccessLabel", "SelectionListSearchName", "Id")
                    .HasDatabaseName("IX_Folders_SelectionListLabelName");

                // Within one source and Status, rows come in LastCheckedAt order. In ascending
                // PostgreSQL B-tree order, rows never checked (null) sort last.
                b.HasIndex("InventorySourceId", "Status", "LastCheckedAt");

                b.ToTable("DocumentFolders", t =>
                {
                    // Rejects a folder that names itself as parent, for example Id 5 with
                    // ParentDocumentFolderId 5.
                    t.HasCheckConstraint("CK_DocumentFolders_ParentNotSelf", "\"ParentDocumentFolderId\" IS NULL OR \"ParentDocumentFolderId\" <> \"Id\"");
                });
            });

            // Link table between folders and custom tags. The composite key allows each tag once
            // per folder, and the CustomTagId index below serves lookups by tag.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolderCustomTag", b =>
            {
                b.Property<long>("DocumentFolderId")
                    .HasColumnType("bigint");

                b.Property<long>("CustomTagId")
                    .HasColumnType("bigint");

                // Database-assigned UTC time of the assignment.
                b.Property<System.DateTime>("AssignedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("AssignedBy")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.HasKey("DocumentFolderId", "CustomTagId");

                b.HasIndex("CustomTagId");

                b.ToTable("DocumentFolderCustomTags");
            });

            // DocumentId is both the key and a cascading foreign key to Documents. A document
            // therefore has at most one lease row, and the lease disappears with the document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                // No default: the writer has to supply ExpiresAt on every insert.
                b.Property<System.DateTime>("ExpiresAt")
                    .HasColumnType("timestamp without time zone");

                // Required, with no collation set, so comparisons use the database default
                // collation rather than inventory_ci.
                b.Property<string>("Owner")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)");

                b.Property<long>("SourceProcessStepId")
                    .HasColumnType("bigint");

                b.Property<int>("SourceState")
                    .HasColumnType("integer");

                b.Property<long>("TargetProcessStepId")
                    .HasColumnType("bigint");

                // uuid with no database default, so the writer supplies it.
                b.Property<System.Guid>("Token")
                    .HasColumnType("uuid");

                b.HasKey("DocumentId");

                // Finds all leases of one Owner.
                b.HasIndex("Owner")
                    .HasDatabaseName("IX_DocumentProcessingLeases_Owner");

                // Lets a query find leases expiring before a given time in expiry order, with
                // DocumentId breaking ties.
                b.HasIndex("ExpiresAt", "DocumentId");

                b.ToTable("DocumentProcessingLeases", (string)null);
            });

            // One row per document, keyed and cascaded by DocumentId, and reached from Document
            // through its Properties navigation.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProperties", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<string>("Author")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("ContentType")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime?>("DateCreated")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("DateLastAccessed")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("DateModified")
                    .HasColumnType("timestamp without time zone");

                b.Property<string>("Language")
                    .HasMaxLength(16)
                    .HasColumnType("character varying(16)")
                    .UseCollation("inventory_ci");

                b.Property<string>("MarkdownFileName")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)")
                    .UseCollation("inventory_ci");

                b.Property<string>("MetaAuthor")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime?>("MetaDateCreated")
                    .HasColumnType("timestamp without time zone");

                b.Property<System.DateTime?>("MetaDateLastSaved")
                    .HasColumnType("timestamp without time zone");

                b.Property<string>("MetaLastSavedBy")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<string>("MetaTitle")
                    .HasMaxLength(512)
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                // Unbounded text using the database default collation; no length or format is
                // enforced here.
                b.Property<string>("Metadata")
                    .HasColumnType("text");

                b.Property<string>("OrfFileName")
                    .HasMaxLength(1024)
                    .HasColumnType("character varying(1024)")
                    .UseCollation("inventory_ci");

                // Nullable integer. Null and 0 are distinct values.
                b.Property<int?>("PageCount")
                    .HasColumnType("integer");

                b.Property<string>("SourceUrl")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Tags")
                    .HasColumnType("text");

                b.HasKey("DocumentId");

                b.ToTable("DocumentProperties");
            });

            // Append-style log of state and step changes per document, deleted together with its
            // document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentStatusHistory", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                // Change time set by the database in UTC at insert.
                b.Property<System.DateTime>("ChangedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("ChangedBy")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                // The From columns are nullable, so a row can record a change without a previous
                // step or state.
                b.Property<long?>("FromProcessStepId")
                    .HasColumnType("bigint");

                b.Property<int?>("FromState")
                    .HasColumnType("integer");

                b.Property<string>("Note")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)")
                    .UseCollation("inventory_ci");

                b.Property<int?>("StatsProcessId")
                    .HasColumnType("integer");

                b.Property<long?>("ToProcessStepId")
                    .HasColumnType("bigint");

                // Required integer, unlike FromState.
                b.Property<int>("ToState")
                    .HasColumnType("integer");

                b.HasKey("Id");

                b.HasIndex("StatsProcessId");

                // Lists one document's history in time order.
                b.HasIndex("DocumentId", "ChangedAt");

                // Finds step-to-step transitions within a time range.
                b.HasIndex("FromProcessStepId", "ToProcessStepId", "ChangedAt");

                // Finds state-to-state transitions within a time range. The next call adds
                // DocumentId, ChangedBy and both step ids as included columns on this same index.
                b.HasIndex("FromState", "ToState", "ChangedAt");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("FromState", "ToState", "ChangedAt"), new[] { "DocumentId", "ChangedBy", "FromProcessStepId", "ToProcessStepId" });

                b.ToTable("DocumentStatusHistories");
            });

            // Belongs to one DocumentType and is deleted with it (cascade in the relationship
            // section).
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentSubType", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Description")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<long>("DocumentTypeId")
                    .HasColumnType("bigint");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.HasKey("Id");

                // Name is unique within one type, case-insensitively. The same name may appear
                // under different types.
                b.HasIndex("DocumentTypeId", "Name")
                    .IsUnique();

                b.ToTable("DocumentSubTypes");
            });

            // Deleting a type cascades to its subtypes, but documents pointing at either block the
            // delete (NoAction).
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentType", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Description")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.HasKey("Id");

                // Unique under inventory_ci.
                b.HasIndex("Name")
                    .IsUnique();

                b.ToTable("DocumentTypes");
            });

            // Dossiers group documents through DossierDocuments and own their custom fields and
            // folders, all of which cascade on delete.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Dossier", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                // Optional; unique only among non-null values and compared case-insensitively.
                b.Property<string>("ExternalId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<string>("FolderOtherId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<string>("FolderRootId")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                b.HasKey("Id");

                b.HasIndex("ExternalId")
                    .IsUnique();

                b.HasIndex("Name");

                b.ToTable("Dossiers");
            });

            // Name/value pairs attached to a dossier.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierCustomField", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<long>("DossierId")
                    .HasColumnType("bigint");

                b.Property<string>("FieldName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.Property<string>("FieldValue")
                    .HasMaxLength(2048)
                    .HasColumnType("character varying(2048)")
                    .UseCollation("inventory_ci");

                b.HasKey("Id");

                // Not unique, so one dossier may repeat a FieldName.
                b.HasIndex("DossierId", "FieldName");

                b.ToTable("DossierCustomFields");
            });

            // Many-to-many link between dossiers and documents. Deleting either side removes the
            // link row.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierDocument", b =>
            {
                b.Property<long>("DossierId")
                    .HasColumnType("bigint");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime>("AddedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                // The composite key lists each document once per dossier. The DocumentId index
                // below serves lookups starting from the document.
                b.HasKey("DossierId", "DocumentId");

                b.HasIndex("DocumentId");

                b.ToTable("DossierDocuments");
            });

            // Folder tree within a dossier, with an optional self-reference to a parent folder.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierFolder", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<long>("DossierId")
                    .HasColumnType("bigint");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<string>("NodeId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                b.Property<long?>("ParentFolderId")
                    .HasColumnType("bigint");

                b.HasKey("Id");

                b.HasIndex("ParentFolderId");

                // NodeId is unique per dossier, case-insensitively.
                b.HasIndex("DossierId", "NodeId")
                    .IsUnique();

                b.ToTable("DossierFolders");
            });

            // Lives in schema dup. Keyed by DocumentId, so a document has at most one row.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.ExactMatchDocument", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<long>("DossierId")
                    .HasColumnType("bigint");

                // Both hashes are required, and each is unique within a dossier (see the two
                // unique indexes).
                b.Property<byte[]>("NormalizedTextHash")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.Property<int>("NormalizedTextLength")
                    .HasColumnType("integer");

                b.Property<int>("OriginalTextLength")
                    .HasColumnType("integer");

                b.Property<byte[]>("RawTextHash")
                    .IsRequired()
                    .HasColumnType("bytea");

                b.HasKey("DocumentId");

                // The next call includes OriginalTextLength, NormalizedTextLength and CreatedAt in
                // this same index, so listing a dossier's rows needs no table read.
                b.HasIndex("DossierId");

                NpgsqlIndexBuilderExtensions.IncludeProperties(b.HasIndex("DossierId"), new[] { "OriginalTextLength", "NormalizedTextLength", "CreatedAt" });

                // Rejects a second row in the same dossier with an equal normalized-text hash; a
                // different dossier may repeat it.
                b.HasIndex("DossierId", "NormalizedTextHash")
                    .IsUnique()
                    .HasDatabaseName("IX_ExactMatches_DossierNormalizedHash_Unique");

                // Same rule for the raw-text hash. A row must pass both unique indexes to be
                // inserted.
                b.HasIndex("DossierId", "RawTextHash")
                    .IsUnique()
                    .HasDatabaseName("IX_ExactMatches_DossierRawHash_Unique");

                // Second argument is the schema, so the table is dup.ExactMatchDocuments.
                b.ToTable("ExactMatchDocuments", "dup");
            });

            // Stored named queries, in table InventoryQueries.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.InventoryQueryDefinition", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Description")
                    .IsRequired()
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("inventory_ci");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                // Required, unbounded, case-insensitive text; nothing here checks its contents.
                b.Property<string>("QueryText")
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                b.HasKey("Id");

                b.HasIndex("IsActive");

                // Query names are unique, case-insensitively.
                b.HasIndex("Name")
                    .IsUnique();

                b.ToTable("InventoryQueries", (string)null);
            });

            // Origin of documents and folders. Deleting a source cascades to its folders, but any
            // document still referencing it blocks the delete, because that link is NoAction.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.InventorySource", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Description")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<string>("Location")
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                b.Property<string>("Name")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("inventory_ci");

                // Unbounded text. Uniqueness is enforced on SourceIdentifierHash together with
                // SourceType, not on this text.
                b.Property<string>("SourceIdentifier")
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("inventory_ci");

                b.Property<byte[]>("SourceIdentifierHash")
                    .IsRequired()
                    .HasColumnType("bytea");

                // Required, with no collation set, so it compares under the database default
                // rather than case-insensitively.
                b.Property<string>("SourceType")
                    .IsRequired()
                    .HasMaxLength(32)
                    .HasColumnType("character varying(32)");

                b.Property<System.DateTime?>("UpdatedAt")
                    .HasColumnType("timestamp without time zone");

                b.HasKey("Id");

                b.HasIndex("IsActive");

                b.HasIndex("Name");

                // One source per type and identifier hash. The same hash under a different
                // SourceType is allowed.
                b.HasIndex("SourceType", "SourceIdentifierHash")
                    .IsUnique()
                    .HasDatabaseName("UX_InventorySources_Type_IdentifierHash");

                b.ToTable("InventorySources");
            });

            // Steps referenced by Document.ProcessStepId. Documents on a step block its deletion
            // (NoAction).
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.ProcessStepDefinition", b =>
            {
                b.Property<long>("Id")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("bigint");

                NpgsqlPropertyBuilderExtensions.UseIdentityByDefaultColumn(b.Property<long>("Id"));

                b.Property<System.DateTime>("CreatedAt")
                    .ValueGeneratedOnAdd()
                    .HasColumnType("timestamp without time zone")
                    .HasDefaultValueSql("timezone('UTC',clock_timestamp())");

                b.Property<string>("Description")
                    .HasMaxLength(512)
                    .HasColumnType("character varying(512)")
                    .UseCollation("inventory_ci");

                b.Property<bool>("IsActive")
                    .HasColumnType("boolean");

                b.Property<int>("SortOrder")
                    .HasColumnType("integer");

                b.Property<string>("StepName")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("inventory_ci");

                b.HasKey("Id");

                // Step names are unique, case-insensitively.
                b.HasIndex("StepName")
                    .IsUnique();

                // Lists steps filtered by IsActive in SortOrder.
                b.HasIndex("IsActive", "SortOrder");

                b.ToTable("ProcessStepDefinitions");
            });

            // A uuid key with no ValueGeneratedOnAdd, so the writer supplies Id. Validation inputs
            // reference these rows with Restrict, so a referenced snapshot cannot be deleted.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListConfigurationSnapshot", b =>
            {
                b.Property<System.Guid>("Id")
                    .HasColumnType("uuid");

                b.Property<string>("CatalogId")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                // jsonb, so PostgreSQL checks the text is valid JSON and stores it parsed; key
                // order and whitespace are not kept.
                b.Property<string>("CatalogJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                // Sized for a SHA-256 digest in hex (64 characters), compared byte-wise under C.
                b.Property<string>("CatalogSha256")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .UseCollation("C");

                b.Property<string>("CatalogVersion")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.Property<System.Guid>("ConfigId")
                    .HasColumnType("uuid");

                b.Property<string>("ConfigurationXml")
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("C");

                b.Property<System.DateTime>("CreatedAt")
                    .HasColumnType("timestamp without time zone");

                // Has a database default. When the entity's value is null at insert, EF leaves the
                // column out, so the default is stored and read back.
                b.Property<string>("ProcessStepName")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .HasDefaultValue("SelectionListValidation")
                    .UseCollation("inventory_ci");

                b.Property<System.Guid>("ProfileId")
                    .HasColumnType("uuid");

                b.Property<string>("ProfileVersion")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .UseCollation("C");

                b.HasKey("Id");

                // Only one snapshot per ConfigId, ProfileId and ProfileVersion. Since
                // ProfileVersion uses C, versions differing only in case count as different.
                b.HasIndex("ConfigId", "ProfileId", "ProfileVersion")
                    .IsUnique();

                b.ToTable("SelectionListConfigurationSnapshots", (string)null);
            });

            // Stored artifacts per validation input revision. They point to the input through
            // (DocumentId, Revision), and Restrict keeps an input with artifacts from being
            // deleted.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationArtifact", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<long>("Revision")
                    .HasColumnType("bigint");

                b.Property<int>("Kind")
                    .HasColumnType("integer");

                b.Property<int>("PageNumber")
                    .HasColumnType("integer");

                b.Property<long>("ByteLength")
                    .HasColumnType("bigint");

                b.Property<string>("ContentType")
                    .IsRequired()
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("C");

                b.Property<string>("Sha256")
                    .IsRequired()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .UseCollation("C");

                b.Property<string>("StoragePath")
                    .IsRequired()
                    .HasColumnType("text")
                    .UseCollation("C");

                // Four-part key: one artifact per document, revision, kind and page.
                b.HasKey("DocumentId", "Revision", "Kind", "PageNumber");

                b.ToTable("SelectionListValidationArtifacts", (string)null, t =>
                    {
                        // ByteLength may be zero but never negative.
                        t.HasCheckConstraint("CK_SelectionListArtifact_Length", "\"ByteLength\" >= 0");

                        // PageNumber depends on Kind: Kind 0 requires page 0, Kind 1 requires a
                        // page above 0, and Kinds 2 to 5 accept page 0 or higher. Any other Kind
                        // fails the check. For example, (Kind 1, page 0) and (Kind 6, page 3) are
                        // rejected, while (Kind 3, page 0) is accepted.
                        t.HasCheckConstraint("CK_SelectionListArtifact_Page", "(\"Kind\" = 0 AND \"PageNumber\" = 0) OR (\"Kind\" = 1 AND \"PageNumber\" > 0) OR (\"Kind\" IN (2, 3, 4, 5) AND \"PageNumber\" >= 0)");
                    });
            });

            // One row per document revision, keyed by (DocumentId, Revision). Restrict links to
            // the document and configuration snapshot keep both from being deleted while inputs
            // reference them.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<long>("Revision")
                    .HasColumnType("bigint");

                b.Property<string>("CandidatesJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<System.Guid>("ConfigurationSnapshotId")
                    .HasColumnType("uuid");

                b.Property<System.DateTime>("CreatedAt")
                    .HasColumnType("timestamp without time zone");

                // Database default applies when the value is null at insert, as with
                // ProcessStepName on the configuration snapshot.
                b.Property<string>("PublicationFingerprint")
                    .IsRequired()
                    .ValueGeneratedOnAdd()
                    .HasMaxLength(64)
                    .HasColumnType("character varying(64)")
                    .HasDefaultValue("legacy")
                    .UseCollation("C");

                // Optional jsonb; null and a JSON null are distinct.
                b.Property<string>("PublicationManifestJson")
                    .HasColumnType("jsonb");

                b.Property<string>("SourceRevision")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.HasKey("DocumentId", "Revision");

                b.HasIndex("ConfigurationSnapshotId");

                // Finds inputs by document, source revision, configuration and fingerprint
                // together.
                b.HasIndex("DocumentId", "SourceRevision", "ConfigurationSnapshotId", "PublicationFingerprint")
                    .HasDatabaseName("IX_SelectionListInputs_Publication");

                b.ToTable("SelectionListValidationInputs", (string)null, t =>
                    {
                        // Revision numbering starts at 1; 0 or negative values are rejected.
                        t.HasCheckConstraint("CK_SelectionListInput_Revision", "\"Revision\" > 0");
                    });
            });

            // Confirmed outcome of a validation input, with a caller-supplied uuid key
            // ConfirmationId.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationResult", b =>
            {
                b.Property<System.Guid>("ConfirmationId")
                    .HasColumnType("uuid");

                b.Property<string>("ClassKey")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.Property<System.DateTime>("ConfirmedAt")
                    .HasColumnType("timestamp without time zone");

                b.Property<string>("ConfirmedBy")
                    .IsRequired()
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.Property<long>("DocumentId")
                    .HasColumnType("bigint");

                b.Property<string>("MdtoJson")
                    .IsRequired()
                    .HasColumnType("jsonb");

                b.Property<string>("OtherOutcomeCode")
                    .HasMaxLength(128)
                    .HasColumnType("character varying(128)")
                    .UseCollation("C");

                b.Property<string>("OutcomeExplanation")
                    .HasMaxLength(4000)
                    .HasColumnType("character varying(4000)")
                    .UseCollation("C");

                b.Property<long>("Revision")
                    .HasColumnType("bigint");

                b.Property<string>("SubclassKey")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.Property<string>("ValuationRuleId")
                    .HasMaxLength(256)
                    .HasColumnType("character varying(256)")
                    .UseCollation("C");

                b.HasKey("ConfirmationId");

                // At most one result per (DocumentId, Revision), so confirming the same input
                // revision twice fails.
                b.HasIndex("DocumentId", "Revision")
                    .IsUnique();

                b.ToTable("SelectionListValidationResults", (string)null, t =>
                    {
                        // Exactly one of two outcome shapes is allowed. The first sets ClassKey
                        // and ValuationRuleId with OtherOutcomeCode null, and SubclassKey
                        // optional. The second sets OtherOutcomeCode with ClassKey, SubclassKey
                        // and ValuationRuleId all null. For example, ClassKey set without
                        // ValuationRuleId fails, and a row with all four null fails.
                        t.HasCheckConstraint("CK_SelectionListResult_Outcome", "(\"ClassKey\" IS NOT NULL AND \"ValuationRuleId\" IS NOT NULL AND \"OtherOutcomeCode\" IS NULL) OR (\"OtherOutcomeCode\" IS NOT NULL AND \"ClassKey\" IS NULL AND \"SubclassKey\" IS NULL AND \"ValuationRuleId\" IS NULL)");
                    });
            });

            // Relationships are declared here, after every entity's columns and keys.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.Document", b =>
            {
                // Deleting a collection sets CollectionId to null on its documents instead of
                // deleting them.
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentCollection", "Collection")
                    .WithMany("Documents")
                    .HasForeignKey("CollectionId")
                    .OnDelete(DeleteBehavior.SetNull);

                // NoAction: the database checks at the end of the deleting statement, rather than
                // immediately as Restrict does, and rejects the delete if references remain.
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentSubType", "DocumentSubType")
                    .WithMany("Documents")
                    .HasForeignKey("DocumentSubTypeId")
                    .OnDelete(DeleteBehavior.NoAction);

                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentType", "DocumentType")
                    .WithMany("Documents")
                    .HasForeignKey("DocumentTypeId")
                    .OnDelete(DeleteBehavior.NoAction);

                // Required. A source that still has documents cannot be deleted.
                b.HasOne("Brateria.Enterprise.Repository.Entities.InventorySource", "InventorySource")
                    .WithMany("Documents")
                    .HasForeignKey("InventorySourceId")
                    .OnDelete(DeleteBehavior.NoAction)
                    .IsRequired();

                // Self-references with no inverse collection. A document named as the original of
                // another cannot be deleted while that reference exists.
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "IsExactDuplicateOf")
                    .WithMany()
                    .HasForeignKey("IsExactDuplicateOfId")
                    .OnDelete(DeleteBehavior.NoAction);

                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "IsTextDuplicateOf")
                    .WithMany()
                    .HasForeignKey("IsTextDuplicateOfId")
                    .OnDelete(DeleteBehavior.NoAction);

                b.HasOne("Brateria.Enterprise.Repository.Entities.ProcessStepDefinition", "ProcessStep")
                    .WithMany("Documents")
                    .HasForeignKey("ProcessStepId")
                    .OnDelete(DeleteBehavior.NoAction);

                // References DocumentFolders through (Id, InventorySourceId) instead of Id alone,
                // so the folder has to belong to the document's own source. Document 1 of source 7
                // cannot sit in a folder of source 8.
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "DocumentFolder")
                    .WithMany("Documents")
                    .HasForeignKey("DocumentFolderId", "InventorySourceId")
                    .HasPrincipalKey("Id", "InventorySourceId")
                    .OnDelete(DeleteBehavior.NoAction);

                // The parent is matched on (Id, InventorySourceId) as well, so parent and child
                // share a source. With NoAction, a parent that still has children cannot be
                // deleted.
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "ParentDocument")
                    .WithMany("ChildDocuments")
                    .HasForeignKey("ParentDocumentId", "InventorySourceId")
                    .HasPrincipalKey("Id", "InventorySourceId")
                    .OnDelete(DeleteBehavior.NoAction);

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

            // Tag link delete rules differ by side: the tag side blocks, the document side
            // cascades.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentCustomTag", b =>
            {
                // Restrict: a tag still linked to a document cannot be deleted.
                b.HasOne("Brateria.Enterprise.Repository.Entities.CustomTag", "CustomTag")
                    .WithMany("Documents")
                    .HasForeignKey("CustomTagId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                // Deleting a document removes its tag links.
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany("CustomTags")
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("CustomTag");

                b.Navigation("Document");
            });

            // Exports are removed together with their document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExport", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany("Exports")
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");
            });

            // Extractions are removed together with their document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtraction", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany("Extractions")
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");
            });

            // No inverse navigation on Document. The shared key still allows one row per document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentExtractionCommon", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany()
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");
            });

            // Deleting a source cascades to its folders. Documents in those folders still block it
            // through their NoAction folder and source links.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolder", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.InventorySource", "InventorySource")
                    .WithMany("DocumentFolders")
                    .HasForeignKey("InventorySourceId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // The parent link matches on (Id, InventorySourceId), which keeps a folder tree
                // within one source. NoAction blocks deleting a folder that has children.
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "ParentDocumentFolder")
                    .WithMany("ChildDocumentFolders")
                    .HasForeignKey("ParentDocumentFolderId", "InventorySourceId")
                    .HasPrincipalKey("Id", "InventorySourceId")
                    .OnDelete(DeleteBehavior.NoAction);

                b.Navigation("InventorySource");

                b.Navigation("ParentDocumentFolder");
            });

            // Folder tag links mirror the document ones: Restrict on the tag side, cascade on the
            // folder side.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentFolderCustomTag", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.CustomTag", "CustomTag")
                    .WithMany("DocumentFolders")
                    .HasForeignKey("CustomTagId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentFolder", "DocumentFolder")
                    .WithMany("CustomTags")
                    .HasForeignKey("DocumentFolderId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("CustomTag");

                b.Navigation("DocumentFolder");
            });

            // One-to-one with no navigation on either side. The foreign key sits on the lease, and
            // the lease is removed with its document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", null)
                    .WithOne()
                    .HasForeignKey("Brateria.Enterprise.Repository.Entities.DocumentProcessingLease", "DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();
            });

            // One-to-one: Document.Properties navigates here, and the row is deleted with its
            // document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentProperties", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithOne("Properties")
                    .HasForeignKey("Brateria.Enterprise.Repository.Entities.DocumentProperties", "DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");
            });

            // History rows are deleted together with their document.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentStatusHistory", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany("StatusHistory")
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");
            });

            // Deleting a DocumentType deletes its subtypes, unless documents still reference one
            // of them.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DocumentSubType", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.DocumentType", "DocumentType")
                    .WithMany("SubTypes")
                    .HasForeignKey("DocumentTypeId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("DocumentType");
            });

            // Custom fields are deleted with their dossier.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierCustomField", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier")
                    .WithMany("CustomFields")
                    .HasForeignKey("DossierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Dossier");
            });

            // The link row is removed when either its document or its dossier is deleted.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierDocument", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany("DossierDocuments")
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier")
                    .WithMany("DossierDocuments")
                    .HasForeignKey("DossierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                b.Navigation("Document");

                b.Navigation("Dossier");
            });

            // Dossier folders are deleted with their dossier.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.DossierFolder", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.Dossier", "Dossier")
                    .WithMany("Folders")
                    .HasForeignKey("DossierId")
                    .OnDelete(DeleteBehavior.Cascade)
                    .IsRequired();

                // Self-reference within a dossier's folder tree, with NoAction on delete and no
                // check against a folder naming itself.
                b.HasOne("Brateria.Enterprise.Repository.Entities.DossierFolder", "ParentFolder")
                    .WithMany("Children")
                    .HasForeignKey("ParentFolderId")
                    .OnDelete(DeleteBehavior.NoAction);

                b.Navigation("Dossier");

                b.Navigation("ParentFolder");
            });

            // Artifacts point to their input through the composite (DocumentId, Revision).
            // Restrict keeps the input from being deleted while artifacts exist.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationArtifact", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", "Input")
                    .WithMany("Artifacts")
                    .HasForeignKey("DocumentId", "Revision")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("Input");
            });

            // Both links use Restrict. A document with any validation input therefore cannot be
            // deleted, even though most of its other dependents cascade.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListConfigurationSnapshot", "ConfigurationSnapshot")
                    .WithMany()
                    .HasForeignKey("ConfigurationSnapshotId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.HasOne("Brateria.Enterprise.Repository.Entities.Document", "Document")
                    .WithMany()
                    .HasForeignKey("DocumentId")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("ConfigurationSnapshot");

                b.Navigation("Document");
            });

            // Results reference the input through (DocumentId, Revision) with no inverse
            // navigation. An input with a result cannot be deleted.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationResult", b =>
            {
                b.HasOne("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", "Input")
                    .WithMany()
                    .HasForeignKey("DocumentId", "Revision")
                    .OnDelete(DeleteBehavior.Restrict)
                    .IsRequired();

                b.Navigation("Input");
            });

            // Inverse collection navigations, listed per principal entity after all relationships
            // are in place.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.CustomTag", b =>
            {
                b.Navigation("DocumentFolders");

                b.Navigation("Documents");
            });

            // Collections and the Properties reference reachable from a document row.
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

            // A folder's children, tag links and documents.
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

            // The child folders of a dossier folder.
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

            // A validation input's artifacts.
            modelBuilder.Entity("Brateria.Enterprise.Repository.Entities.SelectionListValidationInput", b =>
            {
                b.Navigation("Artifacts");
            });
#pragma warning restore 612, 618
        }
    }
}
