using Microsoft.EntityFrameworkCore;
using Microsoft.Data.SqlClient;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Metadata.DbContexts;
using Brateria.Enterprise.Metadata.Entities;
using System.Text.RegularExpressions;

namespace Brateria.Enterprise.Metadata.Helpers;

/// <summary>
/// Hands out queued DocumentFiles rows to workers. Each call opens its own context and transaction,
/// so several processes can claim at the same time without sharing state.
/// </summary>
public class DocumentFileClaimService
{
    private readonly string _connectionString;

    public DocumentFileClaimService(string connectionString)
    {
        _connectionString = connectionString;
    }

    /// <summary>
    /// Validates integer parameters to prevent negative values or excessively large values
    /// </summary>
    private static int ValidateIntegerParameter(int value, string parameterName)
    {
        // Accepts 0 to 10000 inclusive. A batch size of 0 passes and TOP (0) claims nothing.
        if (value < 0)
        {
            throw new ArgumentException($"Parameter {parameterName} must be non-negative", parameterName);
        }
        
        if (value > 10000)
        {
            throw new ArgumentException($"Parameter {parameterName} exceeds maximum allowed value", parameterName);
        }
        
        return value;
    }
    /// <summary>
    ///   Claims a batch of document files for processing and marks them as in-progress by setting their status
    ///   to InProgress. Optionally, results can be ordered by file size (smallest first).
    /// </summary>
    /// <param name="batchSize">The maximum number of document files to claim. Must be 0 or greater.</param>
    /// <param name="smallestFirst">True to order results by file size ascending; false to order by document ID.</param>
    /// <param name="fileTypes">Optional list of file extensions (e.g., ["PDF", "ZIP"]) to filter by. Only files with matching extensions
    /// will be claimed. If not specified or empty, all extensions are claimed.</param>
    /// <returns>A list of claimed ClaimedDocument instances representing the document files that have been assigned
    /// the InProgress status.</returns>
    public List<ClaimedDocument> ClaimNextBatch(int batchSize, bool smallestFirst, List<string>? fileTypes = null)
    {
        var validatedBatchSize = ValidateIntegerParameter(batchSize, nameof(batchSize));
        var opts = new DbContextOptionsBuilder<SqlDbContext>()
            .UseSqlServer(_connectionString)
            .Options;

        using var ctx = new SqlDbContext(opts);
        // The status change and OUTPUT happen inside this transaction. If the query throws, the
        // transaction is disposed without Commit and the rows stay at Status 0.
        using var transaction = ctx.Database.BeginTransaction();

        var claimed = new List<ClaimedDocument>();

        // 0 and 1 are the numeric values of DocumentStatus.NotStarted and InProgress written as
        // literals. Renumbering those enum members would break the claim.
        var filterSql = "WHERE Status = 0";
        var orderSql = smallestFirst
            ? "ORDER BY FileSize ASC"
            : "ORDER BY Id";

        // Only parameter names enter the SQL text. The batch size and each extension travel as
        // SqlParameter values.
        var parameters = new List<object> { new SqlParameter("@batchSize", validatedBatchSize) };

        // Add extension filter if specified and not empty
        if (fileTypes != null && fileTypes.Any())
        {
            var parameterNames = new List<string>();
            for (int i = 0; i < fileTypes.Count; i++)
            {
                // One parameter per extension. For example, ["PDF", "ZIP"] yields "Extension IN
                // (@ext0, @ext1)".
                var paramName = $"@ext{i}";
                parameterNames.Add(paramName);
                
                // Validate each extension to prevent SQL injection
                var validatedExtension = ValidateFileExtension(fileTypes[i]);
                parameters.Add(new SqlParameter(paramName, validatedExtension));
            }
            filterSql += " AND Extension IN (" + string.Join(", ", parameterNames) + ")";
        }

        // READPAST skips rows locked by another worker's claim, so concurrent callers neither wait
        // on nor take the same row. ROWLOCK keeps the locks at row level. The UPDATE through the
        // CTE touches only the TOP rows it selected. The OUTPUT column names must match
        // ClaimedDocument's properties for FromSqlRaw to map them.
        var sql = $@"
            WITH cte AS (
                SELECT TOP (@batchSize) *
                FROM DocumentFiles WITH (ROWLOCK, READPAST)
                {filterSql}
                {orderSql}
            )
            UPDATE cte
            SET Status = 1
            OUTPUT inserted.Id, inserted.FileName, inserted.Extension;
        ";

        // No LINQ operator follows FromSqlRaw. EF cannot compose a query over an UPDATE statement,
        // so the SQL is sent as written.
        var rows = ctx.ClaimedDocuments
            .FromSqlRaw(sql, parameters.ToArray())
            .ToList();

        claimed.AddRange(rows);

        transaction.Commit();

        return claimed;
    }

    /// <summary>
    /// Validates file extension for SQL injection and format compliance
    /// </summary>
    private static string ValidateFileExtension(string extension)
    {
        // Null or whitespace yields an empty string. It is still added as a parameter, so it only
        // matches rows whose Extension is an empty string.
        if (string.IsNullOrWhiteSpace(extension))
        {
            return string.Empty;
        }

        // Remove any potentially dangerous characters - allow more common file types
        var cleaned = Regex.Replace(extension, @"[^a-zA-Z0-9\.\-]", "", RegexOptions.None, TimeSpan.FromMilliseconds(Global.RegexTimeout));
        
        // Limit length to prevent extremely long extension strings
        if (cleaned.Length > 10)
        {
            // Everything except letters, digits, dot and hyphen has already been removed. For
            // example, " .pdf;" becomes ".pdf". A result longer than 10 characters keeps its first
            // 10.
            cleaned = cleaned.Substring(0, 10);
        }

        return cleaned;
    }
}
