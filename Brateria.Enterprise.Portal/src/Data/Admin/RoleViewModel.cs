namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the roles and departments admin grids: a SecurityRole with its claims as names
/// (modules, workflows, other actions for a role; projects and accounts for a department) and its
/// inventory grants.
/// </summary>
public class RoleViewModel
{
    public int Id { get; set; }

    public string Name { get; set; }

    public string TenantName { get; set; }

    public string ExternalSystemName { get; set; }

    public List<string> Modules { get; set; } = new();

    public string ModulesString => string.Join(", ", Modules);

    public List<string> Workflows { get; set; } = new();

    public string WorkflowsString => string.Join(", ", Workflows);

    public List<string> OtherActions { get; set; } = new();

    public string OtherActionsString => string.Join(", ", OtherActions);

    public List<string> Profiles { get; set; } = new();

    public List<string> Projects { get; set; } = new();

    public string ProjectsString => string.Join(", ", Projects);

    public List<string> Accounts { get; set; } = new();

    public string AccountsString => string.Join(", ", Accounts);

    public List<Guid> InventoryIds { get; set; } = new();

    public string InventoriesString { get; set; }

    public List<Guid> InventoryAccessLabelIds { get; set; } = new();

    public string InventoryAccessLabelsString { get; set; }
}
