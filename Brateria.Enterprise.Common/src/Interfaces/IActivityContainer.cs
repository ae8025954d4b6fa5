using System;
using System.Collections.Generic;
using System.Threading;
using Brateria.Enterprise.Common;
using Brateria.Enterprise.Common.Settings;
using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// An activity of a workflow or rules flow: its type, the settings profile it runs with, the
/// end points it routes to and the document types it is restricted to.
/// </summary>
public interface IActivityContainer : IItemsCopyPaste
{
    Guid Id { get; set; }

    string Name { get; set; }

    string Description { get; set; }

    ActivityTypes ActivityType { get; set; }

    List<WorkflowEndPoint> EndPoints { get; set; }

    WorkflowEndPoint SingleEndPoint { get; }

    SettingsProfile ActivitySettings { get; }

    Guid ActivitySettingsId { get; set; }

    SettingsProfile StoredActivitySettings { get; set; }

    string SettingsName { get; }

    bool IsEnableAssignedDocumentTypes { get; set; }

    List<Guid> AssignedDocumentTypeIds { get; set; }

    bool StoreBatchState { get; set; }

    /// <summary>
    /// The end point of the given route of a condition; null when the route has none.
    /// </summary>
    WorkflowEndPoint RouteEndPoint(Guid routeId);

    int HasScriptCnt(string name);

    void ReplaceScript(string oldName, string newName);

    void ExecuteActivity(IDocumentProcess docProcess, IFieldPopulator pop, IProgress<ProgressMessage> progress, CancellationToken ct, int processId);
}
