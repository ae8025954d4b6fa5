/*
 * For each inventory database in the catalog, it brings the selection-list folder projection up to
 * date in a loop until the host stops. A new scope is created each pass, so the catalog is
 * resolved again and can list different repositories. Each inventory gets its own database
 * context, which is disposed after its turn.
 */
namespace Brateria.Enterprise.Portal.Services.SelectionList;

using System.Diagnostics;
using Microsoft.EntityFrameworkCore;

public sealed class SelectionListProjectionWorker(
	IServiceScopeFactory scopes, ILogger<SelectionListProjectionWorker> logger
) : BackgroundService {
	protected override async Task ExecuteAsync(CancellationToken stoppingToken) {
		while (!stoppingToken.IsCancellationRequested) {
			using (var scope = scopes.CreateScope()) {
				var catalog = scope.ServiceProvider.GetRequiredService<IInventoryRepositoryCatalog>();
				foreach (var inventory in catalog.Repositories)
					try {
						await using var db = Repository.Data.InventoryDatabase.Create(inventory.ConnectionString);
						// Databases without the change table are skipped.
						var exists = await db.Database.SqlQueryRaw<bool>(
							@"SELECT to_regclass('public.""SelectionListFolderChanges""') IS NOT NULL AS ""Value""").SingleAsync(stoppingToken);
						if (!exists) continue;
						var service = new Repository.Services.SelectionListFolderProjection();
						var timer = Stopwatch.StartNew();
						int processed;
						// Repeats while a batch still processed rows, but only starts a new batch
						// within 2 seconds of the first. This limits how long one inventory holds
						// up the others in a pass; a single slow batch can still run past that
						// limit.
						do {
							processed = await service.UpdateAsync(db, ct: stoppingToken);
						} while (processed > 0 && timer.Elapsed < TimeSpan.FromSeconds(2));
					} catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested) { return; } catch (Exception error) {
						// Logs only the error type; the pass continues with the next inventory.
						logger.LogWarning("Selection-list folder projection delayed ({ErrorType})", error.GetType().Name);
					}
				// Pauses 2 seconds before the next pass, which uses a new scope.
				await Task.Delay(TimeSpan.FromSeconds(2), stoppingToken);
			}
		}
	}
}
