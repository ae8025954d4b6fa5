namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the users and groups admin grids: a user (UserName, Email) or a group (GroupName,
/// GroupExtId) with its functional roles and departments by name.
/// </summary>
public class UserDataViewModel
{
    public int Id { get; set; }

    public string UserName { get; set; }

    public string Email { get; set; }

    public string GroupName { get; set; }

    public string GroupExtId { get; set; }

    public bool IsLocked { get; set; }

    public bool IsGlobalAdmin { get; set; }

    public string AccessLabels { get; set; }

    public string TenantId { get; set; }

    public string TenantName { get; set; }

    public List<string> UserRoles { get; set; } = new();

    public string UserRolesString => string.Join(", ", UserRoles);

    public List<string> DepartmentRoles { get; set; } = new();

    public string DepartmentRolesString => string.Join(", ", DepartmentRoles);
}
