namespace Brateria.Enterprise.Common.Interfaces;

/// <summary>
/// Logging configuration: the folder the log files are written to.
/// </summary>
public interface ILoggingSettings
{
    string LogFolder { get; set; }
}
