/*
 * Searches and pages process statistics records for a reporting view, and reads or updates single
 * processes, using the caller's claims to decide what is visible. Each method opens its own
 * short-lived database context from the injected factory, so no context or tracked entity is
 * shared between calls. The search narrows rows in the database by the supplied filters and by the
 * caller's allowed projects, accounts and workflows. It then re-checks access labels, access users
 * or groups and ownership in memory before paging. Single-process methods load the process, throw
 * when it is absent, and run the shared access check before reading steps or recording a download
 * step.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Portal.Data;
using Brateria.Enterprise.Portal.Data.Reporting;
using Brateria.Enterprise.Structures.DbContexts;
using System.IO.Compression;

namespace Brateria.Enterprise.Portal.Services
{
    public class ReportingService
    {
        /// <summary>
        /// Each method creates a context from this factory and disposes it when the method returns.
        /// </summary>
        private readonly IDbContextFactory<SqlDbContext> _factory;
        private readonly ILogger _logger;

        public ReportingService(IDbContextFactory<SqlDbContext> factory, ILogger<SecurityService> logger)
        {
            _factory = factory;
            _logger = logger;
        }

        /// <summary>
        /// Throws AccessDeniedException at the first failing check, in the order account, workflow,
        /// project. A null WorkflowId skips the workflow check, while a null account or project id
        /// is still passed to the claims group, whose answer decides. The process id only appears
        /// in the messages.
        /// </summary>
        private static void EnsureStatsProcessAccess(ClaimsGroup cg, StatsProcess proc, int processId)
        {
            if (!cg.HasAccount(proc.AccountId))
            {
                throw new AccessDeniedException($"User is not allowed to access process {processId} with account Id {proc.AccountId?.ToString() ?? "<null>"}");
            }

            if (proc.WorkflowId != null && !cg.HasWorkflow(proc.WorkflowId))
            {
                throw new AccessDeniedException($"User is not allowed to access process {processId} with workflow Id {proc.WorkflowId}");
            }

            if (!cg.HasProject(proc.ProjectId))
            {
                throw new AccessDeniedException($"User is not allowed to access process {processId} with project Id {proc.ProjectId?.ToString() ?? "<null>"}");
            }
        }

        /// <summary>
        /// Returns one page of matching processes, newest start time first. A null criteria object,
        /// or one with no filter set, returns an empty result without touching the database, so a
        /// blank search never lists everything. Page and pageSize below 1 are raised to 1. Paging
        /// runs on the in-memory list that survives the checks further down, so TotalRecords counts
        /// only processes the caller may see.
        /// </summary>
        internal async Task<PagedResult<ExternalProcessInfo>> SearchStatsProcesses(ClaimsGroup cg, ReportingGeneralSearchCriteria criteria, int page, int pageSize)
        {
            if (criteria == null || !criteria.HasAnyFilter())
            {
                return new PagedResult<ExternalProcessInfo>
                {
                    Items = [],
                    TotalRecords = 0,
                    TotalPages = 0
                };
            }

            page = Math.Max(page, 1);
            pageSize = Math.Max(pageSize, 1);

            using var context = await _factory.CreateDbContextAsync();

            // The includes are needed because the mapping below reads account, workflow and
            // imported-object fields and every step. Nothing here is saved, so no tracking is
            // needed.
            IQueryable<StatsProcess> query = context.StatsProcesses
                .AsNoTracking()
                .Include(p => p.Account)
                .Include(p => p.Workflow)
                .Include(p => p.ImportedObject)
                .Include(p => p.StatsProcessSteps);

            if (criteria.ProcessId.HasValue)
            {
                int processId = criteria.ProcessId.Value;
                query = query.Where(p => p.Id == processId);
            }

            if (!string.IsNullOrWhiteSpace(criteria.Description))
            {
                // Case and every space are ignored on both sides, so an input of " Invoice  Batch
                // 7" and a stored "invoice batch7" both become "invoicebatch7" and match.
                string description = NormalizeDescriptionSearchValue(criteria.Description);
                query = query.Where(p =>
                    p.ProcessTagDescription != null &&
                    p.ProcessTagDescription.ToLower().Replace(" ", "").Contains(description));
            }

            if (!string.IsNullOrWhiteSpace(criteria.From))
            {
                // From, To, Subject, workflow and account filters compare a lower-cased column
                // against the trimmed, lower-cased input as a substring match.
                string from = NormalizeContainsSearchValue(criteria.From);
                query = query.Where(p =>
                    p.ImportedObject != null &&
                    p.ImportedObject.From != null &&
                    p.ImportedObject.From.ToLower().Contains(from));
            }

            if (!string.IsNullOrWhiteSpace(criteria.To))
            {
                string to = NormalizeContainsSearchValue(criteria.To);
                query = query.Where(p =>
                    p.ImportedObject != null &&
                    p.ImportedObject.To != null &&
                    p.ImportedObject.To.ToLower().Contains(to));
            }

            if (!string.IsNullOrWhiteSpace(criteria.Subject))
            {
                string subject = NormalizeContainsSearchValue(criteria.Subject);
                query = query.Where(p =>
                    p.ImportedObject != null &&
                    p.ImportedObject.Subject != null &&
                    p.ImportedObject.Subject.ToLower().Contains(subject));
            }

            if (!string.IsNullOrWhiteSpace(criteria.FileName))
            {
                string fileName = NormalizeContainsSearchValue(criteria.FileName);

                // Names only match for the four file-like import types. IsFileImportObject checks
                // the same set to decide whether FileName is filled in the output, so the two
                // lists must stay in step.
                query = query.Where(p =>
                    p.ImportedObject != null &&
                    p.ImportedObject.Name != null &&
                    p.ImportedObject.Name.ToLower().Contains(fileName) &&
                    (
                        p.ImportedObject.ObjectType == ImportObjectTypes.File ||
                        p.ImportedObject.ObjectType == ImportObjectTypes.Ews ||
                        p.ImportedObject.ObjectType == ImportObjectTypes.Ftp ||
                        p.ImportedObject.ObjectType == ImportObjectTypes.FileGroupApi
                    ));
            }

            if (!string.IsNullOrWhiteSpace(criteria.Workflow))
            {
                string workflow = NormalizeContainsSearchValue(criteria.Workflow);
                query = query.Where(p =>
                    p.Workflow != null &&
                    p.Workflow.Name.ToLower().Contains(workflow));
            }

            if (!string.IsNullOrWhiteSpace(criteria.Account))
            {
                string account = NormalizeContainsSearchValue(criteria.Account);
                query = query.Where(p =>
                    p.Account != null &&
                    p.Account.Name.ToLower().Contains(account));
            }

            if (criteria.StartProcessTime.HasValue)
            {
                // The time of day is dropped, so the whole start day is included.
                DateTime start = criteria.StartProcessTime.Value.Date;
                query = query.Where(p => p.StartProcessTime >= start);
            }

            if (criteria.EndProcessTime.HasValue)
            {
                // The end bound is exclusive at the next midnight: an end of the 5th at 14:00
                // keeps processes that started before 00:00 on the 6th, which covers the whole
                // 5th.
                DateTime end = criteria.EndProcessTime.Value.Date.AddDays(1);
                query = query.Where(p => p.StartProcessTime < end);
            }

            // When the claims group does not grant id -1, rows are limited to the listed ids and
            // rows with a null id are dropped. Otherwise no restriction is added here. The same
            // pattern follows for accounts and workflows.
            if (!cg.HasProject(-1))
            {
                query = query.Where(p => p.ProjectId != null && cg.AllowedProjects.Contains(p.ProjectId.Value));
            }

            if (!cg.HasAccount(-1))
            {
                query = query.Where(p => p.AccountId != null && cg.AllowedAccounts.Contains(p.AccountId.Value));
            }

            if (!cg.HasWorkflow(-1))
            {
                // The ids are copied into a plain list so the filter compares ids rather than
                // workflow objects.
                var allowedWorkflowIds = cg.AllowedWorkflows.Select(w => w.Id).ToList();
                query = query.Where(p => p.WorkflowId != null && allowedWorkflowIds.Contains(p.WorkflowId.Value));
            }

            var dbItems = await query
                .OrderByDescending(p => p.StartProcessTime)
                .ToListAsync();

            var matching = new List<ExternalProcessInfo>();

            foreach (var db in dbItems)
            {
                // Besides repeating the project, account and workflow checks per row, this applies
                // the access-label and access user or group rules, which are evaluated only in
                // memory.
                if (!cg.HasAccessLabel(db.AccessLabel, db.WorkflowId) ||
                    !cg.IsInAccessUsersOrGroups(db.AccessUsers, db.AccessGroups) ||
                    !cg.HasProject(db.ProjectId) ||
                    !cg.HasAccount(db.AccountId) ||
                    !cg.HasWorkflow(db.WorkflowId))
                {
                    continue;
                }

                // Ordering by Id makes the first step the creating step and the last step the most
                // recent one.
                var steps = db.StatsProcessSteps.OrderBy(p => p.Id).ToList();

                var firstStep = steps.FirstOrDefault();
                // Without the view-all-users claim for this workflow, a process with no steps is
                // hidden. So is one whose first step is an Upload by someone else. The owner is
                // the text after the last '|' ("A|B" gives "B"), compared ignoring case. First
                // steps with any other activity name stay visible.
                if (!cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, db.WorkflowId))
                {
                    if (firstStep == null)
                        continue;

                    var owner = firstStep.User?.Split('|')?.LastOrDefault();
                    if (!cg.UserDisplayName.Equals(owner, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(firstStep.ActivityName, nameof(ActivityNames.Upload), StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }
                }

                // The displayed user comes from the latest step whose User does not contain
                // "Service_". It is null when no such step exists.
                var lastStep = steps.LastOrDefault(p => p.User != null && !p.User.Contains("Service_"));

                var user = lastStep?.User?.Split('|').Last();

                // The note shown is taken from the latest non-service step of type
                // StoredProcedure, or is null when none exists.
                var externalProcessNote = steps
                    .LastOrDefault(p =>
                        p.User != null &&
                        !p.User.Contains("Service_") &&
                        (p.ActivityType == ActivityTypes.StoredProcedure))
                    ?.Note;

                // Null text fields become empty strings and a missing start time becomes
                // DateTime.MinValue. ActivityState is always Completed, and ActivityName is the
                // process state's name.
                matching.Add(new ExternalProcessInfo
                {
                    Account = db.Account?.Name ?? "",
                    Workflow = db.Workflow?.Name ?? "",
                    AccessLabel = db.AccessLabel ?? "",
                    ProcessResultPath = db.ProcessResultPath,
                    ProcessId = db.Id,
                    User = user,
                    UserCreation = firstStep?.User?.Split('|').LastOrDefault(),
                    DateCreated = db.StartProcessTime ?? DateTime.MinValue,
                    ProcessEndTime = db.EndProcessTime,
                    ProcessState = db.ProcessState,
                    ActivityName = db.ProcessState.ToString(),
                    ActivityState = ActivityStates.Completed,
                    ImportObjectType = db.ImportedObject?.ObjectType ?? ImportObjectTypes.Unknown,
                    ProcessTag1 = db.ProcessTag1 ?? "",
                    ProcessTag2 = db.ProcessTag2 ?? "",
                    ProcessTag3 = db.ProcessTag3 ?? "",
                    ProcessTag4 = db.ProcessTag4 ?? "",
                    ProcessTag5 = db.ProcessTag5 ?? "",
                    ProcessTagDescription = db.ProcessTagDescription ?? "",
                    From = db.ImportedObject?.From ?? "",
                    To = db.ImportedObject?.To ?? "",
                    Subject = db.ImportedObject?.Subject ?? "",
                    FileName = IsFileImportObject(db.ImportedObject)
                        ? db.ImportedObject?.Name ?? ""
                        : "",
                    DocumentCount = db.DocCount,
                    DocumentCountError = db.DocCountError,
                    ExternalProcessNote = externalProcessNote,
                    IsDownloadable = db.ProcessResultCanDownload
                });
            }

            int total = matching.Count;
            // For example, 23 visible matches with pageSize 10 give 3 pages, and page 3 skips 20
            // and takes the last 3. A page past the end returns no items but the same totals.
            int totalPages = (int)Math.Ceiling(total / (double)pageSize);

            var items = matching
                .Skip((page - 1) * pageSize)
                .Take(pageSize)
                .ToList();

            return new PagedResult<ExternalProcessInfo>
            {
                Items = items,
                TotalRecords = total,
                TotalPages = totalPages
            };
        }

        /// <summary>
        /// Callers pass only values already checked for null or whitespace, so Trim runs on a
        /// non-null string.
        /// </summary>
        private static string NormalizeContainsSearchValue(string value)
        {
            return value.Trim().ToLower();
        }

        private static string NormalizeDescriptionSearchValue(string value)
        {
            return NormalizeContainsSearchValue(value).Replace(" ", "");
        }

        private static bool IsFileImportObject(ImportedObject? importedObject)
        {
            return importedObject?.ObjectType == ImportObjectTypes.File ||
                   importedObject?.ObjectType == ImportObjectTypes.Ews ||
                   importedObject?.ObjectType == ImportObjectTypes.Ftp ||
                   importedObject?.ObjectType == ImportObjectTypes.FileGroupApi;
        }

        /// <summary>
        /// Returns the log folder of the project linked to the process, or null when no process has
        /// that id.
        /// </summary>
        internal async Task<string?> GetStatsProcessLogFolder(int processId)
        {
            using var context = _factory.CreateDbContext();

            return await context.StatsProcesses
                .Where(p => p.Id == processId)
                .Select(p => p.Project.LogFolder)
                .FirstOrDefaultAsync();
        }

        /// <summary>
        /// Throws ResourceNotFoundException when the id is unknown and AccessDeniedException when
        /// the claims check fails. Otherwise it returns every step of the process, highest Id
        /// first.
        /// </summary>
        internal async Task<IEnumerable<StatsProcessStep>?> GetAllStatsProcessStepsDesc(ClaimsGroup cg, int processId)
        {
            using var context = _factory.CreateDbContext();

            var dbProcess = await context.StatsProcesses
                .Where(p => p.Id == processId)
                .OrderBy(p => p.Id)
                .FirstOrDefaultAsync() ?? throw new ResourceNotFoundException($"Process with ID '{processId}' cannot be found");

            EnsureStatsProcessAccess(cg, dbProcess, processId);

            dbProcess.ProcessResultRemovedByUser = null;
            dbProcess.ProcessResultRemovedTime = null;
            dbProcess.ProcessResultCanDownload = !string.IsNullOrWhiteSpace(dbProcess.ProcessResultPath);

            var dbSteps = await context.StatsProcessSteps
                .Where(p => p.StatsProcess.Id == processId)
                .OrderByDescending(p => p.Id)
                .ToListAsync();

            return dbSteps;
        }

        /// <summary>
        /// Clears the removal markers and marks the result downloadable only when the result path
        /// is not blank. It appends a completed Reporting step naming the caller, saves, and
        /// returns the stored path, which may be blank.
        /// </summary>
        internal async Task<string> EnableDownload(ClaimsGroup cg, int processId)
        {
            using var context = _factory.CreateDbContext();

            var dbProcess = await context.StatsProcesses
                .Where(p => p.Id == processId)
                .OrderBy(p => p.Id)
                .FirstOrDefaultAsync() ?? throw new ResourceNotFoundException($"Process with ID '{processId}' cannot be found");

            EnsureStatsProcessAccess(cg, dbProcess, processId);

            dbProcess.ProcessResultRemovedByUser = null;
            dbProcess.ProcessResultRemovedTime = null;
            dbProcess.ProcessResultCanDownload = !string.IsNullOrWhiteSpace(dbProcess.ProcessResultPath);

            // One timestamp is used for both start and end, so the step records zero duration.
            var now = DateTime.Now;
            dbProcess.StatsProcessSteps.Add(new StatsProcessStep
            {
                ActivityName = "Reporting",
                ActivityType = ActivityTypes.DownloadResult,
                Note = $"[Download enabled by {cg.UserDisplayName}]",
                StartProcessTime = now,
                EndProcessTime = now,
                State = ActivityStates.Completed,
                User = cg.UserDisplayName
            });

            // A single save stores the flag changes and the new step together.
            context.SaveChanges();

            return dbProcess.ProcessResultPath;
        }
    }
}
