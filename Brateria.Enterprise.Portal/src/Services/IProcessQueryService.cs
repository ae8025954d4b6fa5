/*
 * Declares the process reads behind the overview and monitor pages. ProcessQueryService implements
 * it by loading rows, checking the claims group in memory, sorting and paging. The paged methods
 * take a page, a page size and an optional list of ids to refresh.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;
    using Brateria.Enterprise.Processing.Contracts;
    using Brateria.Enterprise.Portal.Data;
    using Brateria.Enterprise.Portal.Pages;
    using Brateria.Enterprise.Structures.DbContexts;

    public interface IProcessQueryService
    {
        Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, string filterString, int page, int pageSize, List<int> IdsToRefresh = null);
        Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null);
        Task<PagedResult<ExternalProcessInfo>> GetUserProcessOverview(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null);
        /// <summary>
        /// Returns a process id, or 0 when no batch qualifies; ids in processedIds are skipped.
        /// </summary>
        Task<int> GetNextProcess(ClaimsGroup cg, ActivityTypes activityType, List<FilterCondition> processFilter, List<int> processedIds);
        Task<List<int>> GetAllProcessesbyGroupId(ClaimsGroup cg, Guid groupId);
        /// <summary>
        /// Steps come back with the highest Id first.
        /// </summary>
        Task<IEnumerable<ProcessStep>> GetAllProcessStepsDesc(int processId);
        Task<IEnumerable<ProcessStep>> GetAllRollbackSteps(int processId);
        Task<string> GetProcessLogFolder(int processId);
        Task<List<Services>> GetAllServices();
        /// <summary>
        /// Both name lookups return null when the text names no enum member.
        /// </summary>
        ProcessStates? GetProcessStateFromActivityName(string activityName);
        ActivityTypes? GetActivityTypeFromActivityName(string activityName);
    }
}
