using System.Collections.Generic;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// A project that groups workflows.
/// </summary>
public interface IProject : ISettingsObject
{
    List<IWorkflow> WorkflowsCollection { get; set; }

    void LoadWorkflowsCollection<T>() where T : IWorkflow, new();
}
