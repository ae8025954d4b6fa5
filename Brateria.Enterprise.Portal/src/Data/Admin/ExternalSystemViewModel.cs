namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the external systems admin grid, with the names of its tenants.
/// </summary>
public class ExternalSystemViewModel
{
    public Guid Id { get; set; }

    public string Name { get; set; }

    public string ClientSecret { get; set; }

    public bool AllowUserCreation { get; set; }

    public bool IsActive { get; set; }

    public string Notes { get; set; }

    public List<string> Tenants { get; set; } = new();

    public string TenantsString => string.Join(", ", Tenants);
}
