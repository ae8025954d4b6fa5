using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Core;

public sealed partial class Importer
{
    /// <summary>
    /// Resumes, on every poll, the batches waiting for this service: first those held back for rule
    /// matching on the activated accounts, then those a portal action or an external step handed
    /// back (validated, reprocess, restart, send to error, delete, cancel, suspend).
    /// </summary>
    private void ResumeProcesses(Services serviceSettings)
    {
        ResumePendingRuleMatching(serviceSettings.MappedActivatedAccountIds.Values.Union(serviceSettings.MappedPreferredAccountIds.Values).ToList());

        ResumeInternalProcessing(
            new[] { ProcessStates.Validating, ProcessStates.WorkflowPending, ProcessStates.UnfinishedImport, ProcessStates.SendToErrorPending, ProcessStates.ResumePending, ProcessStates.ReprocessPending, ProcessStates.DeletionPending, ProcessStates.ExternalCancellationPending, ProcessStates.ExternalSuspendedPending },
            new[] { ActivityStates.Ready, ActivityStates.Suspended, ActivityStates.SuspendedExternal, ActivityStates.Completed },
            serviceSettings);
    }
}
