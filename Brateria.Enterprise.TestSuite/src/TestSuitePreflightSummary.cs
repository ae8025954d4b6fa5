namespace Brateria.Enterprise.TestSuite;

/// <summary>
/// Represents workflow identity and ordered document basenames before activity execution.
/// </summary>
/// <param name="WorkflowId">Workflow identifier.</param>
/// <param name="WorkflowName">Workflow name.</param>
/// <param name="ActivityCount">Configured activity count.</param>
/// <param name="DocumentCount">Configured document count.</param>
/// <param name="Documents">Ordered document file basenames.</param>
public sealed record TestSuitePreflightSummary(
    Guid WorkflowId,
    string WorkflowName,
    int ActivityCount,
    int DocumentCount,
    IReadOnlyList<string> Documents);
