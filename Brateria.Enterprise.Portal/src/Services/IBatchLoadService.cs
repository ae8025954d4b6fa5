/*
 * Declares asynchronous batch operations. Loading takes a claims group, one process id or a list
 * of ids, a timestamp and an activity type; the list version returns each process paired with an
 * exception. Other members read a result path, log a result download, delete process stats and
 * reprocess a batch, the last returning an int.
 */
namespace Brateria.Enterprise.Portal.Services
{
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using Brateria.Enterprise.Common;
    using Brateria.Enterprise.Common.Structures;
    using Brateria.Enterprise.Processing.Contracts;
    using Brateria.Enterprise.Security;
    using Brateria.Enterprise.Structures.DbContexts;

    public interface IBatchLoadService
    {
        Task<Process> LoadBatchExternal(ClaimsGroup cg, int processId, DateTime timestamp, ActivityTypes activityType);
        Task<List<KeyValuePair<Process, Exception>>> LoadBatchExternalMulti(ClaimsGroup cg, List<int> processIds, DateTime timestamp, ActivityTypes activityType);
        Task<string> GetProcessResultPath(ClaimsGroup cg, int processId);
        Task<bool> LogProcessResultDownload(ClaimsGroup cg, int processId, DateTime startDownloadTime);
        Task<UpdateResult> DeleteProcessStats(int processId);
        Task<int> ReprocessApiBatch(int orgProcId, DocumentProcessState orgDocProcess, ProcessStep initProcessStep);
    }
}
