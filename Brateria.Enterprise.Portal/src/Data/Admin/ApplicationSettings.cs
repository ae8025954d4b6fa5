using Serilog.Core;
using Serilog.Events;

namespace Brateria.Enterprise.Portal.Data.Admin;

/// <summary>
/// Settings of the running portal that an administrator changes at run time; one instance is
/// registered as a singleton.
/// </summary>
public class ApplicationSettings
{
    /// <summary>
    /// The minimum level of the host logger follows this switch.
    /// </summary>
    public LoggingLevelSwitch LoggingLevelSwitch { get; } = new LoggingLevelSwitch(LogEventLevel.Information);

    /// <summary>
    /// When true, the claims of each user who signs in are logged.
    /// </summary>
    public bool ShowLoginUserClaims { get; set; }

    public LogEventLevel CurrentLogLevel => LoggingLevelSwitch.MinimumLevel;

    public void SetLogLevel(LogEventLevel level)
    {
        LoggingLevelSwitch.MinimumLevel = level;
    }
}
