/*
 * Opens processes for a user working in a review, zone-selection or validation module, and handles
 * result downloads, stats deletion and reprocessing of an API batch. Each public method makes its
 * own short-lived SqlDbContext from the injected factory, loads what it needs, checks the caller's
 * ClaimsGroup where it takes one, changes tracked entities and saves. Both load methods select
 * processes the same way and run the same access and state checks in the same order.
 * LoadBatchExternal stops at the first failure, while LoadBatchExternalMulti records a failure per
 * process and keeps going.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Security;
using Brateria.Enterprise.Structures.DbContexts;
using System.Linq;
using System.Net.Http.Headers;
using System.Security.AccessControl;
using System.Xml.Linq;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Stateless apart from the context factory, so calls don't share a tracked context and one
    /// call's unsaved changes never reach another call.
    /// </summary>
    public class BatchLoadService : IBatchLoadService
    {
        #region #1 Private Resources
        /// <summary>
        /// Source of a new SqlDbContext for each method call. Each context is disposed when its
        /// method returns.
        /// </summary>
        private readonly IDbContextFactory<SqlDbContext> _factory;
        #endregion

        public BatchLoadService(IDbContextFactory<SqlDbContext> factory)
        {
            _factory = factory;
        }

        #region #2 External methods
        /// <summary>
        /// Claims one process for a module session. It loads the process for the module given by
        /// activityType and runs the access checks. It requires the process to be Validating and
        /// Suspended or in Error, appends a Processing step, saves, and returns the process. It
        /// returns null on a concurrency conflict. StateLockedException and
        /// StateOutOfSynchException pass through unchanged, and any other failure comes back as
        /// PortalDataException.
        /// </summary>
        public async Task<Process> LoadBatchExternal(ClaimsGroup cg, int processId, DateTime timestamp, ActivityTypes activityType)
        {
            using var context = await _factory.CreateDbContextAsync();
            try
            {
                Process? proc = default(Process?);

                string defUploadDone = "";
                // Each module accepts a process of its own activity type in any state, or of its
                // paired module type only while ProcessState is Validating. For example, a
                // DocReview call finds a ModuleDocReview process only if it is Validating.
                // defUploadDone becomes the ActivityName of the new step.
                switch (activityType)
                {
                    case ActivityTypes.DocReview:
                        proc = await context.Processes
                            .Where(p => p.Id == processId && ((int)p.ActivityType == (int)ActivityTypes.DocReview || ((int)p.ActivityType == (int)ActivityTypes.ModuleDocReview && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .FirstOrDefaultAsync();

                        defUploadDone = "Document Review Module";
                        break;

                    case ActivityTypes.ZoneSelection:
                        proc = await context.Processes
                            .Where(p => p.Id == processId && ((int)p.ActivityType == (int)ActivityTypes.ZoneSelection || ((int)p.ActivityType == (int)ActivityTypes.ModuleZoneSelection && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .FirstOrDefaultAsync();

                        defUploadDone = "ZoneSelection Module";
                        break;

                    // Validation is paired with ContentFilter rather than with a Module-prefixed
                    // type.
                    case ActivityTypes.Validation:
                        proc = await context.Processes
                            .Where(p => p.Id == processId && ((int)p.ActivityType == (int)ActivityTypes.Validation || ((int)p.ActivityType == (int)ActivityTypes.ContentFilter && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .FirstOrDefaultAsync();

                        defUploadDone = "Validation Module";
                        break;

                    // Types other than the three above are rejected before any query runs.
                    default:
                        throw new Exception($"Unhandled activity type: {activityType.ToString()}");
                }

                // Null means the id doesn't exist or the process doesn't match the module filter
                // above. The error message does not say which.
                if (proc == null)
                    throw new Exception($"Batch '{processId}' cannot be found or is not valid for this module");

                // The claim checks run in a fixed order: access label, access users/groups,
                // account, workflow, project. The first one that fails decides the message the
                // caller sees.
                if (!cg.HasAccessLabel(proc.AccessLabel, proc.WorkflowId))
                    throw new UnauthorizedAccessException($"User '{cg.UserDisplayName}' is not allowed to access process {proc.Id} with access label '{proc.AccessLabel}'");

                if (!cg.IsInAccessUsersOrGroups(proc.AccessUsers, proc.AccessGroups))
                    throw new UnauthorizedAccessException($"User '{cg.UserDisplayName}' is not allowed to access process {proc.Id} with defined access users or groups");

                if (!cg.HasAccount(proc.AccountId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with account Id {proc.AccountId.Value}");

                if (!cg.HasWorkflow(proc.WorkflowId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with workflow Id {proc.WorkflowId.Value}");

                if (!cg.HasProject(proc.ProjectId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with project Id {proc.ProjectId.Value}");

                // A caller without A_ViewAllUsers for this workflow is limited by who uploaded the
                // process. The check uses the first step the query returns for this process.
                if (!cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, proc.WorkflowId))
                {
                    var procStep = await context.ProcessSteps
                        .Where(p => p.Process.Id == processId)
                        .FirstAsync();

                    // The condition reduces to this: throw when that step's ActivityName is
                    // "Upload" and the last '|'-separated part of its User differs from the
                    // caller's display name, ignoring case. A step with any other ActivityName
                    // lets the caller through.
                    if (procStep == null
                        || !(cg.UserDisplayName.Equals(procStep.User?.Split('|').LastOrDefault(), StringComparison.OrdinalIgnoreCase) || !procStep.ActivityName.Equals("Upload")))
                    {
                        throw new Exception($"UnauthorizedAccessException '{processId}' was created by a different user and cannot be opened");
                    }
                }

                // Passes only when ProcessState is Validating and ActivityState is Suspended or
                // Error. A Validating process that is Processing or Completed therefore gets
                // StateLockedException.
                if (proc.ProcessState != ProcessStates.Validating || (proc.ActivityState != ActivityStates.Suspended && proc.ActivityState != ActivityStates.Error))
                    throw new StateLockedException();

                // Latest step by StartProcessTime, ignoring Other steps. Its end counts seed the
                // new step. FirstAsync throws if the process has no such step.
                var procStepLast = await context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.Other)
                    .OrderByDescending(p => p.StartProcessTime)
                    .FirstAsync();

                var procStepSeparator = await context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.Other && !p.Note.Equals("Connection lost")) // Do not include connection lost. It is only used as separator in the stats!
                    .OrderByDescending(p => p.StartProcessTime)
                    .FirstAsync();

                // Marking the process Processing makes the state check at 100 fail for any later
                // caller until the state changes again.
                proc.LastUpdateTime = timestamp;
                proc.ActivityState = ActivityStates.Processing;
                proc.LastActiveUser = cg.UserDisplayName;
                // Start and end counts are equal because the module session has not processed any
                // documents yet. ActivityId stays Guid.Empty here.
                proc.ProcessSteps.Add(new ProcessStep()
                {
                    DocCountStart = procStepLast.DocCountEnd,
                    DocCountEnd = procStepLast.DocCountEnd,
                    DocCountErrStart = procStepLast.DocCountErrEnd,
                    DocCountErrEnd = procStepLast.DocCountErrEnd,

                    ActivityName = defUploadDone,
                    ActivityType = activityType,
                    ActivityId = Guid.Empty,
                    StartProcessTime = timestamp,
                    State = ActivityStates.Processing,
                    User = cg.UserDisplayName,
                    ObjectPath = null,
                });

                // One save writes both the process changes and the new step. A concurrency
                // conflict here reaches the DbUpdateConcurrencyException handler.
                await context.SaveChangesAsync();

                // Set after the save, so this call does not store it. The caller gets it on the
                // returned object as the latest note other than "Connection lost".
                proc.ProcessNote = procStepSeparator.Note;

                return proc;
            }
            catch (Brateria.Enterprise.Common.Exceptions.StateOutOfSynchException)
            {
                throw;
            }
            catch (Brateria.Enterprise.Common.Exceptions.StateLockedException)
            {
                throw;
            }
            catch (DbUpdateConcurrencyException)
            {
                // On a concurrency conflict the caller gets null instead of a process.
                return null;
            }
            catch (Exception exc)
            {
                // Builds one message from the whole inner-exception chain. An outer "A" with one
                // inner exception B becomes "A\n\rInnerException: " followed by B.ToString().
                string excMessage = exc.Message;
                while (exc.InnerException != null)
                {
                    excMessage = excMessage + "\n\rInnerException: " + exc.InnerException?.ToString();
                    exc = exc.InnerException;
                }
                throw new PortalDataException(excMessage);
            }
        }

        /// <summary>
        /// Runs the same selection, checks and step creation as LoadBatchExternal for several ids,
        /// but a failing process doesn't stop the rest. Each process found gets one pair in the
        /// result: the process with null for success, or the process with the exception that
        /// rejected it. Ids not found or not matching the module filter get no pair. All accepted
        /// processes are saved together at the end.
        /// </summary>
        public async Task<List<KeyValuePair<Process, Exception>>> LoadBatchExternalMulti(ClaimsGroup cg, List<int> processIds, DateTime timestamp, ActivityTypes activityType)
        {
            using var context = await _factory.CreateDbContextAsync();
            // Filled in the loop in the order the processes were loaded, not in the order of
            // processIds.
            var res = new List<KeyValuePair<Process, Exception>>();
            try
            {
                List<Process> baseProcesses = new List<Process>();

                string defUploadDone = "";
                switch (activityType)
                {
                    case ActivityTypes.DocReview:
                        // Contains on processIds is translated into an IN filter, so one query
                        // loads every candidate.
                        baseProcesses = await context.Processes
                            .Where(p => processIds.Contains(p.Id) && ((int)p.ActivityType == (int)ActivityTypes.DocReview || ((int)p.ActivityType == (int)ActivityTypes.ModuleDocReview && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .ToListAsync();

                        defUploadDone = "Document Review Module";
                        break;

                    case ActivityTypes.ZoneSelection:
                        baseProcesses = await context.Processes
                            .Where(p => processIds.Contains(p.Id) && ((int)p.ActivityType == (int)ActivityTypes.ZoneSelection || ((int)p.ActivityType == (int)ActivityTypes.ModuleZoneSelection && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .ToListAsync();

                        defUploadDone = "ZoneSelection Module";
                        break;

                    case ActivityTypes.Validation:
                        baseProcesses = await context.Processes
                            .Where(p => processIds.Contains(p.Id) && ((int)p.ActivityType == (int)ActivityTypes.Validation || ((int)p.ActivityType == (int)ActivityTypes.ContentFilter && (int)p.ProcessState == (int)ProcessStates.Validating)))
                            .Include(p => p.Project)
                            .ToListAsync();

                        defUploadDone = "Validation Module";
                        break;

                    default:
                        throw new Exception($"Unhandled activity type: {activityType.ToString()}");
                }

                // Throws only when none of the ids match. A partial match carries on with the
                // processes that were found.
                if (baseProcesses == null || baseProcesses.Count == 0)
                {
                    throw new Exception($"No processes found for the provided process IDs: {string.Join(", ", processIds)}");
                }

                foreach (var orgProc in baseProcesses)
                {
                    // Each rejection adds its pair and moves to the next process, so a rejected
                    // process is left unchanged and not claimed.
                    if (!cg.HasAccessLabel(orgProc.AccessLabel, orgProc.WorkflowId))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"User '{cg.UserDisplayName}' is not allowed to access process {orgProc.Id} with access label '{orgProc.AccessLabel}'")));
                        continue;
                    }

                    if (!cg.IsInAccessUsersOrGroups(orgProc.AccessUsers, orgProc.AccessGroups))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"User '{cg.UserDisplayName}' is not allowed to access process {orgProc.Id} with defined access users or groups")));
                        continue;
                    }

                    if (!cg.HasAccount(orgProc.AccountId))
                    {
                        // Formats a missing AccountId as "<null>" instead of reading .Value.
                        string id = orgProc.AccountId?.ToString() ?? "<null>";
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"User is not allowed to access process {orgProc.Id} with account Id {id}")));
                        continue;
                    }

                    if (!cg.HasWorkflow(orgProc.WorkflowId))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"User is not allowed to access process {orgProc.Id} with workflow Id {orgProc.WorkflowId.Value}")));
                        continue;
                    }

                    if (!cg.HasProject(orgProc.ProjectId))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"User is not allowed to access process {orgProc.Id} with project Id {orgProc.ProjectId.Value}")));
                        continue;
                    }

                    // Same uploader restriction as in LoadBatchExternal. It throws only when the
                    // first step returned is an "Upload" step created by someone else.
                    if (!cg.HasGeneralClaim(ClaimTypesGeneral.A_ViewAllUsers, orgProc.WorkflowId))
                    {
                        var procStep = await context.ProcessSteps
                            .Where(p => p.Process.Id == orgProc.Id)
                            .FirstAsync();

                        if (procStep == null
                            || !(cg.UserDisplayName.Equals(procStep.User?.Split('|').LastOrDefault(), StringComparison.OrdinalIgnoreCase) || !procStep.ActivityName.Equals("Upload")))
                        {
                            res.Add(new KeyValuePair<Process, Exception>(orgProc, new UnauthorizedAccessException($"Process '{orgProc.Id}' was created by a different user and cannot be opened")));
                            continue;
                        }
                    }

                    // Same state rule as the single load: the process must be Validating and
                    // Suspended or Error. Here it is recorded per process instead of thrown.
                    if (orgProc.ProcessState != ProcessStates.Validating || (orgProc.ActivityState != ActivityStates.Suspended && orgProc.ActivityState != ActivityStates.Error))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new StateLockedException()));
                        continue;
                    }

                    // Only the multi load requires ExtraProperties. A process where it is null or
                    // whitespace is reported and skipped.
                    if (string.IsNullOrWhiteSpace(orgProc.ExtraProperties))
                    {
                        res.Add(new KeyValuePair<Process, Exception>(orgProc, new Exception($"Process {orgProc.Id} has no extra properties defined")));
                        continue;
                    }

                    // Runs the step queries one process at a time inside the loop, so each
                    // accepted process costs two extra queries.
                    var procStepLast = await context.ProcessSteps
                        .Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.Other)
                        .OrderByDescending(p => p.StartProcessTime)
                        .FirstAsync();

                    // Latest non-Other step whose note isn't "Connection lost", whose note is
                    // returned as ProcessNote.
                    var procStepLastBad = await context.ProcessSteps
                        .Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.Other
                                    && p.Note.Equals("Connection lost") == false)
                        .OrderByDescending(p => p.StartProcessTime)
                        .FirstAsync();

                    orgProc.LastUpdateTime = timestamp;
                    orgProc.ActivityState = ActivityStates.Processing;
                    orgProc.LastActiveUser = cg.UserDisplayName;
                    // Unlike the single load, each new step gets a fresh ActivityId.
                    orgProc.ProcessSteps.Add(new ProcessStep()
                    {
                        DocCountStart = procStepLast?.DocCountEnd ?? 0,
                        DocCountEnd = procStepLast?.DocCountEnd ?? 0,
                        DocCountErrStart = procStepLast?.DocCountErrEnd ?? 0,
                        DocCountErrEnd = procStepLast?.DocCountErrEnd ?? 0,

                        ActivityName = defUploadDone,
                        ActivityType = activityType,
                        ActivityId = Guid.NewGuid(),
                        StartProcessTime = timestamp,
                        State = ActivityStates.Processing,
                        User = cg.UserDisplayName,
                        ObjectPath = null,
                    });

                    // Not saved here, because the save below comes after this assignment. It only
                    // travels back on the returned process.
                    orgProc.ProcessNote = procStepLastBad?.Note;

                    // A null exception marks this process as claimed.
                    res.Add(new KeyValuePair<Process, Exception>(orgProc, null));
                }

                // A single save after the loop, so claimed processes are written together. A
                // conflict here discards the whole result list and returns null.
                await context.SaveChangesAsync();

                return res;
            }
            catch (Brateria.Enterprise.Common.Exceptions.StateOutOfSynchException)
            {
                throw;
            }
            catch (Brateria.Enterprise.Common.Exceptions.StateLockedException)
            {
                throw;
            }
            catch (UnauthorizedAccessException)
            {
                throw;
            }
            catch (DbUpdateConcurrencyException)
            {
                return null;
            }
            catch (Exception exc)
            {
                string excMessage = exc.Message;
                while (exc.InnerException != null)
                {
                    excMessage = excMessage + "\n\rInnerException: " + exc.InnerException?.ToString();
                    exc = exc.InnerException;
                }
                throw new PortalDataException(excMessage);
            }
        }

        /// <summary>
        /// Returns the stored result path of a stats process after checking the caller's account,
        /// workflow and project claims and the DownloadResult claim for that workflow. It throws
        /// plain Exception when the record is missing or incomplete, and
        /// UnauthorizedAccessException when a claim check fails.
        /// </summary>
        public async Task<string?> GetProcessResultPath(ClaimsGroup cg, int processId)
        {
            using var context = await _factory.CreateDbContextAsync();
            {
                // StatsProcesses, not Processes, so the lookup still works from the stats record.
                var proc = await context.StatsProcesses
                    .Where(p => p.Id == processId)
                    .FirstOrDefaultAsync() ?? throw new Exception($"StatsProcess {processId} cannot be found");

                // Must have valid account, project and workflow, otherwise the user can not be allowed to download the result
                if (!proc.AccountId.HasValue || !proc.ProjectId.HasValue || !proc.WorkflowId.HasValue)
                {
                    throw new Exception($"Process {processId} does not contain a valid AccountId, ProjectId or WorkflowId");
                }

                // The HasValue check above guarantees the .Value reads in these messages succeed.
                if (!cg.HasAccount(proc.AccountId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with account Id {proc.AccountId.Value}");

                if (!cg.HasWorkflow(proc.WorkflowId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with workflow Id {proc.WorkflowId.Value}");

                if (!cg.HasProject(proc.ProjectId))
                    throw new UnauthorizedAccessException($"User is not allowed to access process {processId} with project Id {proc.ProjectId.Value}");

                if (!cg.HasGeneralClaim(ClaimTypesGeneral.DownloadResult, proc.WorkflowId))
                    throw new UnauthorizedAccessException($"User is not allowed to download result of process {processId}");

                // May be null even when every check passes, which the nullable return type allows.
                return proc.ProcessResultPath;
            }
        }

        /// <summary>
        /// Records that the caller downloaded a stats process result. It marks the result as
        /// removed and no longer downloadable, and appends a Completed DownloadResult step. It runs
        /// no claim checks of its own and returns true whenever the save succeeds.
        /// </summary>
        public async Task<bool> LogProcessResultDownload(ClaimsGroup cg, int processId, DateTime startDownloadTime)
        {
            using var context = await _factory.CreateDbContextAsync();
            {
                // The steps are included because the new step copies its counts from the last one
                // in the collection.
                var proc = await context.StatsProcesses
                  .Include(p => p.StatsProcessSteps)
                  .Where(p => p.Id == processId)
                  .FirstOrDefaultAsync() ?? throw new Exception($"StatsProcess '{processId}' does not exist");

                proc.ProcessResultRemovedByUser = cg.UserDisplayName;
                // Local time. The same value becomes the new step's EndProcessTime, so the step
                // runs from startDownloadTime to now.
                proc.ProcessResultRemovedTime = DateTime.Now;
                proc.ProcessResultCanDownload = false;

                // Last() throws InvalidOperationException when the process has no steps. Nothing
                // here catches it, so it reaches the caller unwrapped.
                proc.StatsProcessSteps.Add(new StatsProcessStep
                {
                    DocCountStart = proc.StatsProcessSteps.Last().DocCountEnd,
                    DocCountEnd = proc.StatsProcessSteps.Last().DocCountEnd,

                    DocCountErrStart = proc.StatsProcessSteps.Last().DocCountErrEnd,
                    DocCountErrEnd = proc.StatsProcessSteps.Last().DocCountErrEnd,

                    ActivityName = "DownloadResult",
                    ActivityType = ActivityTypes.DownloadResult,

                    StartProcessTime = startDownloadTime,
                    EndProcessTime = proc.ProcessResultRemovedTime,
                    State = ActivityStates.Completed,
                    User = cg.UserDisplayName,
                });

                // Saves the flag changes and the new step together.
                await context.SaveChangesAsync();

                return true;
            }
        }

        /// <summary>
        /// Deletes the stats record for processId and reports the outcome instead of throwing. A
        /// missing record still counts as success. On any exception the message is added to Errors
        /// and Succeeded is not set here.
        /// </summary>
        public async Task<UpdateResult> DeleteProcessStats(int processId)
        {
            var res = new UpdateResult();

            try
            {
                using (var context = await _factory.CreateDbContextAsync())
                {
                    var proc = await context.StatsProcesses.Where(p => p.Id == processId)
                        .FirstOrDefaultAsync();

                    if (proc != null)
                    {
                        // Deletion is by the tracked entity, so it needs the load above first.
                        context.StatsProcesses.Remove(proc);

                        await context.SaveChangesAsync();
                    }
                    res.Succeeded = true;
                }
            }
            catch (Exception exc)
            {
                res.Errors.Add(new UpdateError(exc.Message));
            }
            return res;
        }

        /// <summary>
        /// Creates a new process from an existing one for another processing run, and returns the
        /// new process id, or 0 on a concurrency conflict. The new process is stored with a
        /// completed "Upload" step built from initProcessStep. The original's ExtInfos are deleted,
        /// and orgDocProcess is pointed at the new process. Other failures, including a missing
        /// original, come back as PortalDataException.
        /// </summary>
        public async Task<int> ReprocessApiBatch(int orgProcId, DocumentProcessState orgDocProcess, ProcessStep initProcessStep)
        {
            try
            {
                using (var context = await _factory.CreateDbContextAsync())
                {
                    // SingleAsync throws when no process matches orgProcId, and that exception is
                    // wrapped below.
                    var orgProcess = await context.Processes
                                .Include(p => p.ProcessSteps)
                                .Include(p => p.Account)
                                .Include(p => p.Workflow)
                                .Include(p => p.Service)
                                .Include(p => p.ImportedObject)
                                .Include(p => p.Project)
                                .Where(p => p.Id == orgProcId)
                                .SingleAsync();

                    // A new Process copies the original's ownership, tags and timing. It starts
                    // Suspended, with the path of the original's first step as its external object
                    // path.
                    var newProcess = new Process()
                    {
                        ProjectId = orgProcess.ProjectId,
                        AccountId = orgProcess.AccountId,
                        WorkflowId = orgDocProcess.WorkflowId == Guid.Empty ? null : orgProcess.WorkflowId,
                        InitProcessAction = orgProcess.InitProcessAction,

                        ImportedObjectId = orgProcess.ImportedObjectId,

                        StartDownloadTime = orgProcess.StartDownloadTime,
                        StartProcessTime = orgProcess.StartProcessTime,

                        Version = orgProcess.Version,
                        CreationUserId = orgProcess.CreationUserId,
                        Priority = orgProcess.Priority,

                        ExternalProcessObjectPath = orgProcess.ProcessSteps.First().ObjectPath,

                        ActivityState= Common.ActivityStates.Suspended,

                        ProcessTag1 = orgProcess.ProcessTag1,
                        ProcessTag2 = orgProcess.ProcessTag2,
                        ProcessTag3 = orgProcess.ProcessTag3,
                        ProcessTag4 = orgProcess.ProcessTag4,
                        ProcessTag5 = orgProcess.ProcessTag5,
                        ProcessTagDescription = orgProcess.ProcessTagDescription,

                        LastActiveUser = initProcessStep.User,
                    };

                    // Remove extinfos if available
                    var orgExtInfo = await context.ExtInfos.Where(p => p.ProcessId == orgProcId).ToListAsync();
                    // Only marks the ExtInfos for deletion. They are deleted by the next save,
                    // together with the insert of the new process.
                    context.RemoveRange(orgExtInfo);

                    // With no workflow the process goes straight to Validating. Otherwise it waits
                    // as WorkflowPending.
                    newProcess.ProcessState = (orgDocProcess.WorkflowId == Guid.Empty) ? ProcessStates.Validating : ProcessStates.WorkflowPending;

                    context.Processes.Add(newProcess);

                    // The first save inserts the process and deletes the ExtInfos. After it,
                    // newProcess.Id holds the database value that is returned below.
                    await context.SaveChangesAsync();

                    // This points the document process at the new process.
                    orgDocProcess.EntityProcess = newProcess;

                    // Add ProcessStep that this is already uploaded:
                    newProcess.ProcessSteps.Add(new ProcessStep()
                    {
                        DocCountStart = initProcessStep.DocCountEnd,
                        DocCountEnd = initProcessStep.DocCountEnd,
                        DocCountErrStart = initProcessStep.DocCountErrEnd,
                        DocCountErrEnd = initProcessStep.DocCountErrEnd,

                        ActivityName = "Upload",
                        ActivityId = Guid.Parse("22222222-2222-2222-2222-222222222222"),

                        StartProcessTime = initProcessStep.StartProcessTime,
                        State = ActivityStates.Completed,
                        User = initProcessStep.User,
                        ObjectPath = newProcess.ExternalProcessObjectPath,
                        Process = newProcess,
                        EndProcessTime = DateTime.Now,
                    });

                    // The second save stores the Upload step. A failure here comes after the first
                    // save has already stored the process.
                    await context.SaveChangesAsync();

                    return newProcess.Id;
                }
            }
            catch (DbUpdateConcurrencyException)
            {
                // 0 tells the caller that no new process id is available because of a concurrency
                // conflict.
                return 0;
            }
            catch (Exception exc)
            {
                // Same message flattening as the load methods: the outer message followed by each
                // inner exception's ToString().
                string excMessage = exc.Message;
                while (exc.InnerException != null)
                {
                    excMessage = excMessage + "\n\rInnerException: " + exc.InnerException?.ToString();
                    exc = exc.InnerException;
                }
                throw new PortalDataException(excMessage);
            }
        }
        #endregion
    }
}
