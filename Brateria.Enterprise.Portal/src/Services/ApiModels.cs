namespace Brateria.Enterprise.Portal.Services;

/// <summary>
/// A project as the product's API lists it (api/v1/projects).
/// </summary>
public class ApiProject
{
    public int Id { get; set; }
    public string Name { get; set; }
}

/// <summary>
/// An account as the API lists it (api/v1/accounts); Project is the address of its project, ending in "/{id}".
/// </summary>
public class ApiAccount
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Project { get; set; }
}

/// <summary>
/// A workflow as the API lists it (api/v1/flows); Project is the address of its project, ending in "/{id}".
/// </summary>
public class ApiWorkflow
{
    public int Id { get; set; }
    public string Name { get; set; }
    public string Project { get; set; }
}
