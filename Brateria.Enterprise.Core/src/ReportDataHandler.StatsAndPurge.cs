/*
 * Turns a finished live process into a statistics record and deletes the live row, changes a
 * process's activity state under a timestamp check, reads imported objects and batch steps, and
 * purges aged data. LogProcessStats and UpdateStateChanged can use a SqlDbContext from the caller;
 * otherwise each method gets its own context from GetDbContext and disposes it. Most methods catch
 * failures and rethrow them as UpdateDbException, with the inner exception chain joined into the
 * message. PurgeArchives runs a purge with one PurgeHistory that PurgeArchivedFiles and
 * PurgeDatabase fill. It then stores that history through SetPurgeResult.
 */
using Microsoft.Data.SqlClient;
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using Brateria.Enterprise.Callbacks;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures;
using Brateria.Enterprise.Structures.DbContexts;
using ContainerTypes = Brateria.Enterprise.Common.RuleContainerTypes;

namespace Brateria.Enterprise.Core;

public partial class ReportDataHandler
{
    #region methods

    /// <summary>
    /// Delete process and add to statistics
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="dbContext"></param>
    /// <param name="processId"></param>
    /// <param name="docProcess"></param>
    /// <param name="state"></param>
    /// <param name="processNote"></param>
    /// <param name="isReprocess"></param>
    /// <param name="processResultPath"></param>
    public void LogProcessStats(SqlDbContext? dbContext, BaseDocumentProcess docProcess, int processId, DataBaseSettings dbSettings, string? processNote, ProcessStates state, bool isReprocess = false, string? processResultPath = null)
    {
        SqlDbContext? context = null;

        try
        {
            // A caller's context is used as is and left open. A context created here is disposed
            // in the finally block, which checks dbContext rather than context to tell the two
            // apart.
            context = dbContext != null ? dbContext : GetDbContext(dbSettings);

            // First throws if no process has this id, and the catch turns that into an
            // UpdateDbException. The StatsProcess built next copies the live row's identity,
            // times, tags and mail folders. Counts, notification flags and the note come from
            // docProcess. A note longer than 1000 characters is cut to its first 999: a
            // 1500-character note keeps 999, a 1000-character note is stored whole. End times
            // still at default(DateTime) are replaced with the current time. ObjectDeleted is also
            // set when the state is UserDeleted.
            var process = context.Processes.Where(p => p.Id == processId).First();

            // Update accountId, workflow id and execution containerId in case of move
            var stat = new StatsProcess
                       {
                           Id                   = process.Id,
                           AccountId            = process.AccountId,
                           WorkflowId           = process.WorkflowId,
                           ExecutionContainerId = process.ExecutionContainerId,
                           ServiceId            = process.ServerId,
                           ProjectId            = process.ProjectId,

                           BodyImported = process.BodyImported,

                           InitProcessAction = docProcess.InitProcessAction,
                           ProcessNote       = docProcess.InitProcessNote?.Length > 1000 ? docProcess.InitProcessNote?.Substring(0, 999) : docProcess.InitProcessNote,
                           ImportedObjectId  = process.ImportedObjectId,

                           MatchedRules = process.MatchedRules,

                           StartDownloadTime = process.StartDownloadTime,
                           StartProcessTime  = process.StartProcessTime,
                           EndDownloadTime   = process.EndDownloadTime.Equals(default(DateTime)) ? DateTime.Now : process.EndDownloadTime,
                           EndProcessTime    = process.EndProcessTime.Equals(default(DateTime)) ? DateTime.Now : process.EndProcessTime,

                           IsDossierManagerProcess = process.IsDossierManagerProcess,
                           SrcMailFolder           = process.SrcMailFolder,
                           ProcMailFolder          = process.ProcMailFolder,

                           LicenseCount = docProcess.DocLicenseCount,
                        AdvLicenseCount = docProcess.AdvLicenseCount,
                        PageLicenseCount = docProcess.AnoPageLicenseCount,
                        PageCount = docProcess.PageCount,

                        ObjectDeleted = docProcess.ObjectDeleted || state == ProcessStates.UserDeleted,

                           ProcessState = state,

                           MailForwarded           = docProcess.NotificationMailForwarded,
                           MailSentToAdmin         = docProcess.NotificationMailSentToAdmin,
                           RepliedToSender         = docProcess.NotificationRepliedToSender,
                           ErrorMailForwarded      = docProcess.NotificationErrorMailForwarded,
                           ErrorMailSentToAdmin    = docProcess.NotificationErrorMailSentToAdmin,
                           RepliedErrorToSender    = docProcess.NotificationRepliedErrorToSender,
                           ProcessResultPath       = processResultPath,
                           ProcessResultCanDownload = !String.IsNullOrWhiteSpace(processResultPath),

                           DocCount           = docProcess.AllExportDocuments.Count,
                           DocCountError      = docProcess.AllExportDocumentsError.Count,

                           ProcessTag1 = process.ProcessTag1,
                           ProcessTag2 = process.ProcessTag2,
                           ProcessTag3 = process.ProcessTag3,
                           ProcessTag4 = process.ProcessTag4,
                           ProcessTag5 = process.ProcessTag5,
                           ProcessTagDescription = process.ProcessTagDescription,
                           LastActiveUser = process.LastActiveUser
                       };

            // The batch structures from docProcess are changed in place: each one gets the
            // archived file names and becomes a child of the new stats record.
            foreach (var batchStructureStat in docProcess.BatchStructures)
            {
                batchStructureStat.ArchivedMessageFileName      = docProcess.ArchivedImportObjectFileName;
                batchStructureStat.ArchivedMessageReplyFileName = docProcess.ArchivedMessageReplyFileName;
                stat.StatsExportBatches.Add(batchStructureStat);
            }

            // Check for process steps
            var processSteps = context.ProcessSteps.Where(p => p.Process.Id == process.Id);
            // Step statistics are numbered from 1 in the order the query returns the steps. The
            // query has no explicit ordering.
            var index        = 1;
            foreach (var processStep in processSteps)
            {
                // Copies the live step's counts, times, state and user. The back-reference to stat
                // links the step to the stats record that is inserted below.
                var stepStat = new StatsProcessStep
                               {
                                   ActivityIndex  = index,
                                   ActivityName   = processStep.ActivityName,
                                   DocCountStart  = processStep.DocCountStart,
                                   DocCountEnd    = processStep.DocCountEnd,
                                   DocCountErrStart      = processStep.DocCountErrStart,
                                   DocCountErrEnd        = processStep.DocCountErrEnd,
                                   EndProcessTime = processStep.EndProcessTime,
                                   Note           = processStep.Note,
                                   StartProcessTime = processStep.StartProcessTime,
                                   State            = processStep.State,
                                   ActivityType     = processStep.ActivityType,
                                   StatsProcess     = stat,
                                   User             = processStep.User
                               };
                stat.StatsProcessSteps.Add(stepStat);
                index++;
            }

            // If there is no Info or no rule list, the stats record is saved without rule steps.
            if (docProcess.Info?.MatchedRules != null)
            {
                foreach (var rule in docProcess.Info.MatchedRules)
                {
                    StatsRuleStep match = new StatsRuleStep()
                                       {
                                           RuleName         = rule.RuleName,
                                           EndProcessTime   = rule.EndProcessTime,
                                           IsMatched        = rule.IsMatched,
                                           StartProcessTime = rule.StartProcessTime
                                       };
                    stat.StatsRuleSteps.Add(match);
                }
            }

            // The stats record is saved before the live process is removed. Each SaveChanges is
            // its own save, so a failure in the removal can leave the new stats row next to the
            // process that is still there.
            context.StatsProcesses.Add(stat);
            context.SaveChanges();
            context.Processes.Remove(process);
            context.SaveChanges();

            // Send Extended Validation result
            if (!string.IsNullOrWhiteSpace(processResultPath))
            {
                CallBackHandler callbackHandler = new CallBackHandler();
                // process is still in memory after its deletion, so its CallbackUri can be read
                // here. A notification is sent only when a result path was given.
                callbackHandler.SendProcessNotification(process.CallbackUri, docProcess.ProcessId, CallbackStates.DownloadReady, _progress);
            }
        }
        catch (Exception e)
        {
            // Builds one message: the outer message, then each inner exception's full ToString,
            // with its stack trace, joined by the InnerException marker.
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
        finally
        {
            // if dbcontext was not set cleanup included dbcontext
            if (dbContext == null)
                context.Dispose();
        }
    }

    /// <summary>
    /// Get all imported objects with pending reprocess processes
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <returns></returns>
    public List<ImportedObject> GetAllPendingReprocesses(DataBaseSettings dbSettings)
    {
        try
        {
            // MultipleActiveResultSets is added to the configured connection string for this
            // context only.
            using (var context = GetDbContext(dbSettings, (dbSettings.ConnectionString + ";MultipleActiveResultSets=True"))) // MultipleActiveResultSets is needed as some references are lazy loaded
            {
                // Selects objects that have at least one process with ReprocessPending. Every
                // process of such an object is loaded, not only the pending ones, together with
                // its Account. The list is sorted by object name.
                var objects = context.ImportedObjects.Where(p => p.Processes.Any( x => x.ReprocessPending)).Include(p => p.Processes).ThenInclude(p => p.Account).OrderBy(p => p.Name).ToList();
                return objects;
            }
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                // Unlike the other handlers in this class, only the inner exceptions' messages are
                // appended here, not their full ToString.
                inner += "\n\rInnerException: " + e.InnerException.Message;
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
    }

    /// <summary>
    /// Update state and expect mean no changes made other on timestamp.
    /// </summary>
    /// <param name="dbContext"></param>
    /// <param name="dbSettings"></param>
    /// <param name="processId"></param>
    /// <param name="newState"></param>
    /// <param name="processStepId"></param>
    /// <param name="newPriority"></param>
    /// <param name="expectedLastUpdateTime"></param>
    /// <param name="newLastUpdateTime"></param>
    /// <param name="allowProcessing"></param>
    /// <param name="note"></param>
    /// <param name="user"></param>
    /// <returns></returns>
    public bool UpdateStateChanged(SqlDbContext? dbContext, DataBaseSettings dbSettings, int processId, ActivityStates newState, int processStepId, int newPriority, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string? note = null, string? user = null)
    {
        SqlDbContext? context = null;

        try
        {
            context = dbContext != null ? dbContext : GetDbContext(dbSettings);

            // Validate of the current state is as expected
            var process = context.Processes.Where(p => p.Id == processId).First(); ;
            // Optimistic check: the caller must pass the exact LastUpdateTime it last read. On any
            // difference StateOutOfSynchException is thrown, and the catch below rethrows it
            // unwrapped. A StateLockedException from the next check has no catch of its own, so it
            // reaches the caller as an UpdateDbException.
            if (process.LastUpdateTime != expectedLastUpdateTime)
                throw new StateOutOfSynchException();

            // Validate current state and requesting correct rights to change state
            if (process.ActivityState == ActivityStates.Processing && !allowProcessing)
                throw new StateLockedException();

            // force Next activity if available
            if (process.ProcessState != ProcessStates.Processed && processStepId == 0 && ( process.ActivityState == ActivityStates.Error || process.ActivityState == ActivityStates.Processing))
            {
                // When no step was requested and the process is unfinished and in Error or
                // Processing, the newest non-monitor step (highest Id) that still has an
                // ObjectPath becomes the target. If there is no such step, First throws.
                processStepId = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.ModuleMonitor && !String.IsNullOrEmpty(p.ObjectPath))
                                       .OrderByDescending(p => p.Id)
                                       .First().Id;
            }

            // Update state
            var oldState = process.ActivityState;
            // The note is overwritten even when null, which clears an earlier note.
            process.LastUpdateTime = newLastUpdateTime;
            process.ActivityState  = newState;
            process.ProcessNote    = note;

            // Entered when a positive priority is given or the state changes. Only calls that name
            // a user record anything, so a priority change without a user is dropped. If the state
            // changes with priority 0 and a user, Priority is set to 0.
            if (newPriority > 0 || newState != oldState)
            {
                if (!string.IsNullOrEmpty(user))
                {
                    // The newest non-monitor step provides the document counts that the monitor
                    // step carries forward. If the process has no such step, First throws.
                    var lastValidState = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.ModuleMonitor).OrderByDescending(p => p.Id).First();

                    // update priority
                    process.Priority = newPriority;

                    // start new monitor step
                    DateTime timeAdded = DateTime.Now;
                    // The monitor step is an instant record: start and end times are equal and it
                    // is already Completed. Start and end counts both take the previous step's end
                    // counts. Its ModuleMonitor type and null ObjectPath keep it out of the step
                    // lookups in this class.
                    var      tempStep  = new ProcessStep
                                         {
                                             DocCountStart    = lastValidState.DocCountEnd,
                                             DocCountEnd      = lastValidState.DocCountEnd,
                                             DocCountErrStart = lastValidState.DocCountErrEnd,
                                             DocCountErrEnd   = lastValidState.DocCountErrEnd,
                                             ActivityName     = "Monitor",
                                             ActivityId       = Guid.Empty,
                                             ActivityType     = ActivityTypes.ModuleMonitor,
                                             Note             = note,
                                             StartProcessTime = timeAdded,
                                             EndProcessTime   = timeAdded,
                                             State            = ActivityStates.Completed,
                                             User             = user,
                                             ObjectPath = null
                                         };
                    // Added through the navigation collection, so the SaveChanges at the end
                    // inserts it.
                    process.ProcessSteps.Add(tempStep);
                }
            }

            // Update next activity
            if (processStepId > 0)
            {
                var procStepQ = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.ModuleMonitor);
                // The requested step must belong to this process and must not be a monitor step.
                // Otherwise First throws and the call fails with an UpdateDbException.
                var targetStep = procStepQ.First( p=> p.Id == processStepId);
                process.NextActivityId   = targetStep.ActivityId;
                process.NextActivityName = targetStep.ActivityName;
                process.ExternalProcessObjectPath = targetStep.ObjectPath;

                // Rewinds the process: the target step's activity and object path become the next
                // activity, and the process waits for the workflow again.
                process.ProcessState = ProcessStates.WorkflowPending;

                // Steps created after the target (higher Id) lose their ObjectPath. They no longer
                // count as stored batch states, and a later forced rewind cannot choose them.
                foreach (var processStep in procStepQ.Where(p => p.Id > targetStep.Id))
                {
                    processStep.ObjectPath = null;
                }

                // start new monitor step
                var tempStep = new ProcessStep
                               {
                                   DocCountStart    = targetStep.DocCountStart,
                                   DocCountEnd      = targetStep.DocCountStart,
                                   DocCountErrStart = targetStep.DocCountErrStart,
                                   DocCountErrEnd   = targetStep.DocCountErrStart,
                                   ActivityName     = targetStep.ActivityName,
                                   ActivityId       = targetStep.ActivityId,
                                   StartProcessTime = DateTime.Now,
                                   State            = ActivityStates.Reserved,
                                   User             = user,
                                   ObjectPath = null
                               };

                // The reserved step restarts the target activity. Its end counts equal the
                // target's start counts, and it has no end time yet. If a user was given and the
                // state changed, the monitor step is also added in the same save.
                process.ProcessSteps.Add(tempStep);
            }

            if (!string.IsNullOrEmpty(note))
                process.ProcessNote = note;

            // All changes in this call are written in this one save.
            context.SaveChanges();
            return true;
        }
        catch (StateOutOfSynchException e)
        {
            throw;
        }
        catch (DbUpdateConcurrencyException e)
        {
            // An EF concurrency conflict on save gives false, so the caller can retry. A timestamp
            // mismatch found earlier throws instead.
            return false;
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
        finally
        {
            // if dbcontext was not set cleanup included dbcontext
            if (dbContext == null)
                context.Dispose();
        }
    }

