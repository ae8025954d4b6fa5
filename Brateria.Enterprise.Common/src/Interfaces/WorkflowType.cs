namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Kind of a workflow, stored in the project file by name.
/// </summary>
public enum WorkflowType
{
    Normal = 0,
    Inventory = 1,
    AIExtraction = 2,
    DossierManager = 3,
    Routing = 4
}
