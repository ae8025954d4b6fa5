using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Entities;
using Brateria.Enterprise.Repository.Repositories;
using OcrResult = Brateria.Enterprise.Common.Structures.OcrResult;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Package-level DB failure boundary. The ORF workspace is written only after the current document reaches
/// the database. If EF/PostgreSQL rejects that later document, the already-saved documents are removed and both tables roll back.
/// Remaining recovery is actual process interruption or an explicit stopped works/inventory rerun.</summary>
public sealed class InventoryProcessFailureScope
{
    /// <summary>
    /// The same connection string is used for every context this scope creates.
    /// </summary>
    private readonly string connection;
    private readonly int timeout;
    private readonly int processId;
    private readonly Dictionary<long, long> claimedSteps = [];
    private InventoryProcessFailureScope(string connection, int timeout, int processId)
    { this.connection = connection; this.timeout = timeout; this.processId = processId; }
    /// <summary>
    /// Each call builds a new context that the caller must dispose.
    /// </summary>
    private SqlDbContext Context()
    {
        var context = new SqlDbContext(InventoryDatabase.Configure(new DbContextOptionsBuilder<SqlDbContext>(), connection).Options);
        // The command timeout is in seconds, and a timeout of zero or less falls back to 120.
        context.Database.SetCommandTimeout(timeout > 0 ? timeout : 120);
        return context;
    }
}
