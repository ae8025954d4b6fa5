using Microsoft.EntityFrameworkCore;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.DossierManager;
using Brateria.Enterprise.Core.Settings;
using Brateria.Enterprise.Structures.DbContexts;
using Process = Brateria.Enterprise.Common.Structures.Process;

namespace Brateria.Enterprise.Core;

public partial class ReportDataHandler
{
    /// <summary>
    /// Process states of batches a portal action or an external step hands back to the service.
    /// Category 0 resumes a workflow, category 1 carries out a portal action on the batch.
    /// </summary>
    private static readonly ProcessStates[] ResumeProcessStates =
    {
        ProcessStates.Validating, ProcessStates.WorkflowPending, ProcessStates.UnfinishedImport, ProcessStates.SendToErrorPending, ProcessStates.ResumePending,
        ProcessStates.ReprocessPending, ProcessStates.DeletionPending, ProcessStates.ExternalCancellationPending, ProcessStates.ExternalSuspendedPending
    };

    /// <summary>
    /// Activity states of batches that no one works on: not claimed (Processing) and not waiting for
    /// a user (Reserved; a batch handed to the portal's page waits Validating and Suspended).
    /// </summary>
    private static readonly ActivityStates[] ResumeActivityStates =
    {
        ActivityStates.Ready, ActivityStates.Suspended, ActivityStates.SuspendedExternal, ActivityStates.Completed
    };

    /// <summary>
    /// Claims the next batch of the given accounts that waits for this service: lowest category,
    /// then highest priority, then oldest id. With a balancer, batches of dossiers waiting in the
    /// same project, category and priority take turns. Null when there is none.
    /// </summary>
    public Process GetNextServiceProcess(DataBaseSettings dbSettings, List<int> accounts, DossierProcessBalancer balancer)
    {
        if (accounts == null || accounts.Count == 0)
        {
            return null;
        }

        // Another service may claim the same row in between: the concurrency check on
        // ActivityState then fails and the next candidate is tried.
        for (var attempt = 0; attempt < 5; attempt++)
        {
            using var context = GetDbContext(dbSettings);
            var next = GetServiceProcessSelection(context, accounts, ResumeProcessStates, ResumeActivityStates)
                .OrderBy(p => p.Category)
                .ThenByDescending(p => p.Process.Priority)
                .ThenBy(p => p.Process.Id)
                .FirstOrDefault();
            if (next == null)
            {
                return null;
            }

            var process = next.Process;
            if (balancer != null)
            {
                process = balancer.Select(process, accounts, next.Category,
                    () => GetDossierBalanceCandidates(context, accounts, ResumeProcessStates, ResumeActivityStates),
                    id => context.Processes.FirstOrDefault(p => p.Id == id && ResumeProcessStates.Contains(p.ProcessState) && ResumeActivityStates.Contains(p.ActivityState)));
            }

            process.ActivityState = ActivityStates.Processing;
            process.LastUpdateTime = DateTime.Now;
            try
            {
                context.SaveChanges();
            }
            catch (DbUpdateConcurrencyException)
            {
                continue;
            }

            balancer?.Claimed(process, accounts, next.Category);
            return process;
        }

        return null;
    }

    /// <summary>
    /// The batches of the loaded project and the given accounts in one of the given states, each
    /// with its category (0: resume the workflow, 1: a portal action on the batch).
    /// </summary>
    private static IQueryable<ServiceProcessSelection> GetServiceProcessSelection(SqlDbContext context, IReadOnlyList<int> accounts, ProcessStates[] processStates, ActivityStates[] activityStates)
    {
        var accountIds = accounts.ToList();
        var projectId = Global.ActiveProjectId;
        return context.Processes
            .Where(p => p.ProjectId == projectId &&
                        p.AccountId != null && accountIds.Contains(p.AccountId.Value) &&
                        processStates.Contains(p.ProcessState) &&
                        activityStates.Contains(p.ActivityState) &&
                        !(p.ProcessState == ProcessStates.Validating && p.ActivityState == ActivityStates.Suspended))
            .Select(p => new ServiceProcessSelection
            {
                Process = p,
                Category = p.ProcessState == ProcessStates.ReprocessPending || p.ProcessState == ProcessStates.DeletionPending ||
                           p.ProcessState == ProcessStates.ExternalCancellationPending || p.ProcessState == ProcessStates.ExternalSuspendedPending ? 1 : 0
            });
    }

    /// <summary>
    /// Batches of the given projects in the given states; each filter left null selects all.
    /// </summary>
    public List<ExternalProcessInfo> GetAllExternalProcesses(DataBaseSettings dbSettings, List<int> projectIds, List<int> accountIds, List<int> workflowIds, List<int> processIds,
        ProcessStates[] processStates, ActivityStates[] activityStates, string processTag)
    {
        using var context = GetDbContext(dbSettings);
        var query = context.Processes.AsNoTracking().AsQueryable();
        if (projectIds != null)
        {
            query = query.Where(p => p.ProjectId != null && projectIds.Contains(p.ProjectId.Value));
        }

        if (accountIds != null)
        {
            query = query.Where(p => p.AccountId != null && accountIds.Contains(p.AccountId.Value));
        }

        if (workflowIds != null)
        {
            query = query.Where(p => p.WorkflowId != null && workflowIds.Contains(p.WorkflowId.Value));
        }

        if (processIds != null)
        {
            query = query.Where(p => processIds.Contains(p.Id));
        }

        if (processStates != null)
        {
            query = query.Where(p => processStates.Contains(p.ProcessState));
        }

        if (activityStates != null)
        {
            query = query.Where(p => activityStates.Contains(p.ActivityState));
        }

        if (processTag != null)
        {
            query = query.Where(p => p.ProcessTagDescription == processTag);
        }

        return query
            .OrderBy(p => p.Id)
            .Select(p => new ExternalProcessInfo
            {
                Process = p,
                ProcessId = p.Id,
                Priority = p.Priority,
                ExternalProcessObjectPath = p.ExternalProcessObjectPath,
                ActivityType = p.ActivityType,
                NextActivityId = p.NextActivityId,
                Account = p.Account != null ? p.Account.Name : null,
                Workflow = p.Workflow != null ? p.Workflow.Name : null,
                ProcessTagDescription = p.ProcessTagDescription
            })
            .ToList();
    }

    /// <summary>
    /// Claims a batch handed back from outside (portal or external step): only while it is still
    /// in one of the given states. Null when it is not (any more), e.g. another service took it.
    /// </summary>
    public Process LogReturnedExternalActivity(DataBaseSettings dbSettings, int processId, ProcessStates[] processStates, ActivityStates[] activityStates)
    {
        using var context = GetDbContext(dbSettings);
        var process = context.Processes.FirstOrDefault(p => p.Id == processId && processStates.Contains(p.ProcessState) && activityStates.Contains(p.ActivityState));
        if (process == null)
        {
            return null;
        }

        process.ActivityState = ActivityStates.Processing;
        process.LastUpdateTime = DateTime.Now;
        try
        {
            context.SaveChanges();
        }
        catch (DbUpdateConcurrencyException)
        {
            return null;
        }

        return process;
    }
}
