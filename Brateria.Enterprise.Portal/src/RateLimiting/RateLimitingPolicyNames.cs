/*
 * Rate limiting policy names as constants, so every reference to one policy uses identical text.
 */
namespace Brateria.Enterprise.Portal.RateLimiting
{
    public static class RateLimitingPolicyNames
    {
        public const string Global = "Global";
        public const string Auth = "Auth";
        public const string Expensive = "Expensive";
        public const string Bulk = "Bulk";
        public const string RealtimeConnect = "RealtimeConnect";
    }
}
