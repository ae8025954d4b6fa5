using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Structures;

/// <summary>
/// The module and general claim numbers a user holds for one workflow. Id -1 stands for every
/// workflow, and -1 in either list for every module or general claim.
/// </summary>
public class WorkflowClaims
{
    public WorkflowClaims(int id)
    {
        Id = id;
    }

    public int Id { get; }

    public List<int> AllowedModules { get; } = [];

    public List<int> AllowedGeneral { get; } = [];
}
