/*
 * Holds the settings bound from the "RateLimiting" section. Limiting stays off unless Enabled is
 * set, and rejections default to status 429. Each policy has its own defaults: Global allows 300
 * requests per 60 seconds with 20 queued, and Bulk allows 5.
 */
using Microsoft.AspNetCore.Http;

namespace Brateria.Enterprise.Portal.RateLimiting;

public sealed class BrateriaRateLimitingSettings
{
    public bool Enabled { get; set; } = false;
    public int RejectionStatusCode { get; set; } = StatusCodes.Status429TooManyRequests;
    public RateLimitPolicySettings Global { get; set; } = new() { PermitLimit = 300, WindowSeconds = 60, QueueLimit = 20 };
    /// <summary>
    /// Login-style traffic gets 10 requests a minute with no queue, so extra requests are rejected
    /// at once.
    /// </summary>
    public RateLimitPolicySettings Auth { get; set; } = new() { PermitLimit = 10, WindowSeconds = 60, QueueLimit = 0 };
    public RateLimitPolicySettings Expensive { get; set; } = new() { PermitLimit = 30, WindowSeconds = 60, QueueLimit = 0 };
    public RateLimitPolicySettings Bulk { get; set; } = new() { PermitLimit = 5, WindowSeconds = 60, QueueLimit = 0 };
    public RateLimitPolicySettings RealtimeConnect { get; set; } = new() { PermitLimit = 60, WindowSeconds = 60, QueueLimit = 0 };
}
