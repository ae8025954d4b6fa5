namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the workflows admin grid.
/// </summary>
public class WorkflowViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string ProjectName { get; set; }

    public string TenantName { get; set; }

    public bool IsActive { get; set; }

    public bool IsVisible { get; set; }

    public bool IsGlobal { get; set; }
}
