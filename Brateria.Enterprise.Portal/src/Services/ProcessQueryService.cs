/*
 * Serves the overview and monitor pages by loading running batches and, for the overview, finished
 * ones too, then doing the claim checks, sorting and paging in memory. LoadProcesses builds one
 * Entity Framework query with the related rows that ToInfo and CanView read, passes it through
 * ProcessQueryBuilder, optionally narrows it to given ids and materializes it. The public methods
 * then drop the rows CanView refuses and map the rest with ToInfo. ToPage orders the merged list
 * by the requested sort conditions, or newest first, and cuts out one page. Nothing is cached, so
 * each call reads the database afresh.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Pages;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Reads processes, their steps and the services for the overview and monitor pages. Running
    /// batches are rows of Processes; a finished batch is moved to StatsProcesses by the engine
    /// (ReportDataHandler.LogProcessStats), so the overview lists both. Every method creates its
    /// own context from the factory.
    /// </summary>
    public class ProcessQueryService : IProcessQueryService
    {
        /// <summary>
        /// A short-lived context is made per call and disposed when the method returns; every read
        /// is AsNoTracking or a projection, so the entities returned are detached snapshots.
        /// </summary>
        private readonly IDbContextFactory<SqlDbContext> _factory;

        public ProcessQueryService(IDbContextFactory<SqlDbContext> factory)
        {
            _factory = factory;
        }

        /// <summary>
        /// The filter string is one term searched across all fields.
        /// </summary>
        public Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, string filterString, int page, int pageSize, List<int> IdsToRefresh = null)
        {
            // An empty list means no filter. A blank or null term adds nothing, and a term is
            // trimmed, so "  inv " searches for "inv".
            var filters = new List<FilterCondition>();
            if (!string.IsNullOrWhiteSpace(filterString))
            {
                filters.Add(new FilterCondition(FilterCondition.Fields.All, filterString.Trim(), FilterCondition.Conditions.None));
            }

            // No sort conditions are passed, so ToPage falls back to the newest DateCreated first,
            // then the highest ProcessId.
            return GetAllExternalProcesses(cg, filters, null, page, pageSize, IdsToRefresh);
        }

        /// <summary>
        /// The running batches the user's claims allow (monitor).
        /// </summary>
        public async Task<PagedResult<ExternalProcessInfo>> GetAllExternalProcesses(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null)
        {
            using var context = await _factory.CreateDbContextAsync();
            // With no first step and ownOnly false, only the access label and the access users or
            // groups decide; who uploaded the batch does not matter here.
            var items = (await LoadProcesses(context, cg, filterConditions, IdsToRefresh))
                .Where(p => CanView(cg, p.WorkflowId, p.AccessLabel, p.AccessUsers, p.AccessGroups, null, false))
                .Select(ToInfo);

            return ToPage(items, sortConditions, page, pageSize);
        }

        /// <summary>
        /// The user's running and finished batches (overview). Without ViewAllProcesses on its
        /// workflow, a batch uploaded by another user is left out.
        /// </summary>
        public async Task<PagedResult<ExternalProcessInfo>> GetUserProcessOverview(ClaimsGroup cg, List<FilterCondition> filterConditions, List<SortCondition> sortConditions, int page, int pageSize, List<int> IdsToRefresh = null)
        {
            using var context = await _factory.CreateDbContextAsync();
            // The first step by Id, as an (ActivityName, User) pair, lets CanView hide batches
            // uploaded by other users. A batch with no steps passes null and is not hidden for
            // that reason. ToList is needed because finished batches are appended below.
            var items = (await LoadProcesses(context, cg, filterConditions, IdsToRefresh))
                .Where(p => CanView(cg, p.WorkflowId, p.AccessLabel, p.AccessUsers, p.AccessGroups, p.ProcessSteps?.OrderBy(s => s.Id).Select(s => ((string ActivityName, string User)?)(s.ActivityName, s.User)).FirstOrDefault(), true))
                .Select(ToInfo)
                .ToList();

            // Finished batches are read separately, untracked, with the related rows that the
            // StatsProcess overload of ToInfo reads.
            IQueryable<StatsProcess> stats = context.StatsProcesses
                .AsNoTracking()
                .Include(p => p.Account)
                .Include(p => p.Workflow)
                .Include(p => p.ImportedObject)
                .Include(p => p.StatsProcessSteps);
            stats = ProcessQueryBuilder.BuildUserProcessStatsOverviewQuery(context, stats, cg, filterConditions);
            // This is the same id restriction that LoadProcesses applies, so a refresh returns
            // only those ids from both tables; an empty list matches nothing.
            if (IdsToRefresh != null)
            {
                stats = stats.Where(p => IdsToRefresh.Contains(p.Id));
            }
            // Stats rows must also pass the project, account and workflow claim checks in memory
            // before the same CanView rule; a row failing any check is dropped and not counted.
            items.AddRange((await stats.ToListAsync())
                .Where(p => cg.HasProject(p.ProjectId) && cg.HasAccount(p.AccountId) && cg.HasWorkflow(p.WorkflowId)
                            && CanView(cg, p.WorkflowId, p.AccessLabel, p.AccessUsers, p.AccessGroups, p.StatsProcessSteps?.OrderBy(s => s.Id).Select(s => ((string ActivityName, string User)?)(s.ActivityName, s.User)).FirstOrDefault(), true))
                .Select(ToInfo));

            // Running and finished batches are sorted and paged as one list, so a page can mix
            // both and TotalRecords counts both.
            return ToPage(items, sortConditions, page, pageSize);
        }

        /// <summary>
        /// The next batch waiting in the given module that the user may open and has not had yet;
        /// 0 when there is none. The highest priority goes first, then the oldest.
        /// </summary>
        public async Task<int> GetNextProcess(ClaimsGroup cg, ActivityTypes activityType, List<FilterCondition> processFilter, List<int> processedIds)
        {
            using var context = await _factory.CreateDbContextAsync();
            // A null list becomes empty so the Contains check below works.
            processedIds ??= new List<int>();
            // Only a stopped batch whose activity is waiting or in issue can be opened
            // (BatchLoadService.LoadBatchExternal).
            var next = (await LoadProcesses(context, cg, processFilter, null))
                .Where(p => p.ActivityType == activityType && p.ProcessState == ProcessStates.Validating
                            && (p.ActivityState == ActivityStates.Suspended || p.ActivityState == ActivityStates.Error)
                            && !processedIds.Contains(p.Id)
                            && CanView(cg, p.WorkflowId, p.AccessLabel, p.AccessUsers, p.AccessGroups, null, false))
                .OrderByDescending(p => p.Priority)
                .ThenBy(p => p.Id)
                .FirstOrDefault();

            // No candidate is reported as 0.
            return next?.Id ?? 0;
        }

        public async Task<List<int>> GetAllProcessesbyGroupId(ClaimsGroup cg, Guid groupId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Everything the claims group's query yields is loaded, then narrowed to the group id
            // and CanView in memory; the ids keep the load order, with no explicit sort.
            return (await LoadProcesses(context, cg, null, null))
                .Where(p => p.GroupId == groupId && CanView(cg, p.WorkflowId, p.AccessLabel, p.AccessUsers, p.AccessGroups, null, false))
                .Select(p => p.Id)
                .ToList();
        }

        public async Task<IEnumerable<ProcessStep>> GetAllProcessStepsDesc(int processId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // An unknown process id gives an empty list.
            return await context.ProcessSteps.AsNoTracking()
                .Where(p => p.Process.Id == processId)
                .OrderByDescending(p => p.Id)
                .ToListAsync();
        }

        /// <summary>
        /// The steps a batch can be rolled back to: those that stored the batch's state
        /// (ReportDataHandler.GetStoredBatchStates), newest first.
        /// </summary>
        public async Task<IEnumerable<ProcessStep>> GetAllRollbackSteps(int processId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Monitor steps and steps without an ObjectPath are left out. HasStoredBatchStates in
            // ToInfo uses the same test, so change both together to keep the rollback flag and
            // this list in agreement.
            return await context.ProcessSteps.AsNoTracking()
                .Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.ModuleMonitor && !string.IsNullOrEmpty(p.ObjectPath))
                .OrderByDescending(p => p.Id)
                .ToListAsync();
        }

        /// <summary>
        /// The log folder of the service that runs the batch.
        /// </summary>
        public async Task<string> GetProcessLogFolder(int processId)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Null when no process has this id.
            return await context.Processes
                .Where(p => p.Id == processId)
                .Select(p => p.Service.LogFolder)
                .FirstOrDefaultAsync();
        }

        public async Task<List<Common.Structures.Services>> GetAllServices()
        {
            using var context = await _factory.CreateDbContextAsync();
            // Each service comes with its ActivatedProject, and the list is not filtered by
            // claims.
            return await context.Services.AsNoTracking().Include(p => p.ActivatedProject).ToListAsync();
        }

        public ProcessStates? GetProcessStateFromActivityName(string activityName)
        {
            // The match ignores case, so "validating" gives ProcessStates.Validating, while a
            // null, empty or unmatched name gives null. Enum.TryParse also accepts numeric text,
            // so a string of digits parses even when no member has that value.
            return Enum.TryParse<ProcessStates>(activityName, true, out var state) ? state : null;
        }

        public ActivityTypes? GetActivityTypeFromActivityName(string activityName)
        {
            // Same rules as the state lookup, applied to ActivityTypes.
            return Enum.TryParse<ActivityTypes>(activityName, true, out var type) ? type : null;
        }

        private static async Task<List<Process>> LoadProcesses(SqlDbContext context, ClaimsGroup cg, List<FilterCondition> filterConditions, List<int> ids)
        {
            // Steps, account, workflow, imported object and service are loaded with each process
            // because ToInfo reads them; one left out would read as null, and its mapped fields
            // would fall back to empty or default values.
            IQueryable<Process> query = context.Processes
                .AsNoTracking()
                .Include(p => p.Account)
                .Include(p => p.Workflow)
                .Include(p => p.ImportedObject)
                .Include(p => p.Service)
                .Include(p => p.ProcessSteps);
            // The builder receives the claims group and the filter conditions; a null list is
            // passed on as it is, as GetAllProcessesbyGroupId does.
            query = ProcessQueryBuilder.BuildUserProcessOverviewQuery(context, query, cg, filterConditions);
            if (ids != null)
            {
                // A null list means no restriction; an empty list matches no rows.
                query = query.Where(p => ids.Contains(p.Id));
            }

            // The whole filtered result is materialized, and the claim checks, sorting and paging
            // all happen afterward in memory, so cost grows with every row the query returns.
            return await query.ToListAsync();
        }

        /// <summary>
        /// The checks that BatchLoadService makes before a batch is opened. For the user's own
        /// overview, a batch first uploaded by someone else is hidden unless the user may view all.
        /// </summary>
        private static bool CanView(ClaimsGroup cg, int? workflowId, string accessLabel, string accessUsers, string accessGroups,
            (string ActivityName, string User)? firstStep, bool ownOnly)
        {
            // Both the access label for the workflow and the access users or groups must pass;
            // failing either hides the batch whatever ownOnly says.
            if (!cg.HasAccessLabel(accessLabel, workflowId) || !cg.IsInAccessUsersOrGroups(accessUsers, accessGroups))
            {
                return false;
            }

            // With ownOnly, the batch stays visible if the user holds A_ViewAllUsers for its
            // workflow, if the first step is not named "Upload" (a missing step counts as not
            // "Upload"), or if the first step's user after its last '|' equals the display name,
            // ignoring case: "HOST|userA" matches "USERA". A null user matches no one. "Upload" is
            // the name of ActivityNames.Upload.
            return !ownOnly || cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, workflowId)
                   || firstStep?.ActivityName != "Upload"
                   || cg.UserDisplayName.Equals(firstStep?.User?.Split('|').LastOrDefault(), StringComparison.OrdinalIgnoreCase);
        }

        private static ExternalProcessInfo ToInfo(Process p)
        {
            // Steps go in Id order, and a null collection becomes empty, so the lookups below give
            // null or false instead of throwing.
            var steps = p.ProcessSteps?.OrderBy(s => s.Id).ToList() ?? new List<ProcessStep>();
            // The last non-monitor step sets the activity name and the document counts, and the
            // last step of any kind is used when all are monitor steps; for three steps where only
            // the third is ModuleMonitor, the second is used. With no steps, the name falls back
            // to NextActivityName and the counts to 0.
            var last = steps.LastOrDefault(s => s.ActivityType != ActivityTypes.ModuleMonitor) ?? steps.LastOrDefault();
            // User falls back to LastActiveUser when LastUser finds none. UserCreation is the
            // first step's user after its last '|'. Missing start or update times become
            // DateTime.MinValue. CanUserProcess is false only while the activity is Processing.
            return new ExternalProcessInfo
            {
                Process = p,
                ProcessId = p.Id,
                ParentProcessId = p.ParentProcessId,
                Priority = p.Priority,
                ExternalProcessObjectPath = p.ExternalProcessObjectPath,
                ActivityType = p.ActivityType,
                HasStoredBatchStates = steps.Any(s => s.ActivityType != ActivityTypes.ModuleMonitor && !string.IsNullOrEmpty(s.ObjectPath)),
                ActivityName = last?.ActivityName ?? p.NextActivityName,
                NextActivityId = p.NextActivityId,
                Account = p.Account?.Name ?? "",
                Workflow = p.Workflow?.Name ?? "",
                AccessLabel = p.AccessLabel ?? "",
                AccessUsers = p.AccessUsers,
                AccessGroups = p.AccessGroups,
                User = LastUser(steps.Select(s => s.User)) ?? p.LastActiveUser,
                UserCreation = steps.FirstOrDefault()?.User?.Split('|').LastOrDefault(),
                ExternalProcessNote = p.ProcessNote,
                ProcessTag1 = p.ProcessTag1 ?? "",
                ProcessTag2 = p.ProcessTag2 ?? "",
                ProcessTag3 = p.ProcessTag3 ?? "",
                ProcessTag4 = p.ProcessTag4 ?? "",
                ProcessTag5 = p.ProcessTag5 ?? "",
                ProcessTagDescription = p.ProcessTagDescription ?? "",
                ProcessServer = p.Service?.HostName,
                ImportObjectType = p.ImportedObject?.ObjectType ?? ImportObjectTypes.Unknown,
                DocumentCount = last?.DocCountEnd ?? 0,
                DocumentCountError = last?.DocCountErrEnd ?? 0,
                ActivityState = p.ActivityState,
                ProcessState = p.ProcessState,
                DateCreated = p.StartProcessTime ?? DateTime.MinValue,
                ProcessEndTime = p.EndProcessTime,
                Version = p.Version,
                LastUpdateTime = p.LastUpdateTime ?? DateTime.MinValue,
                IsExternalActivityFinished = p.IsExternalActivityFinished,
                CanUserProcess = p.ActivityState != ActivityStates.Processing,
                From = p.ImportedObject?.From ?? "",
                To = p.ImportedObject?.To ?? "",
                Subject = p.ImportedObject?.Subject ?? "",
                FileName = p.ImportedObject?.Name ?? "",
                SourceMailFolder = p.SrcMailFolder,
                ProcessingMailFolder = p.ProcMailFolder,
                MailFolder = p.DestMailFolder
            };
        }

        private static ExternalProcessInfo ToInfo(StatsProcess p)
        {
            // Counts come from the batch's own DocCount and DocCountError, not from the steps.
            // ActivityType and ActivityName come from the last step by Id, and are Other and null
            // when there are no steps.
            var steps = p.StatsProcessSteps?.OrderBy(s => s.Id).ToList() ?? new List<StatsProcessStep>();
            // ActivityState is fixed to Completed and IsExternalActivityFinished to true; Process,
            // Priority, Version, LastUpdateTime and ProcessServer are not set here.
            return new ExternalProcessInfo
            {
                ProcessId = p.Id,
                ActivityType = steps.LastOrDefault()?.ActivityType ?? ActivityTypes.Other,
                ActivityName = steps.LastOrDefault()?.ActivityName,
                Account = p.Account?.Name ?? "",
                Workflow = p.Workflow?.Name ?? "",
                AccessLabel = p.AccessLabel ?? "",
                AccessUsers = p.AccessUsers,
                AccessGroups = p.AccessGroups,
                User = LastUser(steps.Select(s => s.User)) ?? p.LastActiveUser,
                UserCreation = steps.FirstOrDefault()?.User?.Split('|').LastOrDefault(),
                ExternalProcessNote = p.ProcessNote,
                ProcessTag1 = p.ProcessTag1 ?? "",
                ProcessTag2 = p.ProcessTag2 ?? "",
                ProcessTag3 = p.ProcessTag3 ?? "",
                ProcessTag4 = p.ProcessTag4 ?? "",
                ProcessTag5 = p.ProcessTag5 ?? "",
                ProcessTagDescription = p.ProcessTagDescription ?? "",
                ImportObjectType = p.ImportedObject?.ObjectType ?? ImportObjectTypes.Unknown,
                DocumentCount = p.DocCount,
                DocumentCountError = p.DocCountError,
                ActivityState = ActivityStates.Completed,
                ProcessState = p.ProcessState,
                DateCreated = p.StartProcessTime ?? DateTime.MinValue,
                ProcessEndTime = p.EndProcessTime,
                IsExternalActivityFinished = true,
                IsDownloadable = p.ProcessResultCanDownload,
                ProcessResultPath = p.ProcessResultPath,
                From = p.ImportedObject?.From ?? "",
                To = p.ImportedObject?.To ?? "",
                Subject = p.ImportedObject?.Subject ?? "",
                FileName = p.ImportedObject?.Name ?? ""
            };
        }

        /// <summary>
        /// The last person who worked on the batch: service steps ("host\Service_n") are skipped,
        /// and of "a|b" the part after the last '|' is the user.
        /// </summary>
        private static string LastUser(IEnumerable<string> users)
        {
            // Takes the last non-null user that does not contain "Service_" anywhere and returns
            // its part after the last '|', or the whole text when there is no '|'. For
            // "HOST|userA", "srv\Service_2", "HOST|userB", "srv\Service_1" it returns "userB".
            // Input that is empty or holds only service users gives null.
            return users.LastOrDefault(u => u != null && !u.Contains("Service_"))?.Split('|').Last();
        }

        private static PagedResult<ExternalProcessInfo> ToPage(IEnumerable<ExternalProcessInfo> items, List<SortCondition> sortConditions, int page, int pageSize)
        {
            // A page or page size below 1 is raised to 1, so page 0 returns the first page and a
            // page size of 0 cannot divide by zero below.
            page = Math.Max(page, 1);
            pageSize = Math.Max(pageSize, 1);

            IOrderedEnumerable<ExternalProcessInfo> sorted = null;
            // The first condition starts the order and each later one breaks ties, in list order;
            // a null or empty list means no condition.
            foreach (var sort in sortConditions ?? new List<SortCondition>())
            {
                // A field with no key of its own in SortKey sorts by ProcessId.
                Func<ExternalProcessInfo, object> key = SortKey(sort.FieldName);
                sorted = sorted == null
                    ? (sort.Descending ? items.OrderByDescending(key) : items.OrderBy(key))
                    : (sort.Descending ? sorted.ThenByDescending(key) : sorted.ThenBy(key));
            }

            // Default order when no sort condition is given: the newest DateCreated first, with
            // ties going to the highest ProcessId.
            var list = (sorted ?? items.OrderByDescending(p => p.DateCreated).ThenByDescending(p => p.ProcessId)).ToList();
            // For 45 items, pageSize 20 and page 3, it skips 40 and takes 5, and TotalPages =
            // ceiling(45 / 20) = 3. A page past the end gives empty Items with the totals
            // unchanged.
            return new PagedResult<ExternalProcessInfo>
            {
                Items = list.Skip((page - 1) * pageSize).Take(pageSize).ToList(),
                TotalRecords = list.Count,
                TotalPages = (int)Math.Ceiling(list.Count / (double)pageSize)
            };
        }

        /// <summary>
        /// Keys are boxed to object and compared with the default comparer, so enums such as
        /// ActivityState sort by numeric value, not by label, and null strings come first in
        /// ascending order. ImportObjectType and TypeString share one key, and any other field,
        /// such as All, sorts by ProcessId.
        /// </summary>
        private static Func<ExternalProcessInfo, object> SortKey(FilterCondition.Fields field) => field switch
        {
            FilterCondition.Fields.ActivityName => p => p.ActivityName,
            FilterCondition.Fields.ProcessTag1 => p => p.ProcessTag1,
            FilterCondition.Fields.ProcessTag2 => p => p.ProcessTag2,
            FilterCondition.Fields.ProcessTag3 => p => p.ProcessTag3,
            FilterCondition.Fields.ProcessTag4 => p => p.ProcessTag4,
            FilterCondition.Fields.ProcessTag5 => p => p.ProcessTag5,
            FilterCondition.Fields.Note => p => p.ExternalProcessNote,
            FilterCondition.Fields.Account => p => p.Account,
            FilterCondition.Fields.Workflow => p => p.Workflow,
            FilterCondition.Fields.ProcessTagDesc => p => p.ProcessTagDescription,
            FilterCondition.Fields.ImportObjectType or FilterCondition.Fields.TypeString => p => p.ImportObjectType,
            FilterCondition.Fields.ActivityState => p => p.ActivityState,
            FilterCondition.Fields.User => p => p.User,
            FilterCondition.Fields.Priority => p => p.Priority,
            FilterCondition.Fields.AccessLabel => p => p.AccessLabel,
            FilterCondition.Fields.ProcessState => p => p.ProcessState,
            FilterCondition.Fields.DateCreated => p => p.DateCreated,
            _ => p => p.ProcessId
        };
    }
}
