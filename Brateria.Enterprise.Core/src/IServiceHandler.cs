using System.ServiceProcess;

namespace Brateria.Enterprise.Core;

/// <summary>
/// Defines contract for background service handler implementations.
/// </summary>
public interface IServiceHandler
{
    /// <summary>
    /// Gets or sets the list of Windows event log entries associated with this
    /// server.
    /// </summary>
    List<EventLogInfo> EventLogInfos { get; set; }

    /// <summary>
    /// Changes the credentials and startup configuration of the managed service
    /// under Windows.
    /// </summary>
    /// <param name="userName">Service account name (e.g. DOMAIN\user).</param>
    /// <param name="passWord">Account password.</param>
    /// <param name="startMode">Service start mode.</param>
    /// <param name="serviceName">Name of the service to reconfigure.</param>
    /// <param name="bAuto">Automatic start flag.</param>
    ServiceErrorCodes ChangeServiceCredentials(string userName, string passWord, string startMode, string serviceName, bool bAuto);

    /// <summary>
    /// Refreshes the event log information tied to this server.
    /// </summary>
    void RefreshEventLogs();

    /// <summary>
    /// Returns whether the handler is currently connected to the underlying
    /// service.
    /// </summary>
    bool IsServiceConnected { get; }

    /// <summary>
    /// Returns whether the managed service is currently in a running state.
    /// </summary>
    bool IsServiceRunning { get; }

    /// <summary>
    /// Returns whether the managed service is currently stopped.
    /// </summary>
    bool IsServiceStopped { get; }

    /// <summary>
    /// Refreshes the service status. Reports progress back through the provided
    /// object sink.
    /// </summary>
    void RefreshServer(IProgress<object>? progress);

    /// <summary>
    /// Returns a human-readable string describing the current server connection
    /// state.
    /// </summary>
    string ServerStateString { get; }

    /// <summary>
    /// Gets the logon account name under which the managed service runs.
    /// </summary>
    string ServiceLogonName { get; }

    /// <summary>
    /// Gets the name of the managed service.
    /// </summary>
    string ServiceName { get; }

    /// <summary>
    /// Gets or sets the service names used to locate services during refresh.
    /// </summary>
    string ServiceNames { get; set; }

    /// <summary>
    /// Returns a human-readable description of the managed service state.
    /// </summary>
    string ServiceStateString { get; }

    /// <summary>
    /// Gets the service start mode.
    /// </summary>
    string StartMode { get; }

    /// <summary>
    /// Starts the managed service.
    /// </summary>
    ServiceErrorCodes StartService();

    /// <summary>
    /// Stops the managed service.
    /// </summary>
    ServiceErrorCodes StopService();
}
