/*
 * Recalculates the stored folder content hashes in the inventory database as one synchronous
 * activity step. Execute validates the action settings, opens a repository on the configured
 * connection, and blocks on the repository's asynchronous recalculation, turning its results into
 * progress messages tagged with the process id.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Activities.Inventory.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Repository.Data;
using Brateria.Enterprise.Repository.Repositories;
using Brateria.Enterprise.Repository.Workflows;

namespace Brateria.Enterprise.Activities.Inventory.Services;

/// <summary>Execution entry point for recalculating the stored folder content hashes from the current database view.</summary>
internal sealed class FolderContentHashActivity
{
    private readonly IProgress<ProgressMessage>? progress;
    private readonly int processId;
    private readonly CancellationToken ct;

    public FolderContentHashActivity(IProgress<ProgressMessage>? progress, int processId, CancellationToken ct)
    {
        this.progress = progress;
        this.processId = processId;
        this.ct = ct;
    }

    public bool Execute(InventorySettings settings)
    {
        var s = (FolderContentHashSettings)settings.InventoryActionObject;
        var errors = s.Validate();
        // Any validation error stops the run before a database connection is opened; the exception
        // does not carry the individual messages.
        if (errors.Count != 0)
            throw new InvalidOperationException("Ongeldige folderhashinstellingen.");
        using var repository = InventoryDatabase.Create(settings.Database!.ConnectionString);
        // A timeout of zero or less leaves the provider's default command timeout in place.
        if (settings.Timeout > 0) repository.Database.SetCommandTimeout(settings.Timeout);
        var lastProgress = TimeSpan.Zero;
        new InventoryStructureRepository(repository).RecalculateFolderContentHashesAsync(s.Mode,
            result =>
            {
                // Throttles progress: the first result, every 128th, or any result at least 5
                // seconds after the last report; e.g. Viewed 1, 128 and 256 report, and Viewed 40
                // reports once Elapsed passes lastProgress plus 5 s.
                if (result.Viewed == 1 || result.Viewed % 128 == 0 || result.Elapsed - lastProgress >= TimeSpan.FromSeconds(5))
                {
                    Report($"Folderinhoudshashes: {result}");
                    lastProgress = result.Elapsed;
                }
            }, Report, ct).GetAwaiter().GetResult();
        return true;
    }

    private void Report(string text) => progress?.Report(new ProgressMessage(text, processId, ProgressTypes.Normal));
}
