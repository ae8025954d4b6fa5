namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Credentials of a settings profile. PassWord is the plain password.
/// </summary>
public interface IAuthenticationSettings
{
    string UserName { get; set; }

    string PassWord { get; set; }
}
