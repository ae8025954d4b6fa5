namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// The node types of a rules flow under the names the database synchronization (008
/// ReportDataHandler) switches on: the two condition nodes, the process node that hands the object
/// to a workflow, the completion error node, and the start and end nodes that get no container.
/// </summary>
public static class ActivityInterface
{
    public static class ActivityTypes
    {
        public const Common.ActivityTypes Stuf = Common.ActivityTypes.RuleCondition;
        public const Common.ActivityTypes Boolean = Common.ActivityTypes.Condition;
        public const Common.ActivityTypes Split = Common.ActivityTypes.Workflow;
        public const Common.ActivityTypes UnZip = Common.ActivityTypes.CompletionError;
        public const Common.ActivityTypes SettingsProfile = Common.ActivityTypes.Import;
        public const Common.ActivityTypes Exchange = Common.ActivityTypes.CompletionProcessed;
    }
}
