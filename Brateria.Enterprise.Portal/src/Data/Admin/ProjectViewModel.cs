namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the projects admin grid.
/// </summary>
public class ProjectViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string Path { get; set; }

    public string ExecutingServices { get; set; }

    public DateTime? LastModified { get; set; }

    public string State { get; set; }

    public bool IsActive { get; set; }
}
