/*
 * Reads the "RateLimiting" configuration section and, when it is enabled, registers an ASP.NET
 * Core rate limiter. The limiter has a global fixed-window limit on every request outside
 * /healthz, plus four named policies. BuildPartitionKey gives each caller its own counter per
 * policy: authenticated users are keyed by tenant and identity claims, everyone else by remote IP.
 * A rejected request receives a Retry-After header in whole seconds when the lease reports one.
 */
using System.Globalization;
using System.Security.Claims;
using System.Threading.RateLimiting;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.RateLimiting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Primitives;

namespace Brateria.Enterprise.Portal.RateLimiting;

public static class BrateriaRateLimitingExtensions
{
    public static IServiceCollection AddBrateriaRateLimiting(this IServiceCollection services, IConfiguration configuration)
    {
        // A missing section yields defaults, and since Enabled defaults to false, nothing is
        // registered.
        var settings = configuration.GetSection("RateLimiting").Get<BrateriaRateLimitingSettings>() ?? new BrateriaRateLimitingSettings();
        if (!settings.Enabled)
        {
            return services;
        }

        services.AddRateLimiter(options =>
        {
            options.RejectionStatusCode = settings.RejectionStatusCode;
            options.OnRejected = static (context, _) =>
            {
                if (context.Lease.TryGetMetadata(MetadataName.RetryAfter, out var retryAfter))
                {
                    // Rounds up, so a retry-after of 12.3 seconds becomes "13".
                    context.HttpContext.Response.Headers.RetryAfter = Math.Ceiling(retryAfter.TotalSeconds).ToString(CultureInfo.InvariantCulture);
                }

                return ValueTask.CompletedTask;
            };

            // A limiter is created per partition key. Requests under /healthz all share one
            // partition that never limits.
            options.GlobalLimiter = PartitionedRateLimiter.Create<HttpContext, string>(context =>
            {
                if (IsRateLimitExcluded(context))
                {
                    return RateLimitPartition.GetNoLimiter("excluded");
                }

                return CreatePartition(context, "Global", settings.Global);
            });

            // Named policies apply only to endpoints that request them. Their keys include the
            // policy name, so they count apart from the global limiter.
            options.AddPolicy("Auth", context => CreatePartition(context, "Auth", settings.Auth));
            options.AddPolicy("Expensive", context => CreatePartition(context, "Expensive", settings.Expensive));
            options.AddPolicy("Bulk", context => CreatePartition(context, "Bulk", settings.Bulk));
            options.AddPolicy("RealtimeConnect", context => CreatePartition(context, "RealtimeConnect", settings.RealtimeConnect));
        });

        return services;
    }

    private static RateLimitPartition<string> CreatePartition(HttpContext context, string policyName, RateLimitPolicySettings settings)
    {
        // The values are clamped: PermitLimit and WindowSeconds are at least 1 and QueueLimit at
        // least 0, so a configured PermitLimit of 0 becomes 1. Queued requests are served oldest
        // first.
        return RateLimitPartition.GetFixedWindowLimiter(BuildPartitionKey(context, policyName), _ => new FixedWindowRateLimiterOptions
        {
            PermitLimit = Math.Max(1, settings.PermitLimit),
            Window = TimeSpan.FromSeconds(Math.Max(1, settings.WindowSeconds)),
            QueueProcessingOrder = QueueProcessingOrder.OldestFirst,
            QueueLimit = Math.Max(0, settings.QueueLimit),
            AutoReplenishment = true
        });
    }

    private static string BuildPartitionKey(HttpContext context, string policyName)
    {
        var user = context.User;
        if (user?.Identity?.IsAuthenticated == true)
        {
            // The tenant may be empty, giving a key such as "Auth:user::abc".
            var tenantId = FirstClaimValue(user, "tid", "tenant_id", "tenantid", "http://schemas.microsoft.com/identity/claims/tenantid");
            var identity = FirstClaimValue(user,
                ClaimTypes.NameIdentifier,
                "sub",
                "oid",
                "client_id",
                "azp",
                "appid",
                ClaimTypes.Name);
            // An authenticated user without any usable identity claim falls back to the IP key.
            if (!string.IsNullOrWhiteSpace(identity))
            {
                return $"{policyName}:user:{tenantId}:{identity}";
            }
        }

        var remoteIp = context.Connection.RemoteIpAddress?.ToString() ?? "unknown";
        return $"{policyName}:ip:{remoteIp}";
    }

    private static string FirstClaimValue(ClaimsPrincipal user, params string[] claimTypes)
    {
        // Claim types are tried in the order given, and the first non-blank value wins. If none
        // has a value, the result is an empty string.
        foreach (var type in claimTypes)
        {
            var value = user.FindFirst(type)?.Value;
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value;
            }
        }

        return string.Empty;
    }

    private static bool IsRateLimitExcluded(HttpContext context)
    {
        // Matches "/healthz" and paths below it, ignoring case, but not a path such as
        // "/healthzx".
        return context.Request.Path.StartsWithSegments("/healthz");
    }
}
