namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the tenants admin grid.
/// </summary>
public class TenantViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    /// <summary>
    /// The tenant id of the identity provider (e.g. the Azure AD tenant GUID).
    /// </summary>
    public string TenantId { get; set; }

    public bool IsActive { get; set; }
}
