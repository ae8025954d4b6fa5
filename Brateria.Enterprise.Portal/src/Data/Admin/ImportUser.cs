namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// A user of the directory (Azure AD through Microsoft Graph) offered for import.
/// </summary>
public class ImportUser
{
    public string ExtId { get; set; }

    public string UserName { get; set; }

    public string Email { get; set; }
}