    /// <summary>
    /// Get stored Batch Steps
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="processId"></param>
    /// <returns></returns>
    public List<ProcessStep> GetStoredBatchStates(DataBaseSettings dbSettings, int processId)
    {
        try
        {
            using (var context = GetDbContext(dbSettings))
            {
                // Returns this process's non-monitor steps that still have an object path, in the
                // order the query returns them.
                var processSteps = context.ProcessSteps.Where(p => p.Process.Id == processId && p.ActivityType != ActivityTypes.ModuleMonitor && !String.IsNullOrEmpty(p.ObjectPath)).ToList();
                return processSteps;
            }
        }
        catch (StateOutOfSynchException e)
        {
            throw;
        }
        catch (DbUpdateConcurrencyException e)
        {
            return null;
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
    }

    /// <summary>
    /// Log initial document information
    /// </summary>
    /// <param name="docProcess"></param>
    /// <param name="dbSettings"></param>
    public void LogInitialExecution(BaseDocumentProcess docProcess, DataBaseSettings dbSettings)
    {
        try
        {
            using (var context = GetDbContext(dbSettings))
            {
                var process = context.Processes.Find(docProcess.EntityProcess.Id);
                // Only a reprocess gets its license and page counts refreshed from docProcess. For
                // other actions nothing is written.
                if (docProcess.InitProcessAction == InitProcessActions.CreateReprocess)
                {
                    process.LicenseCount     = docProcess.DocLicenseCount;
                    process.AdvLicenseCount  = docProcess.AdvLicenseCount;
                    process.PageLicenseCount = docProcess.AnoPageLicenseCount;
                    process.PageCount        = docProcess.PageCount;
                    context.SaveChanges();
                }
            }
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
    }

    /// <summary>
    /// Filter a list on containing single message stanadlone processes
    /// </summary>
    /// <param name="objectIds"></param>
    /// <param name="dbSettings"></param>
    /// <returns></returns>
    public IEnumerable<string> FilterObjectsList(List<string> objectIds, DataBaseSettings dbSettings)
    {
        try
        {
            using (var context = GetDbContext(dbSettings, (dbSettings.ConnectionString + ";MultipleActiveResultSets=True"))) // MultipleActiveResultSets is needed as some references are lazy loaded
            {
                // Keeps only those given names whose imported object has at least one statistics
                // record with a Workflow execution container. Names with no match are dropped, and
                // an empty input list gives an empty result. The Contains call becomes an IN list
                // in the query.
                var objects = context.ImportedObjects.Where(msg => objectIds.Contains(msg.Name) && msg.StatsProcesses.Any(p => p.ExecutionContainer.ContainerType == ContainerTypes.Workflow)).Select(msg => msg.Name);
                return objects.ToList();
            }
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
    }

    /// <summary>
    /// Log purge results
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="purgeHistory"></param>
    public void SetPurgeResult(DataBaseSettings dbSettings, PurgeHistory purgeHistory)
    {
        try
        {
            using (var context = GetDbContext(dbSettings))
            {
                // Inserts the history as one new row in its own context.
                context.PurgeHistories.Add(purgeHistory);
                context.SaveChanges();
            }
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }

            throw new UpdateDbException(inner);
        }
    }

    /// <summary>
    /// Purge Archives based on settings
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="pId"></param>
    /// <param name="settings"></param>
    /// <returns></returns>
    public PurgeHistory? PurgeArchives(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings)
    {
        // One history object collects the results of both purge steps. Its timestamp marks when
        // the run started.
        var history = new PurgeHistory()
                      {
                          LastPurge        = DateTime.Now
                      };

        // Either archive flag alone is enough to start the file purge.
        if (settings.IsPurgeArchivedFiles || settings.IsPurgeArchivedMessage)
        {
            PurgeArchivedFiles(dbSettings, pId, settings, history);
        }

        if (settings.IsPurgeDatabase)
        {
            PurgeDatabase(dbSettings, pId, settings, history);
        }

        // The history is stored and returned only if something was purged or a note was set. With
        // zero records, zero files and no note, nothing is written and null is returned. An
        // exception from either purge step leaves this method before the history is saved.
        if (history.RecordsPurged > 0 || history.FilesPurged > 0 || !String.IsNullOrEmpty(history.PurgeNote))
        {
            SetPurgeResult(dbSettings, history);

            return history;
        }
        else
            return null;
    }

    /// <summary>
    /// Purge database based on settings
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="pId"></param>
    /// <param name="settings"></param>
    /// <param name="history"></param>
    /// <returns></returns>
    public int PurgeDatabase(DataBaseSettings dbSettings, int pId, ArchivePurgeSettings settings, PurgeHistory history)
    {
        var licensed = false;

        if (!licensed)
            return 0;

        // Checked again here as well as in PurgeArchives, because this method is public and can be
        // called directly.
        if (!settings.IsPurgeDatabase)
            return 0;

        _progress.Report(new ProgressMessage("Initiating database purge", 0, ProgressTypes.Obsolete));
        try
        {
            var recordCount = 0;
            using (var context = GetDbContext(dbSettings, dbSettings.ConnectionString + ";MultipleActiveResultSets=True")) // MultipleActiveResultSets is needed as some references are lazy loaded
            {
                // The cutoff is PurgeMonths before now. With 6 months, processes started on or
                // before the same moment six months ago are purged. With 0, every process started
                // up to now qualifies.
                DateTime baselineDate = DateTime.Now.AddMonths(settings.PurgeMonths * -1);

                // Get records
                var processes =
                    context.Processes.Where(p => p.StartProcessTime <= baselineDate);
                // The count is read before the delete and is the figure that gets reported and
                // returned. The row count from the delete itself is not used.
                recordCount = processes.Count();
                _progress.Report(new ProgressMessage("Processes to purge: " + recordCount, 0, ProgressTypes.Obsolete));
                // A cancellation here returns the count without deleting anything. In that case
                // the history is left without a success flag or record count.
                if (_ct.IsCancellationRequested) return recordCount;

                var sqlQuery = "DELETE FROM Processes WHERE StartProcessTime <= @Baselinedate";
                var param    = new SqlParameter("@Baselinedate", baselineDate);
                // The bulk delete runs as parameterized SQL directly in the database, bypassing EF
                // change tracking. Entities already loaded by this context are not updated.
                var rows = context.Database.ExecuteSqlRaw(sqlQuery, param);
                context.SaveChanges();

                // remove obselete data
                var cleanWorkflows = context.Workflows.Where(p => p.Processes.Any() == false);
                // After the delete, workflows and accounts that no longer have any process are
                // removed in one save.
                context.Workflows.RemoveRange(cleanWorkflows);
                var cleanAccount = context.Accounts.Where(p => p.Processes.Any() == false);
                context.Accounts.RemoveRange(cleanAccount);
                context.SaveChanges();

                // Imported objects left without processes are removed last, once their processes
                // are gone.
                RemoveBaseRecords(context);

                history.PurgeSuccess  = true;
                history.RecordsPurged = recordCount;
                _progress.Report(new ProgressMessage("Records purged: " + recordCount, 0, ProgressTypes.Obsolete));
                
            }

            return recordCount;
        }
        catch (Exception e)
        {
            var inner = e.Message;
            while (e.InnerException != null)
            {
                inner += "\n\rInnerException: " + e.InnerException?.ToString();
                e      = e.InnerException;
            }
            history.PurgeSuccess = false;
            // The error text is appended to any existing note (string concatenation treats a null
            // note as empty), so a failed purge still records why. The rethrow then stops
            // PurgeArchives before it saves the history.
            history.PurgeNote += inner;

            throw new UpdateDbException(inner);
        }
    }

    protected void RemoveBaseRecords(SqlDbContext context)
    {
        // Loads imported objects with no live process, together with their attachments, so that
        // both can be removed in the same save.
        var cleanImportedObjects =
            context.ImportedObjects.Where(p => p.Processes.Any() == false).Include(q => q.Attachments)
                   .ToList();
        foreach (var importedObject in cleanImportedObjects)
        {
            // Attachments are marked for deletion explicitly before their parent objects are
            // removed.
            context.Attachments.RemoveRange(importedObject.Attachments);
        }

        context.ImportedObjects.RemoveRange(cleanImportedObjects);
        // One save deletes all the marked attachments and objects.
        context.SaveChanges();
    }

    #endregion
}
