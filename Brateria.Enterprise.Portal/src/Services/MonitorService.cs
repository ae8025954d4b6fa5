/*
 * Presents four data-access services behind one object. It builds a query, a state, a step-log and
 * a batch-load service from the same DbContext factory and forwards each interface method
 * unchanged to the service that owns it. Consumers can depend on IMonitorService or on any of the
 * four narrower interfaces and reach the same inner instances. No logic, caching or error handling
 * is added here, so results, exceptions and null returns come straight from the inner services.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Microsoft.EntityFrameworkCore;
    using Microsoft.Extensions.Logging;
    using Brateria.Enterprise.Core.Settings;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;
    using Brateria.Enterprise.Processing.Contracts;
    using Brateria.Enterprise.Portal.Data;
    using Brateria.Enterprise.Portal.Pages;
    using Brateria.Enterprise.Structures.DbContexts;

    public class MonitorService : IMonitorService, IProcessQueryService, IProcessStateService, IProcessStepLogService, IBatchLoadService
    {
        /// <summary>
        /// Each field is assigned once in the constructor and never replaced, so all calls through
        /// one interface reach the same inner instance for this object's lifetime.
        /// </summary>
        private readonly IProcessQueryService _query;
        private readonly IProcessStateService _state;
        private readonly IProcessStepLogService _log;
        private readonly IBatchLoadService _batch;

        /// <summary>
        /// The inner services are created with new rather than resolved from the container, so they
        /// live exactly as long as this object and receive nothing but the factory.
        /// </summary>
        public MonitorService(IDbContextFactory<SqlDbContext> factory, ILogger<SecurityService> logger)
        {
            this._query = new ProcessQueryService(factory);
            this._state = new ProcessStateService(factory);
            this._log = new ProcessStepLogService(factory);
            this._batch = new BatchLoadService(factory);
        }

        // IProcessQueryService
        public Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, string filterString, int page, int pageSize, List<int> IdsToRefresh = null)
            => this._query.GetAllExternalProcesses(cg, filterString, page, pageSize, IdsToRefresh);
        /// <summary>
        /// Same query as the filter-string overload, but with structured filter and sort
        /// conditions; IdsToRefresh defaults to null in both and is passed on as given.
        /// </summary>
        public Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null)
            => this._query.GetAllExternalProcesses(cg, filterConditions, sortConditions, page, pageSize, IdsToRefresh);
        /// <summary>
        /// Takes the same arguments as the structured external-process query but forwards to a
        /// separate query method.
        /// </summary>
        public Task<PagedResult<ExternalProcessInfo>> GetUserProcessOverview(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null)
            => this._query.GetUserProcessOverview(cg, filterConditions, sortConditions, page, pageSize, IdsToRefresh);
        /// <summary>
        /// The list of already processed ids is handed to the query service untouched; how it
        /// affects the choice of the next process is decided there.
        /// </summary>
        public Task<int> GetNextProcess(ClaimsGroup cg, ActivityTypes activityType, List<FilterCondition> processFilter, List<int> processedIds)
            => this._query.GetNextProcess(cg, activityType, processFilter, processedIds);
        public Task<List<int>> GetAllProcessesbyGroupId(ClaimsGroup cg, Guid groupId)
            => this._query.GetAllProcessesbyGroupId(cg, groupId);
        public Task<IEnumerable<ProcessStep>> GetAllProcessStepsDesc(int processId)
            => this._query.GetAllProcessStepsDesc(processId);
        public Task<IEnumerable<ProcessStep>> GetAllRollbackSteps(int processId)
            => this._query.GetAllRollbackSteps(processId);
        public Task<string> GetProcessLogFolder(int processId)
            => this._query.GetProcessLogFolder(processId);
        public Task<List<Services>> GetAllServices()
            => this._query.GetAllServices();
        /// <summary>
        /// These two lookups are synchronous and return nullable enums, so callers must handle a
        /// null result for an activity name that does not map.
        /// </summary>
        public ProcessStates? GetProcessStateFromActivityName(string activityName)
            => this._query.GetProcessStateFromActivityName(activityName);
        public ActivityTypes? GetActivityTypeFromActivityName(string activityName)
            => this._query.GetActivityTypeFromActivityName(activityName);

        // IProcessStateService
        public Task<UpdateResult> UpdateStateChangedMonitor(int processId, ActivityStates newState, int processStepId, int newPriority, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note = null, string user = null)
            => this._state.UpdateStateChangedMonitor(processId, newState, processStepId, newPriority, expectedLastUpdateTime, newLastUpdateTime, allowProcessing, note, user);
        /// <summary>
        /// Expected and new last-update times are forwarded untouched to the state service; this
        /// wrapper compares nothing itself, and any conflict is reported through the returned
        /// UpdateResult.
        /// </summary>
        public Task<UpdateResult> UpdateStateChangedExtProcess(int processId, int documentCount, int errorDocumentCount, ActivityStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, string note, string user)
            => this._state.UpdateStateChangedExtProcess(processId, documentCount, errorDocumentCount, newState, expectedLastUpdateTime, newLastUpdateTime, note, user);
        /// <summary>
        /// Unlike the two state updates above, this one takes a process state rather than an
        /// activity state, plus the allowProcessing flag.
        /// </summary>
        public Task<UpdateResult> UpdatePendingFinalize(int processId, ProcessStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note, string user)
            => this._state.UpdatePendingFinalize(processId, newState, expectedLastUpdateTime, newLastUpdateTime, allowProcessing, note, user);

        // IProcessStepLogService
        public Task<UpdateResult> LogStartProcessStep(BaseDocumentProcess docProcess, ActivityContainer act, string user, bool isManual, string stateObjectPath = null)
            => this._log.LogStartProcessStep(docProcess, act, user, isManual, stateObjectPath);
        /// <summary>
        /// Ends the step begun by LogStartProcessStep for the same document process; the wrapper
        /// does not check that a start was logged.
        /// </summary>
        public Task<UpdateResult> LogEndProcessStep(BaseDocumentProcess docProcess, ActivityStates state, string note, ActivityTypes activityType)
            => this._log.LogEndProcessStep(docProcess, state, note, activityType);
        public Task<UpdateResult> LogEndValidationErrorProcess(int processId, string note, string error)
            => this._log.LogEndValidationErrorProcess(processId, note, error);
        public Task<UpdateResult> LogCancelledProcess(int processId, string note)
            => this._log.LogCancelledProcess(processId, note);
        /// <summary>
        /// isReprocess defaults to false and is forwarded as given; the caller sets it when the
        /// statistics belong to a reprocessed batch.
        /// </summary>
        public Task<UpdateResult> LogProcessStats(BaseDocumentProcess docProcess, int processId, string processNote, ProcessStates state, bool isReprocess = false)
            => this._log.LogProcessStats(docProcess, processId, processNote, state, isReprocess);
        public Task<UpdateResult> UpdateExtInfoUsers(int processId, List<ExtInfoUser> extInfoUsers)
            => this._log.UpdateExtInfoUsers(processId, extInfoUsers);

        // IBatchLoadService
        public Task<Process> LoadBatchExternal(ClaimsGroup cg, int processId, DateTime timestamp, ActivityTypes activityType)
            => this._batch.LoadBatchExternal(cg, processId, timestamp, activityType);
        /// <summary>
        /// The result pairs each Process with an Exception as produced by the batch service; this
        /// wrapper does not inspect either part.
        /// </summary>
        public Task<List<KeyValuePair<Process, Exception>>> LoadBatchExternalMulti(ClaimsGroup cg, List<int> processIds, DateTime timestamp, ActivityTypes activityType)
            => this._batch.LoadBatchExternalMulti(cg, processIds, timestamp, activityType);
        public Task<string> GetProcessResultPath(ClaimsGroup cg, int processId)
            => this._batch.GetProcessResultPath(cg, processId);
        public Task<bool> LogProcessResultDownload(ClaimsGroup cg, int processId, DateTime startDownloadTime)
            => this._batch.LogProcessResultDownload(cg, processId, startDownloadTime);
        public Task<UpdateResult> DeleteProcessStats(int processId)
            => this._batch.DeleteProcessStats(processId);
        /// <summary>
        /// Returns the int produced by the batch service for a reprocess started from the original
        /// process id, its state and the initial step.
        /// </summary>
        public Task<int> ReprocessApiBatch(int orgProcId, DocumentProcessState orgDocProcess, ProcessStep initProcessStep)
            => this._batch.ReprocessApiBatch(orgProcId, orgDocProcess, initProcessStep);
    }
}
