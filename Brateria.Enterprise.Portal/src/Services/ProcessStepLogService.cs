using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Processing.Contracts;
using Brateria.Enterprise.Structures.DbContexts;

namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// Records the steps the portal takes on a batch, through the engine's own ReportDataHandler
    /// on a context of the portal's factory. Failures come back in the result's Errors.
    /// </summary>
    public class ProcessStepLogService : IProcessStepLogService
    {
        private readonly IDbContextFactory<SqlDbContext> _factory;

        public ProcessStepLogService(IDbContextFactory<SqlDbContext> factory)
        {
            _factory = factory;
        }

        public Task<UpdateResult> LogStartProcessStep(BaseDocumentProcess docProcess, ActivityContainer act, string user, bool isManual, string stateObjectPath = null)
        {
            return RunAsync(context => new ReportDataHandler().LogStartProcessStep(context, null, docProcess, act, user, isManual, stateObjectPath));
        }

        /// <summary>
        /// Ends the batch's open step in the given state; the batch takes the same state.
        /// </summary>
        public Task<UpdateResult> LogEndProcessStep(BaseDocumentProcess docProcess, ActivityStates state, string note, ActivityTypes activityType)
        {
            return RunAsync(context => new ReportDataHandler().LogEndProcessStep(context, null, docProcess, state, state, note, false, activityType));
        }

        /// <summary>
        /// A batch page lost its batch on an error: the open step ends in error with that error,
        /// and the batch stays in issue, so that it can be opened again.
        /// </summary>
        public Task<UpdateResult> LogEndValidationErrorProcess(int processId, string note, string error)
        {
            return EndOpenStepAsync(processId, ActivityStates.Error, ActivityStates.Error, note, error);
        }

        /// <summary>
        /// A batch page gave its batch back without closing it: the open step ends as cancelled,
        /// and the batch waits again.
        /// </summary>
        public Task<UpdateResult> LogCancelledProcess(int processId, string note = null)
        {
            return EndOpenStepAsync(processId, ActivityStates.Suspended, ActivityStates.Rejected, note, note);
        }

        public Task<UpdateResult> LogProcessStats(BaseDocumentProcess docProcess, int processId, string processNote, ProcessStates state, bool isReprocess = false)
        {
            return RunAsync(context => new ReportDataHandler().LogProcessStats(context, docProcess, processId, null, processNote, state, isReprocess));
        }

        public Task<UpdateResult> UpdateExtInfoUsers(int processId, List<ExtInfoUser> extInfoUsers)
        {
            return RunAsync(context =>
            {
                context.Set<ExtInfoUser>().AddRange(extInfoUsers);
                context.SaveChanges();
            });
        }

        private Task<UpdateResult> EndOpenStepAsync(int processId, ActivityStates processState, ActivityStates stepState, string note, string stepNote)
        {
            return RunAsync(context =>
            {
                var process = context.Processes.Include(p => p.ProcessSteps).First(p => p.Id == processId);
                var step = process.ProcessSteps.Where(p => p.EndProcessTime == null).OrderByDescending(p => p.Id).FirstOrDefault();
                if (step != null)
                {
                    step.EndProcessTime = DateTime.Now;
                    step.State = stepState;
                    step.Note = stepNote;
                }

                process.ActivityState = processState;
                process.ProcessNote = note;
                process.LastUpdateTime = DateTime.Now;
                context.SaveChanges();
            });
        }

        private async Task<UpdateResult> RunAsync(Action<SqlDbContext> action)
        {
            var result = new UpdateResult();
            try
            {
                using var context = await _factory.CreateDbContextAsync();
                action(context);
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
