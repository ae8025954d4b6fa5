using System;
using System.Threading;

namespace Brateria.Enterprise.Scripting.Objects;

/// <summary>
/// Base class for all scripts.
/// </summary>
public abstract class ScriptBase {
    #region Properties

    /// <summary>
    /// Gets/sets the log message posted event.
    /// </summary>    
    public Action<string> LogMsg;
    /// <summary>
    /// Like LogMsg, a public delegate field without a default; it is null until assigned, so call
    /// it with ?.Invoke.
    /// </summary>
    public Action<string> LogInfo;
    /// <summary>
    /// Also null until assigned; invoking it directly before then throws a NullReferenceException.
    /// </summary>
    public Func<SCClaimTypesGeneral, bool> HasGeneralClaim;

    /// <summary>
    /// Cancellation token that will be triggered when the user requests halting of the asynchronous work.
    /// </summary>
    public CancellationToken CancellationToken { get; set; }

    /// <summary>
    /// Gets/sets the source application for activities and events. 
    /// </summary>
    public SourceApplications SourceApplication { get; set; }

    /// <summary>
    /// Gets/sets the Batch (the process).
    /// </summary>
    public SCProcess Batch { get; set; }

    /// <summary>
    /// Gets/sets the name name of the logged in user.
    /// </summary>
    public string CurrentUser { get; set; }

    #endregion

}
