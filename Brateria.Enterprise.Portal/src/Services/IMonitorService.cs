namespace Brateria.Enterprise.Portal.Services
{
    /// <summary>
    /// The facade over the four data-layer interfaces that MonitorService forwards to.
    /// </summary>
    public interface IMonitorService : IProcessQueryService, IProcessStateService, IProcessStepLogService, IBatchLoadService
    {
    }
}
