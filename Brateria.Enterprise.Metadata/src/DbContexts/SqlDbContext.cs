/*
 * Maps the metadata entities to SQL Server with Entity Framework Core. Sites own document links,
 * links own document files, and files own custom properties, embedded files and images, which in
 * turn own metadata rows. OnModelCreating sets the keys, foreign keys and delete rules, plus a
 * keyless shape for claim results, and the design-time factory gives the EF tools a context to
 * build migrations from.
 */
namespace Brateria.Enterprise.Metadata.DbContexts;

using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Design;
using Entities;

/// <summary>
/// A narrower view of the context that exposes only the file-level sets, which SqlDbContext
/// implements with its own auto-properties.
/// </summary>
public interface ISqlDbContext
{
    public DbSet<DocumentFile> DocumentFiles { get; set; }
    public DbSet<FileCustomProperty> FileCustomProperties { get; set; }
    public DbSet<EmbeddedFile> EmbeddedFiles { get; set; }
    public DbSet<DocumentImage> DocumentImages { get; set; }
}

/// <summary>
/// A single DbContext that applies Site, DocumentLink, and DocumentFile configurations.
/// </summary>
public class SqlDbContext : DbContext, ISqlDbContext
{
    public SqlDbContext(DbContextOptions<SqlDbContext> options)
        : base(options)
    {
    }

    /// <summary>
    /// All DocumentFile rows.
    /// </summary>
    public DbSet<DocumentFile> DocumentFiles { get; set; }


    /// <summary>
    /// All DocumentLinks records.
    /// </summary>
    public DbSet<DocumentLink> DocumentLinks { get; set; }

    /// <summary>
    /// All Sites records.
    /// </summary>
    public DbSet<Site> Sites { get; set; }

    public DbSet<FileCustomProperty> FileCustomProperties { get; set; }

    public DbSet<EmbeddedFile> EmbeddedFiles { get; set; }

    public DbSet<DocumentImage> DocumentImages { get; set; }

    public DbSet<ClaimedDocument> ClaimedDocuments { get; set; }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // Site: Keys + Relationships
        modelBuilder.Entity<Site>()
            .HasKey(s => s.SiteId);

        // DocumentLink: Keys + Relationships
        modelBuilder.Entity<DocumentLink>()
            .HasKey(d => d.Guid);

        // DocumentLinkId is a nullable string matching the link's Guid key, so a file can exist
        // without a link.
        modelBuilder.Entity<DocumentLink>()
            .HasMany(d => d.DocumentFiles)
            .WithOne(f => f.DocumentLink)
            .HasForeignKey(f => f.DocumentLinkId);

        // Restrict makes the database refuse to delete a Site that still has links, so its links
        // must be removed or moved first.
        modelBuilder.Entity<Site>()
            .HasMany(s => s.DocumentLinks)
            .WithOne(d => d.Site)
            .HasForeignKey(d => d.SiteId)
            .OnDelete(DeleteBehavior.Restrict);

        // DocumentFile: Keys + Relationships
        modelBuilder.Entity<DocumentFile>()
            .HasKey(r => r.Id);

        // With this composite key a file can hold each property name only once, and a duplicate
        // name fails on save.
        modelBuilder.Entity<FileCustomProperty>()
            .HasKey(rp => new { rp.DocumentFileId, rp.PropertyName });

        // DocumentFile -> FileCustomProperty (1:N)
        modelBuilder.Entity<DocumentFile>()
            .HasMany(r => r.CustomProperties)
            .WithOne(cp => cp.DocumentFile)
            .HasForeignKey(cp => cp.DocumentFileId)
            .HasPrincipalKey(r => r.Id);

        modelBuilder.Entity<DocumentFile>(b =>
        {
            // File names are unique across all document files, not per link, so two links
            // delivering the same name collide on insert.
            b.HasIndex(d => d.FileName)
                .IsUnique();
        });

        modelBuilder.Entity<EmbeddedFile>(b =>
        {
            b.HasKey(e => e.Id);

            b.HasOne(e => e.DocumentFile)
                .WithMany(d => d.EmbeddedFiles)
                .HasForeignKey(e => e.DocumentFileId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<DocumentImage>(b =>
        {
            b.HasKey(i => i.Id);

            // Together with the cascade on ImageMetadata, deleting a file also deletes its
            // embedded files, images and image metadata.
            b.HasOne(i => i.DocumentFile)
                .WithMany(d => d.Images)
                .HasForeignKey(i => i.DocumentFileId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        modelBuilder.Entity<ImageMetadata>(b =>
        {
            b.HasKey(i => i.Id);

            b.Property(p => p.PropertyName)
                .HasMaxLength(400);

            // The value column becomes NOT NULL, while the name stays nullable but is capped at
            // 400 characters.
            b.Property(p => p.PropertyValue)
                .IsRequired();

            b.HasOne(p => p.DocumentImage)
                .WithMany(d => d.Metadata)
                .HasForeignKey(p => p.DocumentImageId)
                .OnDelete(DeleteBehavior.Cascade);
        });

        // Keyless and mapped to no table or view, so migrations create nothing for it, and its
        // rows come only from raw SQL such as the claim query's OUTPUT list.
        modelBuilder.Entity<ClaimedDocument>()
            .ToView(null) // no table needed
            .HasNoKey();

        base.OnModelCreating(modelBuilder);
    }

}
internal sealed class SqlDesignTimeDbContextFactory : IDesignTimeDbContextFactory<SqlDbContext>
{
    /// <summary>
    /// Ignores args and always targets a local SQL Express database with Windows authentication.
    /// </summary>
    public SqlDbContext CreateDbContext(string[] args)
    {
        var optionsBuilder = new DbContextOptionsBuilder<SqlDbContext>();
        optionsBuilder.UseSqlServer(
            "Data Source=localhost\\SQLEXPRESS; Initial Catalog=BrateriaMetadataInternal; Integrated Security=True;Encrypt=False;TrustServerCertificate=Yes;"
        );
        return new SqlDbContext(optionsBuilder.Options);
    }
}
