/*
 * Holds the service index for the monitor, defaulting to zero.
 */
namespace Brateria.Enterprise.Monitor.Service;

public sealed class MonitorServiceOptions
{
    public int ServiceIndex { get; init; } = 0;
}
