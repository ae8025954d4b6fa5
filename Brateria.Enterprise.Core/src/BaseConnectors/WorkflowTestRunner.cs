/*
 * Holds the option and result types for a workflow test run, plus a recorder that turns observer
 * callbacks into timing rows. The recorder ignores ActivityStarting. It appends one row per
 * completed, skipped or failed activity, and each row carries a snapshot of every document's state
 * at that moment.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Brateria.Enterprise.Activities.Recognition.Settings;
using Brateria.Enterprise.Activities.Redaction.Settings;
using Brateria.Enterprise.Common.Interfaces;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;
using Brateria.Enterprise.Core.Settings;

namespace Brateria.Enterprise.Core.BaseConnectors;

public sealed class WorkflowTestExecutionOptions
{
    public Guid StartActivityId { get; init; }

    public Guid StopAfterActivityId { get; init; }

    public IWorkflowTestActivityObserver? ActivityObserver { get; init; }
}

public sealed record WorkflowTestActivityTiming(
    Guid ActivityId,
    string ActivityName,
    string ActivityType,
    string Status,
    double ElapsedMilliseconds,
    string? Error,
    IReadOnlyList<WorkflowTestDocumentStatus> Documents);

public sealed record WorkflowTestDocumentStatus(
    Guid DocumentId,
    string FileName,
    string State,
    bool IsDocReviewValid,
    IReadOnlyList<string> DocumentTypes);

public sealed class WorkflowTestActivityRecorder : IWorkflowTestActivityObserver
{
    /// <summary>
    /// Rows stay in callback order. Timings exposes this same list without copying, so it grows as
    /// more callbacks arrive.
    /// </summary>
    private readonly List<WorkflowTestActivityTiming> _timings = new();

    public IReadOnlyList<WorkflowTestActivityTiming> Timings => _timings;

    public void ActivityStarting(IActivityContainer activity, BaseDocumentProcess process)
    {
    }

    public void ActivityCompleted(IActivityContainer activity, BaseDocumentProcess process, TimeSpan elapsed)
    {
        _timings.Add(ToTiming(activity, process, "completed", elapsed, error: null));
    }

    public void ActivitySkipped(IActivityContainer activity, BaseDocumentProcess process, string reason)
    {
        // A skipped activity is recorded with zero elapsed time and its reason in the Error field.
        _timings.Add(ToTiming(activity, process, "skipped", TimeSpan.Zero, reason));
    }

    public void ActivityFailed(IActivityContainer activity, BaseDocumentProcess process, TimeSpan elapsed, Exception exception)
    {
        // Only the exception message is kept; the type and stack trace are dropped.
        _timings.Add(ToTiming(activity, process, "failed", elapsed, exception.Message));
    }

    private static WorkflowTestActivityTiming ToTiming(
        IActivityContainer activity,
        BaseDocumentProcess process,
        string status,
        TimeSpan elapsed,
        string? error)
    {
        return new WorkflowTestActivityTiming(
            activity.Id,
            activity.Name ?? string.Empty,
            activity.ActivityType.ToString(),
            status,
            elapsed.TotalMilliseconds,
            error,
            process.AllDocumentsAllLevels.Select(document =>
                new WorkflowTestDocumentStatus(
                    document.DocumentId,
                    document.OriginalFileName ?? string.Empty,
                    document.DocumentState?.State.ToString() ?? "None",
                    document.IsDocReviewValid,
                    document.DocumentTypes?.Select(type => type.Name ?? string.Empty).ToArray() ?? Array.Empty<string>()))
                .ToArray());
    }
}
