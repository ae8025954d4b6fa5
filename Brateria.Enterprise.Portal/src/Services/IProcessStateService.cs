/*
 * Declares three asynchronous state updates for a process, each returning an UpdateResult. Each
 * takes the last-update time it expects and the new one to set, alongside the new state. The
 * monitor update also takes a step id and a priority, and the external one takes the document and
 * error counts.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Threading.Tasks;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;
    using Brateria.Enterprise.Processing.Contracts;

    public interface IProcessStateService
    {
        Task<UpdateResult> UpdateStateChangedMonitor(int processId, ActivityStates newState, int processStepId, int newPriority, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note = null, string user = null);
        Task<UpdateResult> UpdateStateChangedExtProcess(int processId, int documentCount, int errorDocumentCount, ActivityStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, string note, string user);
        Task<UpdateResult> UpdatePendingFinalize(int processId, ProcessStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note, string user);
    }
}
