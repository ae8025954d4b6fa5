using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Core.Settings;
using System;

namespace Brateria.Enterprise.Core.BaseConnectors
{
    /// <summary>
    /// Per-activity hooks. Completed and Failed both receive elapsed time, Failed also the
    /// exception; Skipped gets only a reason string and no timing.
    /// </summary>
    public interface IWorkflowTestActivityObserver
    {
        /// <summary>
        /// Called before an activity executes.
        /// </summary>
        void ActivityStarting(IActivityContainer activity, BaseDocumentProcess process);

        /// <summary>
        /// Called after an activity completes.
        /// </summary>
        void ActivityCompleted(IActivityContainer activity, BaseDocumentProcess process, TimeSpan elapsed);

        /// <summary>
        /// Called when an activity is skipped.
        /// </summary>
        void ActivitySkipped(IActivityContainer activity, BaseDocumentProcess process, string reason);

        /// <summary>
        /// Called when an activity fails.
        /// </summary>
        void ActivityFailed(IActivityContainer activity, BaseDocumentProcess process, TimeSpan elapsed, Exception exception);
    }
}
