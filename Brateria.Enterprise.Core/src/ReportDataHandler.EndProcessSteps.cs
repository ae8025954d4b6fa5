/*
 * Records in the database how a document process step ended, and puts the process into several
 * paused or pending states. Each public method loads the Processes row whose Id equals
 * docProcess.ProcessId and rewrites its states, next activity, counts, timestamp and note. It then
 * saves, and on any failure it throws UpdateDbException carrying the message and the chain of
 * inner exceptions. LogEndProcessStep and LogImportPending also close the newest matching
 * ProcessSteps row with end counts, time, state and note; the zone selection and rule match paths
 * leave steps alone. License and page counts never shrink, because each one keeps the larger of
 * the stored value and the in-memory value.
 */
using System;
using System.Linq;
using System.Threading;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Core.Exceptions;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Core;

/// <summary>
/// DataHandler for saving Reported in database.
/// </summary>
public partial class ReportDataHandler
{
    /// <summary>
    /// Logs the end activity
    /// </summary>
    /// <param name="docProcess"></param>
    /// <param name="stepState"></param>
    /// <param name="procState"></param>
    /// <param name="note"></param>
    public void LogEndProcessStep(SqlDbContext dbContext, DataBaseSettings dbSettings, BaseDocumentProcess docProcess,
        ActivityStates stepState, ActivityStates procState, string note, bool isExternalState = false, ActivityTypes activityType = ActivityTypes.Other)
    {
        // Holds either the caller's context or one created here. The finally block disposes it
        // only in the second case, so a context that was passed in stays open for its owner.
        SqlDbContext dbUsedContext = null;

        try
        {
            if (dbContext != null)
            {
                dbUsedContext = dbContext;
            }
            else
            {
                dbUsedContext = GetDbContext(dbSettings);

            }

            // Single throws when no row, or more than one row, has this id; that exception is
            // wrapped into UpdateDbException by the outer catch.
            var orgProc = dbUsedContext.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
            // A loaded in-memory entity (nonzero Id) supplies the starting ProcessState, which the
            // error and pause branches below may still overwrite.
            if (docProcess.EntityProcess != null && docProcess.EntityProcess.Id != 0)
            {
                orgProc.ProcessState = docProcess.EntityProcess.ProcessState;
            }
            
            // On a step error, the run is flagged ReprocessPending only if its workflow stores
            // batch states and some earlier non-queue step recorded an ObjectPath. The pause cases
            // below overwrite this flag, but the default case keeps it.
            if (stepState == ActivityStates.Error)
            {
                // Only until we implement proper ProcessObjectPath saving in Step
                if (docProcess.SelectedWorkflow?.StoreBatchStates ?? false)
                {
                    // Queue steps are excluded, so only an ObjectPath saved by a non-queue step
                    // makes the process eligible for ReprocessPending.
                    if (dbUsedContext.ProcessSteps.Any(p => p.Process.Id == docProcess.ProcessId &&
                                                            p.ActivityType != ActivityTypes.Queue &&
                                                            !string.IsNullOrEmpty(p.ObjectPath)))
                    {
                        orgProc.ProcessState = ProcessStates.ReprocessPending;
                    }
                }
            }

            // Each of the four pause and wait cases sets ActivityState to Ready and picks a
            // matching ProcessState. For example, PauseManual gives ActivityState Ready and
            // ProcessState UserSuspendedExternal. Every other value falls to the default case.
            switch (procState)
            {
                case ActivityStates.PauseTimeOut:
                    orgProc.ActivityState = ActivityStates.Ready;
                    orgProc.ProcessState = ProcessStates.Paused;
                    break;
                
                case ActivityStates.PauseIgnoreErrorTimeOut:
                    orgProc.ActivityState = ActivityStates.Ready;
                    orgProc.ProcessState = ProcessStates.PausedIgnoreErrors;
                    break;
                
                case ActivityStates.PauseManual:
                    orgProc.ActivityState = ActivityStates.Ready;
                    orgProc.ProcessState = ProcessStates.UserSuspendedExternal;
                    break;

                case ActivityStates.AgentWait:
                    orgProc.ActivityState = ActivityStates.Ready;
                    orgProc.ProcessState = ProcessStates.AgentWait;
                    break;
                default:
                    
                    // For an external state the activity is stored as Suspended (waiting for the
                    // portal's batch page) instead of the passed state.
                    orgProc.ActivityState = isExternalState ? ActivityStates.Suspended : procState;
                    
                    break;
            }
            
            orgProc.NextActivityId = docProcess.NextActivityId;
            // Looks up the display name among the selected workflow's activities. If the workflow,
            // its activity list or an activity with that id is missing, the name becomes an empty
            // string.
            orgProc.NextActivityName = docProcess.ISelectedWorkflow?.Activities?.FirstOrDefault(p =>
                p.Id == docProcess.NextActivityId)?.Name ?? "";
            orgProc.IsExternalActivityFinished = docProcess.IsExternalActivityPassed;
            // Math.Max keeps each count from decreasing. A stored 12 with an in-memory 8 stays 12,
            // while an in-memory 15 raises it to 15.
            orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
            orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
            orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
            orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
            // Local time, not UTC; the step's EndProcessTime below uses the same clock.
            orgProc.LastUpdateTime = DateTime.Now;
            orgProc.ProcessNote = note;


            // For a Queue activity the newest step of any type is closed. Otherwise the newest
            // non-queue step is closed, skipping any queue rows with higher ids. First throws if
            // the process has no such step.
            var step = activityType == ActivityTypes.Queue
                ? dbUsedContext.ProcessSteps.Where(p => p.Process.Id == orgProc.Id).OrderByDescending(p => p.Id).First()
                : dbUsedContext.ProcessSteps.Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.Queue).OrderByDescending(p => p.Id).First();

            if (step != null)
            {
                // With no attachments the end count copies the start count. Otherwise it counts
                // export documents not yet process-completed, so 10 documents with 3 completed
                // give DocCountEnd 7.
                step.DocCountEnd = docProcess.Attachments == null
                    ? step.DocCountStart
                    : docProcess.AllExportDocumentsAll.Count(p => !p.IsProcessCompleted);
                // Same rule for errors: either the start error count, or the size of the error
                // export list.
                step.DocCountErrEnd = docProcess.Attachments == null
                    ? step.DocCountErrStart
                    : docProcess.AllExportDocumentsError.Count;
                step.EndProcessTime = DateTime.Now;
                step.State = stepState;
                step.Note = note;    
            }

            // Sets a 120-second command timeout for the save below. The setting stays on the
            // context for any later command, including on a context passed in by the caller.
            dbUsedContext.Database.SetCommandTimeout(new TimeSpan(0, 0, 120));

            int counter = 0;
            while (counter < 5)
            {
                try
                {
                    dbUsedContext.SaveChanges();
                    break;
                }
                catch (Exception ex)
                {
                    // Only exceptions whose message contains "Timeout" are retried, with waits of
                    // 1, 2, 3 and 4 seconds (10 s in total); the fifth timeout is rethrown. Any
                    // other error is rethrown at once.
                    if (ex.Message.Contains("Timeout"))
                    {
                        counter++;
                        if (counter >= 5)
                        {
                            throw;
                        }
                        Thread.Sleep(1000*counter);
                    }
                    else
                    {
                        throw;
                    }
                }
            }
            
            
            // The caller's process object is pointed at the updated entity only after a save
            // succeeded.
            docProcess.EntityProcess = orgProc;
        }
        catch (Exception ex)
        {
            // The outer exception contributes its message and stack trace. Each inner exception is
            // then appended in full, outermost first, separated by a line break.
            string exMessage = $"{ex.Message} - {ex.StackTrace}";
            while (ex.InnerException != null)
            {
                exMessage += $"\n\rInnerException: {ex.InnerException}";
                ex = ex.InnerException;
            }

            throw new UpdateDbException(exMessage);
        }
        finally
        {
            if (dbContext == null)
            {
                dbUsedContext.Dispose();
            }
        }
    }

    /// <summary>
    /// Marks an escalated zone selection as complete without using executed workflow start activitiy context
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="docProcess"></param>
    /// <param name="zoneSelectionActivityId"></param>
    /// <param name="zoneSelectionActivityName"></param>
    /// <param name="objectPath"></param>
    /// <param name="note"></param>
    public void MarkSkippedZoneSelectionCompleted(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, Guid zoneSelectionActivityId, string zoneSelectionActivityName, string objectPath, string note)
        => UpdateSkippedZoneSelectionProcess(
            dbSettings,
            docProcess,
            ProcessStates.WorkflowPending,
            ActivityStates.Completed,
            zoneSelectionActivityId,
            zoneSelectionActivityName,
            objectPath,
            note);

    /// <summary>
    /// Marks an escalated zone selection as suspended without using executed workflow start activitiy context
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="docProcess"></param>
    /// <param name="zoneSelectionActivityId"></param>
    /// <param name="zoneSelectionActivityName"></param>
    /// <param name="objectPath"></param>
    /// <param name="note"></param>
    public void MarkSkippedZoneSelectionSuspended(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, Guid zoneSelectionActivityId, string zoneSelectionActivityName, string objectPath, string note)
        => UpdateSkippedZoneSelectionProcess(
            dbSettings,
            docProcess,
            ProcessStates.AgentWait,
            ActivityStates.Ready,
            zoneSelectionActivityId,
            zoneSelectionActivityName,
            objectPath,
            note);

    /// <summary>
    /// Updates the process information for an escalated zone selection without touching historical process steps
    /// </summary>
    private void UpdateSkippedZoneSelectionProcess(
        DataBaseSettings dbSettings,
        BaseDocumentProcess docProcess,
        ProcessStates processState,
        ActivityStates activityState,
        Guid zoneSelectionActivityId,
        string zoneSelectionActivityName,
        string objectPath,
        string note)
    {
        try
        {
            // A fresh context is created for each call and disposed when the block ends, whether
            // the save succeeds or throws.
            using (var context = GetDbContext(dbSettings))
            {
                var orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
                orgProc.ProcessState = processState;
                orgProc.ActivityState = activityState;
                // The zone selection activity becomes the next activity, paired with the given
                // state pair: WorkflowPending with Completed, or AgentWait with Ready.
                orgProc.NextActivityId = zoneSelectionActivityId;
                orgProc.NextActivityName = zoneSelectionActivityName ?? "";
                orgProc.IsExternalActivityFinished = docProcess.IsExternalActivityPassed;
                // Replaces any stored external object path with the given value, including null.
                orgProc.ExternalProcessObjectPath = objectPath;
                orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
                orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
                orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
                orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
                orgProc.LastUpdateTime = DateTime.Now;
                orgProc.ProcessNote = note;
                // Clears the server assignment stored on the process row.
                orgProc.ServerId = null;

                context.SaveChanges();
                // As in LogEndProcessStep, the caller's object receives the updated entity only
                // after SaveChanges returns.
                docProcess.EntityProcess = orgProc;
            }
        }
        catch (Exception ex)
        {
            var exMessage = $"{ex.Message} - {ex.StackTrace}";
            while (ex.InnerException != null)
            {
                exMessage += $"\n\rInnerException: {ex.InnerException}";
                ex = ex.InnerException;
            }

            throw new UpdateDbException(exMessage);
        }
    }

    /// <summary>
    /// Logs the import activity if service is pending to restore a process from workflow s start
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="docProcess"></param>
    /// <param name="state"></param>
    /// <param name="note"></param>
    public void LogImportPending(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, ActivityStates state, ProcessStates procState, string note = null)
    {
        try
        {
            using var context = GetDbContext(dbSettings);
            var orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
            orgProc.ProcessState = procState;
            orgProc.ActivityState = state;
            // ProcessState ends as WorkflowPending whatever procState was passed.
            orgProc.ProcessState = ProcessStates.WorkflowPending;
            // A fixed id and the name StartProcess are written directly, rather than looked up in
            // the selected workflow as LogEndProcessStep does.
            orgProc.NextActivityId = new Guid("33333333-3333-3333-3333-333333333333");
            orgProc.NextActivityName = "StartProcess";
            orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
            orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
            orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
            orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
            orgProc.LastUpdateTime = DateTime.Now;
            orgProc.ProcessNote = note;
            // docProcess.EntityProcess must be set here; if it is null, the NullReferenceException
            // is wrapped by the catch below and nothing is saved.
            orgProc.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;
            // The five tags and their description are copied from the in-memory process and
            // overwrite the stored values, including with null.
            orgProc.ProcessTag1 = docProcess.ProcessTag1;
            orgProc.ProcessTag2 = docProcess.ProcessTag2;
            orgProc.ProcessTag3 = docProcess.ProcessTag3;
            orgProc.ProcessTag4 = docProcess.ProcessTag4;
            orgProc.ProcessTag5 = docProcess.ProcessTag5;
            orgProc.ProcessTagDescription = docProcess.ProcessTagDescription;

            // Closes the newest non-queue step as Completed whatever state was passed in; First
            // throws if the process has no such step. The counts follow the same attachment rule
            // as LogEndProcessStep.
            var step = context.ProcessSteps.Where(p => p.Process.Id == orgProc.Id && p.ActivityType != ActivityTypes.Queue)
                .OrderByDescending(p => p.Id).First();
            step.DocCountEnd = docProcess.Attachments == null
                ? step.DocCountStart
                : docProcess.AllExportDocumentsAll.Count(p => !p.IsProcessCompleted);
            step.DocCountErrEnd = docProcess.Attachments == null
                ? step.DocCountErrStart
                : docProcess.AllExportDocumentsError.Count;
            step.EndProcessTime = DateTime.Now;
            step.State = ActivityStates.Completed;
            step.Note = note;
            context.SaveChanges();
        }
        catch (Exception ex)
        {
            // Unlike LogEndProcessStep, the message leaves out the stack trace; inner exceptions
            // are still appended one by one.
            var exMessage = ex.Message;
            while (ex.InnerException != null)
            {
                exMessage += $"\n\rInnerException: {ex.InnerException}";
                ex = ex.InnerException;
            }

            throw new UpdateDbException(exMessage);
        }
    }

    /// <summary>
    /// Logs the import activity if service is pending to restore a process after rule was matched
    /// </summary>
    /// <param name="dbSettings"></param>
    /// <param name="docProcess"></param>
    /// <param name="state"></param>
    /// <param name="note"></param>
    public void LogRuleMatchPending(DataBaseSettings dbSettings, BaseDocumentProcess docProcess, ActivityStates state, ProcessStates procState,
        string note)
    {
        try
        {
            // The using declaration disposes the context when the method returns, including after
            // the catch rethrows.
            using var context = GetDbContext(dbSettings);

            var orgProc = context.Processes.Where(p => p.Id == docProcess.ProcessId).Single();
            orgProc.ProcessState = procState;
            orgProc.ActivityState = state;
            // ProcessState ends as RuleMatchPending whatever procState was passed.
            orgProc.ProcessState = ProcessStates.RuleMatchPending;
            // A fixed id with the name RuleMatching is written directly, in the same way
            // LogImportPending writes its StartProcess marker.
            orgProc.NextActivityId = new Guid("11111111-1111-1111-1111-111111111111");
            orgProc.NextActivityName = "RuleMatching";
            orgProc.LicenseCount = Math.Max(docProcess.DocLicenseCount, orgProc.LicenseCount);
            orgProc.AdvLicenseCount = Math.Max(docProcess.AdvLicenseCount, orgProc.AdvLicenseCount);
            orgProc.PageLicenseCount = Math.Max(docProcess.AnoPageLicenseCount, orgProc.PageLicenseCount);
            orgProc.PageCount = Math.Max(docProcess.PageCount, orgProc.PageCount);
            orgProc.LastUpdateTime = DateTime.Now;
            // Requires docProcess.EntityProcess to be set. Only the process row is saved: no step
            // row is changed, ProcessNote keeps its stored value and docProcess.EntityProcess is
            // not replaced.
            orgProc.ExternalProcessObjectPath = docProcess.EntityProcess.ExternalProcessObjectPath;
            context.SaveChanges();
        }
        catch (Exception ex)
        {
            var exMessage = ex.Message;
            while (ex.InnerException != null)
            {
                exMessage += $"\n\rInnerException: {ex.InnerException}";
                ex = ex.InnerException;
            }

            throw new UpdateDbException(exMessage);
        }
    }
}
