namespace Brateria.Enterprise.Portal.Security;

/// <summary>
/// The response headers the portal sends when PortalHardening:SecurityHeaders:Enabled is on.
/// </summary>
public static class PortalSecurityHeaders {
    public static HeaderPolicyCollection CreatePolicy() {
        return new HeaderPolicyCollection()
            .AddDefaultSecurityHeaders();
    }
}
