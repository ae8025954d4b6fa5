/*
 * Mutable data holder with an integer Id, a project name and a component name.
 */
namespace Brateria.Enterprise.Portal.Services;

public class ProjectComponent
{   
    public int Id { get; set; }
    public string ProjectName { get; set; }
    public string Name { get; set; }
}
