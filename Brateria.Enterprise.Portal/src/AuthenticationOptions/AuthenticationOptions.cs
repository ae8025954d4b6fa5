using Brateria.Enterprise.Common;

namespace Brateria.Enterprise.Portal.AuthenticationOptions;

/// <summary>
/// The "Authentication" section of appsettings.json; AuthenticationType picks the sign-in scheme
/// and the section of that type holds its settings.
/// </summary>
public class AuthenticationOptions
{
    public AuthenticationTypes AuthenticationType { get; set; }

    public AzureAdOptions? AzureAd { get; set; }

    public WindowsOptions? Windows { get; set; }

    public Saml2Options? Saml2 { get; set; }

    public OAuthOptions? OAuthProvider { get; set; }
}

/// <summary>
/// "Authentication:AzureAd".
/// </summary>
public class AzureAdOptions
{
    public string? Instance { get; set; }

    public string? TenantId { get; set; }

    public string? ClientId { get; set; }

    public string? ClientSecret { get; set; }
}

/// <summary>
/// "Authentication:Windows".
/// </summary>
public class WindowsOptions
{
    public bool Enable { get; set; }
}

/// <summary>
/// "Authentication:Saml2"; IdPMetadata is a URL or a file path.
/// </summary>
public class Saml2Options
{
    public string IdPMetadata { get; set; } = string.Empty;

    public string? SigningCertificateFile { get; set; }

    public string? SigningCertificatePassword { get; set; }
}
