/*
 * Limits for one fixed-window policy, clamped when the limiter is built.
 */
namespace Brateria.Enterprise.Portal.RateLimiting;

public sealed class RateLimitPolicySettings
{
    public int PermitLimit { get; set; }
    public int WindowSeconds { get; set; }
    public int QueueLimit { get; set; }
}
