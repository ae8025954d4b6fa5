/*
 * Contract for looking up and recording documents by exact text within a dossier; both the lookup
 * and the insert take the normalized text and the raw text.
 */
using Microsoft.EntityFrameworkCore;
using Npgsql;
using System.Security.Cryptography;

namespace Brateria.Enterprise.Repository.Repositories;

public interface IExactMatchRepository
{
    Task<long?> FindAsync(long dossierId, string normalizedText, string rawText, CancellationToken ct = default);

    Task<bool> InsertAsync(
        long documentId,
        long dossierId,
        string normalizedText,
        string rawText,
        int originalTextLength,
        CancellationToken ct = default);
}
