using Brateria.Enterprise.Common.Structures;

namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// One row of the services admin page: a Services row with its polling days as flags and its
/// activated and preferred accounts as account names.
/// </summary>
public class ServiceViewModel
{
    public int Id { get; set; }

    public int Index { get; set; }

    public Guid ServerGuid { get; set; }

    public string HostName { get; set; }

    public string Name { get; set; }

    public string DisplayName { get; set; }

    public ServiceStates State { get; set; }

    public ServiceTypes ServiceType { get; set; }

    public bool IsBalanceDossiers { get; set; }

    public bool IsProcessNewObjects { get; set; }

    public bool IsProcessPendingBatches { get; set; }

    public bool IsProcessPendingRuleMatching { get; set; }

    /// <summary>
    /// The name of the activated project.
    /// </summary>
    public string ActivatedProjectId { get; set; }

    public List<Services.ProjectComponent> AccountsList { get; set; }

    /// <summary>
    /// The names of AccountsList, the choices of the account selects.
    /// </summary>
    public List<string> AccountsStringList => AccountsList?.Select(p => p.Name).ToList() ?? new List<string>();

    public List<string> ActivatedAccounts { get; set; }

    public List<string> PreferredAccounts { get; set; }

    /// <summary>
    /// One flag per weekday.
    /// </summary>
    public bool[] PollingDays { get; set; }

    public DateTime PollingStartTime { get; set; }

    public DateTime PollingEndTime { get; set; }

    public int PollingInterval { get; set; }

    public DateTime? LastLogUpdated { get; set; }

    public DateTime? LastConfigInitialized { get; set; }

    public bool IsStartPending { get; set; }

    public bool IsStopPending { get; set; }

    public bool IsRestartPending { get; set; }

    public bool IsAbortPending { get; set; }

    /// <summary>
    /// The request the service has not yet picked up, or null when none is pending.
    /// </summary>
    public string PendingStatus =>
        IsAbortPending ? "Abort pending"
        : IsRestartPending ? "Restart pending"
        : IsStopPending ? "Stop pending"
        : IsStartPending ? "Start pending"
        : null;

    public bool IsEditing { get; set; }

    public bool HasInvalidInput { get; set; }
}
