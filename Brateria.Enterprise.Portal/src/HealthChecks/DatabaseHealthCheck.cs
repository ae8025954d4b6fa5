/*
 * Reports the portal's main database as healthy when a fresh context from the factory can connect,
 * and as unhealthy when it cannot or when any step throws.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Diagnostics.HealthChecks;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.HealthChecks;

/// <summary>
/// Ready when the main database (ConnectionStrings:Brateria) answers.
/// </summary>
public sealed class DatabaseHealthCheck : IHealthCheck
{
    private readonly IDbContextFactory<SqlDbContext> _factory;

    public DatabaseHealthCheck(IDbContextFactory<SqlDbContext> factory)
    {
        _factory = factory;
    }

    public async Task<HealthCheckResult> CheckHealthAsync(HealthCheckContext context, CancellationToken cancellationToken = default)
    {
        try
        {
            // A new context is made for each probe and disposed by await using, so nothing carries
            // over between checks; creating it can throw, which is why it sits inside the try.
            await using var db = await _factory.CreateDbContextAsync(cancellationToken);
            return await db.Database.CanConnectAsync(cancellationToken)
                ? HealthCheckResult.Healthy()
                : HealthCheckResult.Unhealthy("The database cannot be reached.");
        }
        catch (Exception exception)
        {
            // Any exception, including cancellation of the token, becomes an Unhealthy result that
            // carries the exception instead of escaping the check.
            return HealthCheckResult.Unhealthy("The database cannot be reached.", exception);
        }
    }
}
