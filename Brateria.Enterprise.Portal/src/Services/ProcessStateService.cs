/*
 * Applies the monitor page's state changes to a batch, each on its own context from the factory
 * that is disposed when the call ends. UpdateStateChangedMonitor passes all its work to
 * ReportDataHandler.UpdateStateChanged. The other two public methods go through UpdateAsync and
 * hand it a lambda that changes the loaded process and may return new document counts. UpdateAsync
 * checks the batch first, runs the lambda, stamps the batch and appends a Monitor step, then saves
 * everything in one call. Any exception is caught and its message added to Errors.
 */
using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Exceptions;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// State changes the monitor page makes on a batch. Each change is refused when the batch was
    /// changed since the caller read it (its LastUpdateTime), and is written with a Monitor step
    /// that records who made it, as the engine's ReportDataHandler does. Failures come back in the
    /// result's Errors.
    /// </summary>
    public class ProcessStateService : IProcessStateService
    {
        /// <summary>
        /// Only the factory is kept, so calls share no context or tracked entities.
        /// </summary>
        private readonly IDbContextFactory<SqlDbContext> _factory;

        public ProcessStateService(IDbContextFactory<SqlDbContext> factory)
        {
            _factory = factory;
        }

        public async Task<UpdateResult> UpdateStateChangedMonitor(int processId, ActivityStates newState, int processStepId, int newPriority, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note = null, string user = null)
        {
            var result = new UpdateResult();
            try
            {
                using var context = await _factory.CreateDbContextAsync();
                // Succeeded takes the handler's boolean as it is, so a false return reaches the
                // caller with nothing added to Errors.
                result.Succeeded = new ReportDataHandler().UpdateStateChanged(context, null, processId, newState, processStepId, newPriority, expectedLastUpdateTime, newLastUpdateTime, allowProcessing, note, user);
            }
            catch (Exception ex)
            {
                // Only the exception message is kept, for example the text of a
                // StateOutOfSynchException thrown by the check.
                result.Errors.Add(new UpdateError(ex.Message));
            }

            return result;
        }

        public Task<UpdateResult> UpdateStateChangedExtProcess(int processId, int documentCount, int errorDocumentCount, ActivityStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, string note, string user)
        {
            // Passes allowProcessing as true, so this path may change a batch that is Processing.
            // The returned counts become the Monitor step's end counts instead of being carried
            // over.
            return UpdateAsync(processId, expectedLastUpdateTime, newLastUpdateTime, true, note, user, process =>
            {
                process.ActivityState = newState;
                return (documentCount, errorDocumentCount);
            });
        }

        /// <summary>
        /// Sets the state that the engine finishes the batch in (reprocess, deletion).
        /// </summary>
        public Task<UpdateResult> UpdatePendingFinalize(int processId, ProcessStates newState, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note, string user)
        {
            // Returning null makes UpdateAsync carry the counts over: if the last step ended at
            // 120 documents and 3 errors, the Monitor step goes from 120 to 120 and from 3 to 3.
            return UpdateAsync(processId, expectedLastUpdateTime, newLastUpdateTime, allowProcessing, note, user, process =>
            {
                process.ProcessState = newState;
                return null;
            });
        }

        /// <summary>
        /// The change lambda runs only after both checks pass, so a refused update never touches
        /// the entity.
        /// </summary>
        private async Task<UpdateResult> UpdateAsync(int processId, DateTime expectedLastUpdateTime, DateTime newLastUpdateTime, bool allowProcessing, string note, string user,
            Func<Process, (int DocCount, int DocCountError)?> change)
        {
            var result = new UpdateResult();
            try
            {
                using var context = await _factory.CreateDbContextAsync();
                // Steps are included because the last one is read and a new one is added.
                // FirstAsync throws when no batch has this id, and that message ends up in Errors.
                var process = await context.Processes.Include(p => p.ProcessSteps).FirstAsync(p => p.Id == processId);

                // The check needs exact equality, so the caller must pass the LastUpdateTime it
                // read, unchanged.
                if (process.LastUpdateTime != expectedLastUpdateTime)
                    throw new StateOutOfSynchException();

                if (process.ActivityState == ActivityStates.Processing && !allowProcessing)
                    throw new StateLockedException();

                // Earlier Monitor steps are skipped, so only an engine step sets the baseline. The
                // highest Id counts as the latest, and with no such step the counts start at 0.
                var last = process.ProcessSteps.Where(p => p.ActivityType != ActivityTypes.ModuleMonitor).OrderByDescending(p => p.Id).FirstOrDefault();
                // The lambda's counts win. Otherwise the last step's end counts carry over, or 0
                // and 0 when there is no step.
                var counts = change(process) ?? (last?.DocCountEnd ?? 0, last?.DocCountErrEnd ?? 0);

                // The new time becomes the value the next caller must pass as
                // expectedLastUpdateTime. The note replaces ProcessNote even when it is null.
                process.LastUpdateTime = newLastUpdateTime;
                process.ProcessNote = note;
                process.ProcessSteps.Add(new ProcessStep
                {
                    DocCountStart = last?.DocCountEnd ?? 0,
                    DocCountEnd = counts.DocCount,
                    DocCountErrStart = last?.DocCountErrEnd ?? 0,
                    DocCountErrEnd = counts.DocCountError,
                    ActivityName = "Monitor",
                    ActivityId = Guid.Empty,
                    ActivityType = ActivityTypes.ModuleMonitor,
                    Note = note,
                    StartProcessTime = newLastUpdateTime,
                    EndProcessTime = newLastUpdateTime,
                    State = ActivityStates.Completed,
                    User = user
                });

                // One save writes the process changes and the new step together.
                await context.SaveChangesAsync();
                result.Succeeded = true;
            }
            catch (Exception ex)
            {
                result.Errors.Add(new UpdateError(ex.Message));
            }

            return result;
        }
    }
}
