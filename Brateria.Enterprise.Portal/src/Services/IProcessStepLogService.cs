/*
 * Declares step and process logging calls, each asynchronous and returning an UpdateResult. The
 * start and end of a step take a BaseDocumentProcess, and the start also takes an optional state
 * object path. The other calls take a process id, for a validation error, a cancellation, stats
 * (optionally marked as a reprocess) and a list of ExtInfoUser entries.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Brateria.Enterprise.Core.Settings;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;
    using Brateria.Enterprise.Processing.Contracts;
    using Brateria.Enterprise.Structures.DbContexts;

    public interface IProcessStepLogService
    {
        Task<UpdateResult> LogStartProcessStep(BaseDocumentProcess docProcess, ActivityContainer act, string user, bool isManual, string stateObjectPath = null);
        Task<UpdateResult> LogEndProcessStep(BaseDocumentProcess docProcess, ActivityStates state, string note, ActivityTypes activityType);
        Task<UpdateResult> LogEndValidationErrorProcess(int processId, string note, string error);
        Task<UpdateResult> LogCancelledProcess(int processId, string note = null);
        Task<UpdateResult> LogProcessStats(BaseDocumentProcess docProcess, int processId, string processNote, ProcessStates state, bool isReprocess = false);
        Task<UpdateResult> UpdateExtInfoUsers(int processId, List<ExtInfoUser> extInfoUsers);
    }
}
