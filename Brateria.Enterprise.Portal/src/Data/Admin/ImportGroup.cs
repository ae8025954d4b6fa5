namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// A group of the directory (Azure AD through Microsoft Graph) offered for import.
/// </summary>
public class ImportGroup
{
    public string ExtId { get; set; }

    public string GroupName { get; set; }
}
