/*
 * Serialises changes to one dossier's document by holding a SQL Server application lock for the
 * object's lifetime. The constructor checks the ids, opens a connection and takes the lock on it.
 * It then builds the EF context on that same connection and loads the undeleted publication, so
 * the read and every later save run under the lock. MarkActiveDeleted must come before Register
 * when a publication exists, because both go through ActivePublication. Dispose releases the lock
 * and closes the connection, and also cleans up after a constructor failure.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using System.Data;

namespace Brateria.Enterprise.Core;

/// <summary>
/// A hold on a document's publication state, serialising commits that target the same document.
/// The session opens its own database connection, takes a session-scoped application lock for the
/// dossier and document, and loads the active publication. Operations on different documents proceed
/// in parallel; operations on the same document wait for the lock. The lock is released on dispose.
/// Use a new instance per document.
/// </summary>
internal sealed class PublicationSession : IPublicationSession, IDisposable
{
    /// <summary>
    /// Maximum time, in milliseconds, to wait for the document's publication lock.
    /// </summary>
    private const int LockTimeoutMilliseconds = 30000;

    /// <summary>
    /// Stamped on new and soft-deleted rows but left out of the lock key.
    /// </summary>
    private readonly int processId;
    private readonly int dossierId;
    private readonly int documentId;
    private readonly string lockResource;

    /// <summary>
    /// Owns the session that holds the application lock. The EF context runs on it, so its queries
    /// stay inside the lock.
    /// </summary>
    private SqlConnection connection;
    private SqlDbContext context;
    /// <summary>
    /// Makes Dispose run once and makes the public methods reject use after disposal.
    /// </summary>
    private bool disposed;

    public PublicationSession(string connectionString, int processId, int dossierId, int documentId)
    {
        // Arguments are checked before any connection opens, so bad input never reaches the
        // database.
        if (string.IsNullOrWhiteSpace(connectionString))
        {
            throw new ArgumentException("The Brateria database connection string is empty.", nameof(connectionString));
        }
        if (processId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(processId), "ProcessId must be greater than zero.");
        }
        if (dossierId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(dossierId), "DossierId must be greater than zero.");
        }
        if (documentId <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(documentId), "DocumentId must be greater than zero.");
        }

        this.processId = processId;
        this.dossierId = dossierId;
        this.documentId = documentId;
        // The key covers only the dossier and the document, so sessions from different processes
        // on the same document still wait for each other. Dossier 12 and document 345 give
        // "Brateria:Publication:12:345".
        this.lockResource = $"Brateria:Publication:{dossierId}:{documentId}";

        try
        {
            this.connection = new SqlConnection(connectionString);
            this.connection.Open();

            // The lock comes before the context and the query, so the loaded publication cannot
            // change under another session until this one is disposed.
            this.AcquireLock();

            // Handing EF the already open connection keeps its commands on the session that owns
            // the lock.
            DbContextOptions<SqlDbContext> options = new DbContextOptionsBuilder<SqlDbContext>()
                .UseSqlServer(this.connection)
                .Options;

            this.context = new SqlDbContext(options);
            // SingleOrDefault gives null when no undeleted row exists, which allows Register. It
            // throws if two or more exist.
            this.ActivePublication = this.context.Publications
                .SingleOrDefault(p =>
                    p.DossierId == dossierId
                    && p.DocumentId == documentId
                    && p.DeletedAtUtc == null);
        }
        catch
        {
            // Dispose tolerates a null context or connection and releases the lock if it was
            // taken. The bare throw keeps the original exception.
            this.Dispose();
            throw;
        }
    }

    public Publication ActivePublication { get; private set; }

    /// <summary>
    /// Soft-deletes the active row by stamping the time and process, then saves it.
    /// </summary>
    public void MarkActiveDeleted()
    {
        this.ThrowIfDisposed();

        if (this.ActivePublication == null)
        {
            throw new InvalidOperationException("There is no active publication to mark as deleted.");
        }

        this.ActivePublication.DeletedAtUtc = DateTime.UtcNow;
        this.ActivePublication.DeletedByProcessId = this.processId;

        this.context.SaveChanges();
        // This is cleared only after SaveChanges succeeds, so a failed save leaves the publication
        // still active.
        this.ActivePublication = null;
    }

    public Publication Register(Guid platformDocumentId, string hash, bool isDossierManager)
    {
        this.ThrowIfDisposed();

        if (platformDocumentId == Guid.Empty)
        {
            throw new ArgumentException(
                "PlatformDocumentId cannot be empty.",
                nameof(platformDocumentId));
        }

        // A null hash gives a null length, which is not 64, so it is rejected before All runs.
        // IsHexDigit accepts both cases, so "AB…" passes and is lowercased below.
        if (hash?.Length != 64 || !hash.All(Uri.IsHexDigit))
        {
            throw new ArgumentException(
                "Hash must be a 64-character SHA-256 value.",
                nameof(hash));
        }

        // Keeps at most one undeleted publication per document. Callers must call
        // MarkActiveDeleted first.
        if (this.ActivePublication != null)
        {
            throw new InvalidOperationException(
                "Delete the active publication before registering a replacement.");
        }

        Publication publication = new Publication
        {
            ProcessId = this.processId,
            DossierId = this.dossierId,
            DocumentId = this.documentId,
            PlatformDocumentId = platformDocumentId,
            Hash = hash.ToLowerInvariant(),
            IsDossierManager = isDossierManager,
            PublishedAtUtc = DateTime.UtcNow
        };
        this.context.Publications.Add(publication);
        this.context.SaveChanges();
        // This is set only after the save succeeds, so a failed insert leaves no active
        // publication.
        this.ActivePublication = publication;
        return publication;
    }

    /// <summary>
    /// Order matters: the context goes first, then the lock is released on the still-open
    /// connection, then the connection is closed.
    /// </summary>
    public void Dispose()
    {
        if (this.disposed)
        {
            return;
        }

        this.disposed = true;

        this.context?.Dispose();

        // A connection that never opened holds no lock, so the release is skipped.
        if (this.connection?.State == ConnectionState.Open)
        {
            // A SqlException is swallowed so that a failed release still lets the connection be
            // disposed.
            try
            {
                using (SqlCommand releaseCommand = this.connection.CreateCommand())
                {
                    releaseCommand.CommandText =
                        "EXEC sys.sp_releaseapplock @Resource, 'Session';";

                    releaseCommand.Parameters.Add(new SqlParameter(
                        "@Resource",
                        SqlDbType.NVarChar,
                        255)
                    {
                        Value = this.lockResource
                    });

                    releaseCommand.ExecuteNonQuery();
                }
            }
            catch (SqlException)
            {
                // Disposing the connection should also release a
                // session-owned lock if the connection is still alive.
            }
        }

        this.connection?.Dispose();
    }

    /// <summary>
    /// Blocks for up to LockTimeoutMilliseconds. The final SELECT returns sp_getapplock's status,
    /// where a negative value means the lock was not granted.
    /// </summary>
    private void AcquireLock()
    {
        using (SqlCommand lockCommand = this.connection.CreateCommand())
        {
            // The lock timeout is passed explicitly in milliseconds.
            lockCommand.CommandText = @"
DECLARE @lockResult int;
EXEC @lockResult = sys.sp_getapplock
    @Resource = @Resource,
    @LockMode = 'Exclusive',
    @LockOwner = 'Session',
    @LockTimeout = @LockTimeout;
SELECT @lockResult;";

            // The key fits easily in 255 characters; "Brateria:Publication:12:345" is 27.
            lockCommand.Parameters.Add(new SqlParameter(
                "@Resource",
                SqlDbType.NVarChar,
                255)
            {
                Value = this.lockResource
            });
            lockCommand.Parameters.Add(new SqlParameter(
                "@LockTimeout",
                SqlDbType.Int)
            {
                Value = LockTimeoutMilliseconds
            });

            int lockResult = Convert.ToInt32(lockCommand.ExecuteScalar());

            if (lockResult < 0)
            {
                // The message shows 30000 / 1000 = 30 seconds.
                throw new TimeoutException(
                    $"Could not acquire the publication lock for dossier '{this.dossierId}', document '{this.documentId}' " +
                    $"within {LockTimeoutMilliseconds / 1000} seconds (sp_getapplock result {lockResult}).");
            }
        }
    }

    /// <summary>
    /// Guards the public methods against use after Dispose.
    /// </summary>
    private void ThrowIfDisposed()
    {
        if (this.disposed)
        {
            throw new ObjectDisposedException(nameof(PublicationSession));
        }
    }
}
