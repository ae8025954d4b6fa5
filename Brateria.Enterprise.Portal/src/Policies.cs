namespace Brateria.Enterprise.Portal
{
    /// <summary>
    /// Names of the authorization policies registered in Program, for [Authorize(Policy = ...)].
    /// </summary>
    public static class Policies
    {
        public const string ClaimGlobalAdmin = "ClaimGlobalAdmin";
    }
}
