/*
 * Records documents and looks them up by SHA-256 fingerprints of their normalized and raw text,
 * scoped to a dossier, so exact duplicates can be spotted. FindAsync hashes both strings and
 * queries for a stored document sharing either hash. InsertAsync stores both hashes with both text
 * lengths and a UTC timestamp. Lookups and inserts match only when callers pass identically
 * normalized text, since any differing character changes the hash.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Logging;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;

namespace Brateria.Enterprise.Repository.Repositories;

public sealed class ExactMatchRepository : IExactMatchRepository
{
    private readonly SqlDbContext _db;
    private readonly ILogger<ExactMatchRepository> _logger;

    public ExactMatchRepository(SqlDbContext db, ILogger<ExactMatchRepository> logger)
    {
        _db = db;
        _logger = logger;
    }

    /// <summary>
    /// Without an ordering, FirstOrDefaultAsync returns whichever matching row the database yields
    /// first when several match.
    /// </summary>
    public async Task<long?> FindAsync(long dossierId, string normalizedText, string rawText, CancellationToken ct = default)
    {
        var normalizedHash = ComputeTextHash(normalizedText);
        var rawHash = ComputeTextHash(rawText);

        // A row in the same dossier matching either fingerprint counts as a match; null means no
        // earlier document matched.
        return await _db.ExactMatchDocuments
            .Where(em => em.DossierId == dossierId &&
                        (em.NormalizedTextHash == normalizedHash || em.RawTextHash == rawHash))
            .Select(em => (long?)em.DocumentId)
            .FirstOrDefaultAsync(ct);
    }

    /// <summary>
    /// OriginalTextLength comes from the caller, while NormalizedTextLength is the normalized
    /// string's UTF-16 char count.
    /// </summary>
    public async Task<bool> InsertAsync(long documentId, long dossierId, string normalizedText, string rawText, int originalTextLength, CancellationToken ct = default)
    {
        var entity = new ExactMatchDocument
        {
            DocumentId = documentId,
            DossierId = dossierId,
            NormalizedTextHash = ComputeTextHash(normalizedText),
            RawTextHash = ComputeTextHash(rawText),
            OriginalTextLength = originalTextLength,
            NormalizedTextLength = normalizedText.Length,
            CreatedAt = DateTime.UtcNow
        };

        _db.ExactMatchDocuments.Add(entity);
        
        // Only a save failure whose inner message contains "duplicate key" becomes a false result.
        // Any other exception propagates to the caller.
        try
        {
            await _db.SaveChangesAsync(ct);
            _logger.LogInformation("Inserted exact match document: DocumentId={DocumentId}, DossierId={DossierId}", documentId, dossierId);
            return true;
        }
        catch (DbUpdateException ex) when (ex.InnerException?.Message?.Contains("duplicate key") == true)
        {
            // Detaching drops the rejected entity from the change tracker, so a later
            // SaveChangesAsync on this context won't retry the failed insert.
            _db.Entry(entity).State = EntityState.Detached;
            _logger.LogWarning("Exact match document already exists: DocumentId={DocumentId}, DossierId={DossierId}", documentId, dossierId);
            return false;
        }
    }

    /// <summary>
    /// Hashes the UTF-8 bytes, so equal strings always give the same 32-byte fingerprint.
    /// </summary>
    private static byte[] ComputeTextHash(string text)
    {
        using var sha256 = SHA256.Create();
        return sha256.ComputeHash(System.Text.Encoding.UTF8.GetBytes(text));
    }
}
